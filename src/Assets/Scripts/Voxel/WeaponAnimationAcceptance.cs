/*
 * Builds every catalog weapon on a temporary host, drives its animator through firing, zero-time
 * and settling ticks, and reports four aggregated results through the supplied check callback.
 * Each flag starts true and is and-ed per weapon, so one failing weapon fails that check, while a
 * set of vertex hashes counts distinct silhouettes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fortress.Voxel
{
    public static class WeaponAnimationAcceptance
    {
        public static void Run(System.Action<bool,string> check)
        {
            bool identity = true, response = true, stable = true, sharedMaterial = true, zeroDelta = true, stopsWhenSettled = true;
            HashSet<int> silhouettes = new HashSet<int>();
            for (int weaponId = 0; weaponId < WeaponCatalog.Count; weaponId++)
            {
                var host = new GameObject("Weapon animation acceptance " + weaponId);
                // Hosts sit far from the play area and 3 units apart, with a 37-degree yaw, so the
                // root and muzzle checks run against a non-identity transform.
                host.transform.position = new Vector3(9000 + weaponId * 3f, 0f, 9000f);
                host.transform.rotation = Quaternion.Euler(0f, 37f, 0f);
                Transform muzzle = new GameObject("Muzzle").transform;
                muzzle.SetParent(host.transform, false); muzzle.localPosition = VoxelWeaponModels.MuzzlePosition(weaponId);
                try
                {
                    VoxelWeaponAnimator animator = VoxelWeaponAnimator.Attach(host.transform, weaponId, WeaponCatalog.Get(weaponId).Element);
                    MeshFilter[] filters = host.GetComponentsInChildren<MeshFilter>();
                    // A built weapon must carry exactly three meshes, with two animated assemblies
                    // reported by the animator.
                    identity &= animator != null && animator.WeaponId == weaponId && animator.AnimatedPartCount == 2 && filters.Length == 3;
                    // A second Attach on the same host must return the first animator rather than
                    // building another.
                    sharedMaterial &= VoxelWeaponAnimator.Attach(host.transform, weaponId, WeaponCatalog.Get(weaponId).Element) == animator;
                    int hash = 17;
                    foreach (MeshFilter filter in filters)
                    {
                        sharedMaterial &= filter.GetComponent<MeshRenderer>().sharedMaterial == VoxelPalette.Material;
                        // Folds every vertex of every mesh into one order-dependent hash; the set
                        // ends with 17 entries, one per weapon, only when all silhouettes differ.
                        foreach (Vector3 vertex in filter.sharedMesh.vertices) hash = hash * 31 + vertex.GetHashCode();
                    }
                    silhouettes.Add(hash);

                    Transform movingPart = host.transform.Find("Weapon moving assembly " + weaponId);
                    Vector3 initialPosition = movingPart.localPosition, initialScale = movingPart.localScale;
                    Quaternion initialRotation = movingPart.localRotation, initialRoot = host.transform.rotation;
                    Vector3 initialMuzzle = muzzle.position;
                    // Fire followed by an 80 ms tick must move, scale or rotate the moving
                    // assembly.
                    animator.Fire(); animator.Tick(.08f);
                    response &= movingPart.localPosition != initialPosition || movingPart.localScale != initialScale || movingPart.localRotation != initialRotation;
                    Vector3 poseBefore = movingPart.localPosition, scaleBefore = movingPart.localScale;
                    Quaternion rotationBefore = movingPart.localRotation;
                    float energyBefore = animator.ShotEnergy;
                    // A zero-length tick must leave pose and shot energy exactly as they were.
                    animator.Tick(0f);
                    zeroDelta &= movingPart.localPosition == poseBefore && movingPart.localScale == scaleBefore &&
                        movingPart.localRotation == rotationBefore && animator.ShotEnergy == energyBefore;
                    stable &= host.transform.rotation == initialRoot && muzzle.position == initialMuzzle;
                    // A two-second tick must drain shot energy to zero and disable the animator.
                    animator.Tick(2f);
                    stopsWhenSettled &= animator.ShotEnergy == 0f && !animator.enabled;
                }
                finally
                {
                    // Deactivating first hides the host at once, since Destroy takes effect only
                    // at the end of the frame; the finally block runs even when a step throws.
                    host.SetActive(false);
                    Object.Destroy(host);
                }
            }
            check(identity && silhouettes.Count == 17, "All 17 weapon identities build distinct silhouettes with exactly two animated assemblies");
            check(response && stable, "Every weapon reacts to firing without moving its aiming head or muzzle");
            check(zeroDelta && stopsWhenSettled, "Weapon mechanisms preserve pose at zero delta time and stop updates after firing settles");
            check(sharedMaterial, "Weapon heads share the voxel material and repeated attachment does not duplicate geometry");
        }
    }
}
