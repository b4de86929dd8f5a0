/*
 * Exercises the run checkpoint against combat presentation state: it snapshots the current
 * preparation, breaks a cannon, round-trips the snapshot through JsonUtility and restores it, then
 * repairs the wreck and checks scrap and barrel angle. It then spawns flying and settled debris in
 * every colour enemy heads can produce. That state is round-tripped too, fragment counts and
 * colours are compared by index, and invalid emission values are fed to ValidateSnapshot. Every
 * result goes to the caller's check callback, and the try/finally restores the opening snapshot so
 * the scene returns to its starting preparation whichever check fails.
 */
using System;
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.Core;
using Fortress.Enemies;
using Fortress.Persistence;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Deterministic save/reload fixtures for combat presentation state.</summary>
    public static class CombatCheckpointAcceptance
    {
        public static void Run(Action<bool, string> check)
        {
            RunCheckpoint checkpoint = RunCheckpoint.Instance;
            RunCheckpointData original;
            string why;
            check(checkpoint != null && checkpoint.CaptureSnapshot(out original, out why), "Combat checkpoint fixture starts from valid preparation");
            // A failed opening capture leaves nothing to restore to, so the fixture stops here
            // before it changes the scene.
            if (checkpoint == null || !checkpoint.CaptureSnapshot(out original, out why))
                return;

            try
            {
                // Only the first voxel cannon found is killed; if there is none, the wreck check
                // is never reported here and the later matchedBrokenCannon check fails.
                foreach (Building building in BuildingRegistry.Buildings)
                    if (building.TryGetComponent<VoxelBuilding>(out VoxelBuilding voxel) && voxel.kind == VoxelBuildingKind.Cannon)
                    {
                        // The damage far exceeds a cannon's health so the hit is lethal, and the
                        // cannon is expected to stay in the registry as a broken wreck rather than
                        // be removed.
                        building.Health.TakeDamage(1000000f);
                        check(building.GetComponent<CannonWreck>()?.IsBroken == true, "Lethal damage retains cannon as wreck");
                        break;
                    }

                RunCheckpointData brokenSnapshot;
                check(checkpoint.CaptureSnapshot(out brokenSnapshot, out why), "Broken cannon checkpoint validates: " + why);
                // ToJson followed by FromJson mirrors a save and reload, so any state JsonUtility
                // cannot serialize is lost at this point and shows up in the checks that follow.
                RunCheckpointData serialized = JsonUtility.FromJson<RunCheckpointData>(JsonUtility.ToJson(brokenSnapshot));
                check(checkpoint.RestoreSnapshot(serialized, out why), "Broken cannon survives save/reload: " + why);

                bool matchedBrokenCannon = false;
                foreach (Building building in BuildingRegistry.Buildings)
                {
                    CannonWreck wreck = building.GetComponent<CannonWreck>();
                    if (wreck == null || !wreck.IsBroken)
                        continue;
                    matchedBrokenCannon = true;
                    // DeltaAngle wraps the difference, so a stored 382 or -338 degrees still
                    // matches the wreck's 22-degree tilt; a reload that added the tilt again would
                    // move the angle off 22 and fail.
                    check(Mathf.Abs(Mathf.DeltaAngle(building.transform.Find("Voxel Visual/Head").localEulerAngles.z, 22f)) < .01f,
                        "Reloading a wreck does not accumulate barrel tilt");
                    RunEconomy economy = UnityEngine.Object.FindFirstObjectByType<RunEconomy>();
                    // Granting exactly RepairCost before repairing means Scrap returns to its
                    // starting value only if the repair spends that exact amount, no more and no
                    // less.
                    int scrap = economy.Scrap, expected = wreck.RepairCost;
                    economy.Add(expected);
                    bool repaired = wreck.TryRepair();
                    check(repaired && economy.Scrap == scrap && building.Health.IsAlive && building.GetComponent<Tower>().enabled,
                        "Preparation repair charges exact scrap cost and restores cannon");
                    check(Mathf.Abs(Mathf.DeltaAngle(building.transform.Find("Voxel Visual/Head").localEulerAngles.z, 0f)) < .01f,
                        "Repair restores upright barrel after checkpoint loading");
                    // Once repaired the cannon is intact, so a second TryRepair must return false
                    // and leave Scrap unchanged.
                    check(!wreck.TryRepair() && economy.Scrap == scrap, "Intact cannon cannot charge for a second repair");
                    break;
                }
                check(matchedBrokenCannon, "Checkpoint restores explicit broken cannon state");

                // Collects the distinct colours of every head variant for every role, with body,
                // legs and arms fixed at variant 0, so the debris uses the real enemy palette; an
                // alpha above 1 marks an emissive colour.
                HashSet<Color> colors = new HashSet<Color>();
                foreach (EnemyRole role in Enum.GetValues(typeof(EnemyRole)))
                    for (int part = 0; part < VoxelEnemyParts.VariantsPerPart; part++)
                        foreach (KeyValuePair<Vector3Int, Color> cell in VoxelEnemyParts.Build(new VoxelEnemyParts.Selection(part, 0, 0, 0), false, false, role).Cells)
                            colors.Add(cell.Value);
                bool hasEmissive = false;
                int index = 0;
                foreach (Color color in colors)
                {
                    hasEmissive |= color.a > 1f;
                    // Fragments are spaced 0.2 apart along x from (2, 2, 2); for example, the
                    // third colour lands at x = 2.4.
                    Vector3 origin = new Vector3(2f + index++ * .2f, 2f, 2f);
                    VoxelDebris.Emit(origin, color, Vector3.up, .14f, 1.4f, persistent: true);
                    UnityEngine.Object.FindFirstObjectByType<VoxelRemains>().Add(origin, color, .14f);
                }
                check(hasEmissive, "Enemy debris fixture includes real glowing eyes and role badges");
                check(checkpoint.CaptureSnapshot(out RunCheckpointData debrisSnapshot, out why), "Actual enemy palette saves as flying and settled debris: " + why);
                RunCheckpointData debrisSerialized = JsonUtility.FromJson<RunCheckpointData>(JsonUtility.ToJson(debrisSnapshot));
                check(checkpoint.RestoreSnapshot(debrisSerialized, out why), "Enemy debris survives checkpoint serialization and restoration: " + why);
                // Counts and then colours are compared index by index, so restoration must keep
                // fragment order as well as count; colour equality includes alpha, which carries
                // emission.
                bool sameShedding = checkpoint.CaptureSnapshot(out RunCheckpointData restoredDebris, out why) &&
                    restoredDebris.settled.Length == debrisSnapshot.settled.Length && restoredDebris.flying.Length == debrisSnapshot.flying.Length;
                if (sameShedding)
                {
                    for (int i = 0; i < restoredDebris.settled.Length; i++)
                        sameShedding &= restoredDebris.settled[i].color == debrisSnapshot.settled[i].color;
                    for (int i = 0; i < restoredDebris.flying.Length; i++)
                        sameShedding &= restoredDebris.flying[i].color == debrisSnapshot.flying[i].color;
                }
                check(sameShedding, "Checkpoint preserves permanent fragment count, color and emission");
                bool rejects = true;
                // The same settled fragment is overwritten with each value in turn, so each case
                // is validated on its own; this relies on the snapshot holding at least one
                // settled fragment. ValidateSnapshot is called without restoring, so the scene is
                // not touched.
                foreach (float invalidEmission in new[] { -1f, 4.01f, float.NaN, float.PositiveInfinity })
                {
                    debrisSerialized.settled[0].color.a = invalidEmission;
                    rejects &= !checkpoint.ValidateSnapshot(debrisSerialized, out _);
                }
                check(rejects, "Debris validation still rejects negative, excessive and non-finite emission");
            }
            finally
            {
                // Runs even after an exception or a failed check, putting back the preparation
                // captured at the start.
                check(checkpoint.RestoreSnapshot(original, out string restoreReason), "Combat checkpoint fixture restores original preparation: " + restoreReason);
            }
        }
    }
}
