/*
 * Defines weapon variants and how a cannon's element and seed select one, then applies the
 * variant's hit pattern in combat. WeaponSpec holds the multipliers and secondary-hit settings;
 * WeaponCatalog maps an element to its family pool and uses a mixed hash of the seed to pick a
 * member, with ForUnlocked limiting the pick to the front of the pool. WeaponCombat.Impact hits
 * the primary target, then spreads reduced damage to nearby enemies according to the pattern,
 * radius and extra-target count.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using Fortress.Combat;
using Fortress.Core;
using Fortress.Enemies;
using DamageType = Fortress.Combat.DamageType;

namespace Fortress.Voxel
{
    /// <summary>
    /// Immutable description of one variant; multipliers default to 1 and the pattern to Elemental,
    /// so a spec built from only id, element and texts is a plain elemental shot with no extra
    /// targets.
    /// </summary>
    public readonly struct WeaponSpec
    {
        public readonly int Id;
        public readonly CannonElement Element;
        public readonly string Title;
        public readonly string Description;
        public readonly float DamageMultiplier;
        public readonly float IntervalMultiplier;
        public readonly float RangeMultiplier;
        public readonly float Radius;
        public readonly float SecondaryMultiplier;
        public readonly WeaponPattern Pattern;
        public readonly int ExtraTargets;
        public WeaponSpec(int id, CannonElement element, string title, string description,
            float damage = 1f, float interval = 1f, float range = 1f, WeaponPattern pattern = WeaponPattern.Elemental,
            int extraTargets = 0, float radius = 0f, float secondary = .3f)
        { Id=id; Element=element; Title=title; Description=description; DamageMultiplier=damage; IntervalMultiplier=interval;
            RangeMultiplier=range; Pattern=pattern; ExtraTargets=extraTargets; Radius=radius; SecondaryMultiplier=secondary; }
    }

    public static class WeaponCatalog
    {
        // Five independent family pools, 17 total bespoke variants: Ballista, Gatling, Railgun, Mortar, Flame, Siege Brazier,
        // Frost Fan, Glacier, Spray, Plague Mortar, Tesla, Prism and Storm Reactor.
        private static readonly WeaponSpec[] specs =
        {
            new WeaponSpec(0,CannonElement.Physical,"Баллиста","Точный одиночный выстрел."),
            new WeaponSpec(1,CannonElement.Fire,"Жаровня","Поджог и огненный всплеск."),
            new WeaponSpec(2,CannonElement.Ice,"Криопушка","Одиночный снаряд замедляет цель."),
            new WeaponSpec(3,CannonElement.Poison,"Токсикатор","Накапливает яд и подавляет лечение."),
            new WeaponSpec(4,CannonElement.Lightning,"Разрядник","Разряд перескакивает на двух соседей."),
            new WeaponSpec(5,CannonElement.Physical,"Гатлинг","Частые лёгкие выстрелы; короткая дальность.",.32f,.34f,.88f),
            new WeaponSpec(6,CannonElement.Physical,"Рельсотрон","Пронизывает до двух целей за первой.",1.4f,2f,1.24f,WeaponPattern.Pierce,2,4.5f,.32f),
            new WeaponSpec(7,CannonElement.Physical,"Мортира","Медленный взрыв задевает до четырёх соседей.",1.15f,2.2f,1.12f,WeaponPattern.Splash,4,2.5f,.24f),
            new WeaponSpec(8,CannonElement.Fire,"Огнемёт","Быстро поджигает; достаёт двух ближайших соседей.",.38f,.5f,.72f,WeaponPattern.MultiTarget,2,1.5f,.2f),
            new WeaponSpec(9,CannonElement.Fire,"Осадный факел","Большой огненный разрыв по плотной группе.",1.5f,2.7f,1.1f,WeaponPattern.Splash,4,3f,.28f),
            new WeaponSpec(10,CannonElement.Ice,"Ледяной веер","Замедляет главную цель; осколки ранят ещё троих.",.65f,1.15f,.9f,WeaponPattern.MultiTarget,3,2.3f,.28f),
            new WeaponSpec(11,CannonElement.Ice,"Ледник","Тяжёлый ледяной снаряд пробивает строй.",1.6f,2.4f,1.18f,WeaponPattern.Pierce,2,4f,.3f),
            new WeaponSpec(12,CannonElement.Poison,"Распылитель","Быстро накапливает яд на одной цели.",.45f,.55f,.82f),
            new WeaponSpec(13,CannonElement.Poison,"Чумная мортира","Отравляет главную цель; взрыв ранит соседей.",1.25f,2.1f,1.15f,WeaponPattern.Splash,4,2.6f,.25f),
            new WeaponSpec(14,CannonElement.Lightning,"Катушка Теслы","До четырёх скачков с затуханием заряда.",.85f,1.35f,.92f,WeaponPattern.Chain,4,3f,.6f),
            new WeaponSpec(15,CannonElement.Lightning,"Призма","Разделяет разряд между четырьмя целями.",.72f,1.25f,1.08f,WeaponPattern.MultiTarget,3,3f,.45f),
            new WeaponSpec(16,CannonElement.Lightning,"Штормовой реактор","Медленный импульс поражает плотные группы.",1.2f,2.1f,.95f,WeaponPattern.Splash,5,2.8f,.3f),
        };
        /// <summary>
        /// Each inner array is one element's pool of spec ids, indexed by the element's integer
        /// value.
        /// </summary>
        private static readonly int[][] families = { new[]{0,5,6,7}, new[]{1,8,9}, new[]{2,10,11}, new[]{3,12,13}, new[]{4,14,15,16} };

        public static int Count => specs.Length;
        /// <summary>
        /// Out-of-range ids clamp to the first or last spec instead of throwing.
        /// </summary>
        public static WeaponSpec Get(int id) => specs[Mathf.Clamp(id, 0, specs.Length-1)];
        public static WeaponSpec For(int seed, CannonElement element)
        {
            // Mixes the seed bits so neighbouring seeds spread across the pool; unchecked lets the
            // addition wrap.
            uint hash = unchecked((uint)seed + 0x9E3779B9u);
            hash ^= hash >> 16; hash *= 0x85EBCA6Bu; hash ^= hash >> 13;
            hash *= 0xC2B2AE35u; hash ^= hash >> 16;
            // Element values past the last pool clamp to it. The hash modulo pool size picks the
            // member: remainder 2 in pool {0,5,6,7} yields spec 6.
            int family = Mathf.Clamp((int)element, 0, families.Length - 1);
            int[] choices = families[family];
            return specs[choices[(int)(hash % (uint)choices.Length)]];
        }

        public static WeaponSpec ForUnlocked(int seed, CannonElement element)
        {
            // Without a progression instance every family counts as unlocked; the value is kept
            // between 1 and the number of pools.
            int allowedFamilies = Mathf.Clamp(FortressProgression.Instance != null
                ? FortressProgression.Instance.UnlockedWeaponFamilies : families.Length, 1, families.Length);
            uint hash = unchecked((uint)seed + 0x9E3779B9u);
            hash ^= hash >> 16; hash *= 0x85EBCA6Bu; hash ^= hash >> 13;
            hash *= 0xC2B2AE35u; hash ^= hash >> 16;
            int[] choices = families[Mathf.Clamp((int)element, 0, families.Length - 1)];
            // Only the first usable entries of the pool are eligible: with 2 unlocked and pool
            // {0,5,6,7}, the hash chooses between specs 0 and 5, and a value of 1 always yields
            // the first entry.
            int usable = Mathf.Min(allowedFamilies, choices.Length);
            return specs[choices[(int)(hash % (uint)usable)]];
        }
    }

    public static class WeaponCombat
    {
        public static void Impact(Enemy target, CannonElement element, WeaponSpec weapon, float damage, Vector3 direction)
        {
            // Dead or missing targets are ignored. Elemental patterns pass true to
            // ElementStatus.Impact and skip secondary hits; other patterns pass false for the
            // primary hit and add their own secondary damage below.
            if (target == null || !target.IsAlive) return;
            if (weapon.Pattern == WeaponPattern.Elemental) { ElementStatus.Impact(target, element, damage, direction, true); return; }
            Vector3 center = target.transform.position;
            // Candidates are every other living registered enemy, gathered into a pooled list that
            // the finally block returns, including on the early return.
            List<Enemy> candidates = CollectionPool<List<Enemy>, Enemy>.Get();
            try
            {
                foreach (Enemy e in EnemyRegistry.Enemies)
                    if (e != null && e != target && e.IsAlive) candidates.Add(e);

                ElementStatus.Impact(target, element, damage, direction, false);
                Vector3 source = center;
                // Each pass picks the nearest remaining candidate in range, measured flat on the
                // ground plane, and removes it so no enemy is struck twice.
                for (int index = 0; index < weapon.ExtraTargets; index++)
                {
                    Enemy next = null; float nearest = float.PositiveInfinity;
                    foreach (Enemy e in candidates)
                    {
                        if (e == null || !e.IsAlive) continue;
                        Vector3 delta = e.transform.position - source; delta.y = 0; float distance = delta.sqrMagnitude;
                        if (weapon.Pattern == WeaponPattern.Pierce)
                        {
                            // Pierce keeps enemies ahead of the source along the shot direction,
                            // no farther than Radius along it and within 0.65 units of the line;
                            // other patterns use a circle of Radius around the source.
                            Vector3 lane = direction; lane.y = 0; lane.Normalize();
                            float along = Vector3.Dot(delta, lane);
                            if (along <= 0 || along > weapon.Radius || (delta - lane * along).sqrMagnitude > .65f * .65f) continue;
                        }
                        else if (distance > weapon.Radius * weapon.Radius) continue;
                        if (distance < nearest) { next = e; nearest = distance; }
                    }
                    // Stops at the first pass with no eligible enemy, so fewer than ExtraTargets
                    // enemies may be hit.
                    if (next == null) return;
                    candidates.Remove(next);
                    Vector3 landing=next.transform.position;
                    // Chain damage decays per hop: Tesla with 100 damage and 0.6 deals 60, 36,
                    // 21.6 and 12.96; other patterns give every secondary hit damage times
                    // SecondaryMultiplier, so 24 for a Mortar at 100.
                    float amount=damage* (weapon.Pattern==WeaponPattern.Chain ? Mathf.Pow(weapon.SecondaryMultiplier,index+1) : weapon.SecondaryMultiplier);
                    Health health=next.HealthComponent; var model=next.GetComponent<VoxelEnemy>(); if(model!=null)model.ImpactDirection=direction;
                    // Fire maps to Fire damage, Physical to Piercing and every other element to
                    // Energy; armour rules apply before the statistics record the hit.
                    DefenseDamageStatistics.Apply(health, DamageRules.CalculateDamage(amount, element==CannonElement.Fire?DamageType.Fire:element==CannonElement.Physical?DamageType.Piercing:DamageType.Energy, health.ArmorType), element);
                    Color color=VoxelBalance.Current.Spec(element).color;
                    // Splash shows only sparks; the other patterns also draw a beam from the
                    // current source.
                    if(weapon.Pattern==WeaponPattern.Chain||weapon.Pattern==WeaponPattern.MultiTarget||weapon.Pattern==WeaponPattern.Pierce)
                        VoxelDebris.Beam(source+Vector3.up*.8f,landing+Vector3.up*.8f,color);
                    VoxelDebris.Spark(landing+Vector3.up*.8f,color,2);
                    // Only Chain moves the source to the last hit, so each hop searches from
                    // there; other patterns keep measuring from the primary target.
                    if(weapon.Pattern==WeaponPattern.Chain) source=landing;
                }
            }
            finally
            {
                CollectionPool<List<Enemy>, Enemy>.Release(candidates);
            }
        }
    }
}
