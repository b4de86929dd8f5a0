using Fortress.Data;
using UnityEngine;

namespace Fortress.Combat
{
    /// <summary>
    /// Загружает матрицу урона до первого выстрела, не полагаясь
    /// на порядок инициализации компонентов внутри сцены.
    /// </summary>
    public class CombatRulesInstaller : MonoBehaviour
    {
        [SerializeField] private DamageMatrixData damageMatrix;

        private void Awake()
        {
            // A missing matrix only logs a warning and skips SetMatrix, so DamageRules keeps
            // whatever matrix it already had.
            if (damageMatrix == null)
            {
                Debug.LogWarning("[Fortress] Матрица урона не задана — множители брони не применяются.", this);
                return;
            }

            DamageRules.SetMatrix(damageMatrix);
        }
    }
}
