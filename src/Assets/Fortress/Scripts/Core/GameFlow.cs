namespace Fortress.Core
{
}
