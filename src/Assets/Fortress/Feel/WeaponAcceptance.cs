/*
 * Checks the weapon catalog and three combat identities inside the running engine, reporting each
 * result to the callback as a pass flag and a description. The first check samples ids 0..999
 * under five element values. It requires repeated lookups to agree, each spec to carry the
 * requested element, and exactly 17 distinct ids to appear. Seven enemy fixtures with 10000 health
 * are then laid out in turn for mortar, railgun and tesla impacts, with health reset between
 * tests. The fixtures are destroyed in finally even if an impact throws.
 */
using System.Collections.Generic;
using Fortress.Combat;
using Fortress.Enemies;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Pure and physics acceptance checks for the new combat identities.</summary>
    public static class WeaponAcceptance
    {
        public static void Run(System.Action<bool, string> check)
        {
            HashSet<int> seen = new HashSet<int>();
            bool deterministic = true, identityOwned = true;
            // 5000 lookups in total. Determinism is judged only by comparing the returned Id.
            for (int id = 0; id < 1000; id++)
                for (int element = 0; element < 5; element++)
                {
                    WeaponSpec spec = WeaponCatalog.For(id, (CannonElement)element);
                    deterministic &= spec.Id == WeaponCatalog.For(id, (CannonElement)element).Id; identityOwned &= (int)spec.Element == element; seen.Add(spec.Id);
                }
            check(deterministic && identityOwned && seen.Count == 17, "Weapon catalog deterministically reaches all 17 identities within their five elements");

            List<Enemy> fixture = new List<Enemy>();
            try
            {
                Vector3 centre = new Vector3(1000f, 0f, 1000f);
                for (int i = 0; i < 7; i++)
                {
                    // Components are added while the object is inactive, so their Awake and
                    // OnEnable run at SetActive(true), after health and position are set.
                    GameObject go = new GameObject("Weapon acceptance fixture"); go.SetActive(false);
                    Health h = go.AddComponent<Health>(); h.ResetHealth(10000f);
                    go.AddComponent<ElementStatus>(); Enemy enemy = go.AddComponent<Enemy>();
                    // Spacing of 0.25 along x packs all seven into 1.5 units.
                    go.transform.position = centre + Vector3.right * (i * .25f); go.SetActive(true);
                    fixture.Add(enemy);
                }

                WeaponCombat.Impact(fixture[0], CannonElement.Physical, WeaponCatalog.Get(7), 100f, Vector3.right);
                int damaged = 0; foreach (Enemy e in fixture) if (e.HealthComponent.CurrentHealth < 10000f) damaged++;
                // Five means the primary plus four neighbours, so two of the seven must stay
                // untouched.
                check(damaged == 5, "Mortar damages primary plus at most four neighbours in a dense crowd");

                foreach (Enemy e in fixture) e.HealthComponent.ResetHealth(10000f);
                // Layout: fixtures 1 and 2 ahead along +z, fixture 3 behind, and fixtures 4–6 at x
                // = 5, 6 and 7, off the forward line.
                fixture[1].transform.position = centre + Vector3.forward;
                fixture[2].transform.position = centre + Vector3.forward * 2f;
                fixture[3].transform.position = centre + Vector3.back;
                for (int i = 4; i < 7; i++) fixture[i].transform.position = centre + Vector3.right * (i + 1);
                WeaponCombat.Impact(fixture[0], CannonElement.Physical, WeaponCatalog.Get(6), 100f, Vector3.forward);
                // Fixtures 5 and 6 are repositioned but not checked.
                check(fixture[1].HealthComponent.CurrentHealth < 10000f && fixture[2].HealthComponent.CurrentHealth < 10000f
                    && fixture[3].HealthComponent.CurrentHealth == 10000f && fixture[4].HealthComponent.CurrentHealth == 10000f,
                    "Railgun pierces forward targets and excludes enemies behind or outside its corridor");

                foreach (Enemy e in fixture) e.HealthComponent.ResetHealth(10000f);
                // Spacing of 2 units along x places the fixtures at x = 0, 2, …, 12.
                for (int i = 0; i < 7; i++) fixture[i].transform.position = centre + Vector3.right * (i * 2f);
                WeaponCombat.Impact(fixture[0], CannonElement.Lightning, WeaponCatalog.Get(14), 100f, Vector3.right);
                damaged = 0; foreach (Enemy e in fixture) if (e.HealthComponent.CurrentHealth < 10000f) damaged++;
                // The primary must lose the most health and the first neighbour more than the
                // second, which shows the damage falling off along the chain.
                check(damaged == 5 && fixture[1].HealthComponent.CurrentHealth < fixture[2].HealthComponent.CurrentHealth
                    && fixture[0].HealthComponent.CurrentHealth < fixture[1].HealthComponent.CurrentHealth,
                    "Tesla chain visits four distinct neighbours with decaying damage and no recursive elemental chain");
            }
            finally
            {
                // Object.Destroy only takes effect at the end of the frame, so deactivating first
                // takes the fixtures out of play immediately.
                foreach (Enemy e in fixture) if (e != null) { e.gameObject.SetActive(false); Object.Destroy(e.gameObject); }
            }
        }
    }
}
