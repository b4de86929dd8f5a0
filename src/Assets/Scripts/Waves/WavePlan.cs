/*
 * Records the enemy list of one wave along with a running count per armor type, then sorts the
 * wave into an archetype and formats its title and armor shares for display. Add keeps the list
 * and the counts in step. ResolveArchetype has to be called after the last Add, because Archetype
 * is not updated on its own.
 */
using System.Collections.Generic;
using System.Text;
using Fortress.Enemies;

namespace Fortress.Waves
{
    public class WavePlan
    {
        private readonly List<EnemyData> enemies = new List<EnemyData>();
        /// <summary>
        /// Kept in step with enemies so share queries need no rescan of the list.
        /// </summary>
        private readonly Dictionary<Combat.ArmorType, int> armorCounts = new Dictionary<Combat.ArmorType, int>();
        public int WaveNumber { get; private set; }
        public WaveArchetype Archetype { get; private set; }

        public IReadOnlyList<EnemyData> Enemies => enemies;
        public int Count => enemies.Count;

        public WavePlan(int waveNumber)
        {
            WaveNumber = waveNumber;
        }

        public void Add(EnemyData data)
        {
            // A null entry is ignored and changes neither the list nor the counts.
            if (data == null)
                return;

            enemies.Add(data);
            // TryGetValue leaves current at 0 for an armor type not seen yet.
            armorCounts.TryGetValue(data.ArmorType, out int current);
            armorCounts[data.ArmorType] = current + 1;
        }

        /// <summary>
        /// The fraction of enemies with the given armor, e.g. 3 heavy out of 8 gives 0.375; an
        /// empty plan gives 0.
        /// </summary>
        public float GetArmorShare(Combat.ArmorType armorType)
        {
            if (enemies.Count == 0)
                return 0f;

            armorCounts.TryGetValue(armorType, out int count);
            return (float)count / enemies.Count;
        }

        /// <summary>
        /// The checks run in order: an empty plan is Mixed, a heavy share of 0.4 or more is Heavy,
        /// an average speed of 2.4 or more is Fast, 12 or more enemies is Swarm, and anything else
        /// is Mixed. E.g. 10 enemies with 4 heavy give Heavy whatever their speed.
        /// </summary>
        public void ResolveArchetype()
        {
            if (enemies.Count == 0)
            {
                Archetype = WaveArchetype.Mixed;
                return;
            }

            if (GetArmorShare(Combat.ArmorType.Heavy) >= 0.4f)
            {
                Archetype = WaveArchetype.Heavy;
                return;
            }

            float averageSpeed = 0f;
            for (int i = 0; i < enemies.Count; i++)
                averageSpeed += enemies[i].MoveSpeed;
            averageSpeed /= enemies.Count;

            if (averageSpeed >= 2.4f)
                Archetype = WaveArchetype.Fast;
            else
                Archetype = enemies.Count >= 12 ? WaveArchetype.Swarm : WaveArchetype.Mixed;
        }

        public string GetArchetypeTitle()
        {
            switch (Archetype)
            {
                case WaveArchetype.Heavy: return "HEAVY ASSAULT";
                case WaveArchetype.Swarm: return "SWARM";
                case WaveArchetype.Fast: return "FAST STRIKE";
                case WaveArchetype.Ranged: return "RANGED";
                case WaveArchetype.Air: return "AIR RAID";
                default: return "MIXED ASSAULT";
            }
        }

        /// <summary>
        /// Lists only the armor types present, heaviest first, one per line with a rounded percent
        /// such as "Shield: 25%"; an empty plan yields an empty string.
        /// </summary>
        public string GetCompositionText()
        {
            var text = new StringBuilder();
            Combat.ArmorType[] order =
            {
                Combat.ArmorType.Heavy,
                Combat.ArmorType.Shield,
                Combat.ArmorType.Light,
                Combat.ArmorType.Unarmored
            };
            string[] labels = { "Heavy Armor", "Shield", "Light Armor", "Unarmored" };

            for (int i = 0; i < order.Length; i++)
            {
                float share = GetArmorShare(order[i]);
                if (share <= 0f)
                    continue;

                if (text.Length > 0)
                    text.Append('\n');
                text.Append(labels[i]).Append(": ")
                    .Append(UnityEngine.Mathf.RoundToInt(share * 100f)).Append('%');
            }

            return text.ToString();
        }
    }
}
