/*
 * Renders review images of every weapon variant and 20 enemy profiles into PNG files in directory,
 * using a temporary orthographic camera that draws into an offscreen 1440×1080 render texture.
 * Models sit five per row on a grid around x 3000–3024, and the camera, raised in front of the
 * grid, is aimed at its centre. Weapons are shot once at rest and once just after firing, then
 * replaced by the enemy grid. The finally block restores the previously active render texture and
 * destroys everything created.
 */
using System;
using System.IO;
using Fortress.Enemies;
using UnityEngine;

namespace Fortress.Voxel
{
    public static class VariantGallery
    {
        public static void Capture(string directory)
        {
            var root = new GameObject("Variant review gallery");
            var cameraObject = new GameObject("Variant review camera");
            var camera = cameraObject.AddComponent<Camera>();
            var texture = new RenderTexture(1440, 1080, 24);
            var pixels = new Texture2D(1440, 1080, TextureFormat.RGB24, false);
            // ReadPixels copies from RenderTexture.active, so the camera's texture is made active
            // before reading; Apply uploads the pixels before encoding.
            Action<string> Save = name => {
                camera.Render();
                RenderTexture.active = texture;
                pixels.ReadPixels(new Rect(0, 0, 1440, 1080), 0, 0);
                pixels.Apply();
                File.WriteAllBytes(Path.Combine(directory, name), pixels.EncodeToPNG());
            };
            // Saved so finally can put it back.
            RenderTexture previous = RenderTexture.active;
            try
            {
                camera.orthographic = true;
                camera.orthographicSize = 12f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.16f, 0.24f, 0.28f);
                camera.targetTexture = texture;
                camera.farClipPlane = 150f;
                // x 3012 is the middle of the grid columns 3000 to 3024.
                camera.transform.position = new Vector3(3012f, 27f, 2978f);
                camera.transform.LookAt(new Vector3(3012f, 0f, 3007f));

                for (int variant = 0; variant < WeaponCatalog.Count; variant++)
                {
                    int seed = 1;
                    // Scans seeds from 1 for the first whose roll element gives this variant id;
                    // if none matches below 300000, the loop ends at 300000 and that seed is used.
                    for (; seed < 300000; seed++)
                    {
                        var candidate = new CannonRoll(seed);
                        if (WeaponCatalog.For(seed, candidate.Element).Id == variant) break;
                    }
                    var roll = new CannonRoll(seed);
                    var cannon = new GameObject("Weapon " + variant).transform;
                    cannon.SetParent(root.transform);
                    // Five per row 6 units apart, with rows 5 units back: variant 7 lands in
                    // column 2, row 1, at (3012, 3010).
                    cannon.position = new Vector3(3000 + variant % 5 * 6f, 0f, 3015 - variant / 5 * 5f);
                    VoxelModels.CannonBase(seed).Attach(cannon, "Base");
                    var head = new GameObject("Head").transform;
                    head.SetParent(cannon, false);
                    head.localPosition = Vector3.up * 0.8f;
                    head.localRotation = Quaternion.Euler(0f, 150f, 0f);
                    VoxelWeaponAnimator.Attach(head, variant, roll.Element);
                }
                Save("weapon-gallery.png");
                foreach (var animator in root.GetComponentsInChildren<VoxelWeaponAnimator>())
                {
                    animator.Fire();
                    // Advancing 0.08 s after Fire puts each weapon into its firing pose for the
                    // second image.
                    animator.Tick(0.08f);
                }
                Save("weapon-gallery-firing.png");

                // Destroy is deferred to the end of the frame, so deactivating first keeps the
                // weapons out of the enemy image.
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
                root = new GameObject("Enemy review gallery");
                for (int profile = 0; profile < 20; profile++)
                {
                    // Seeds step by 997 from 137, and profile % 4 selects the two flags and the
                    // role, cycling through roles 0 to 3.
                    GameObject enemy = VoxelEnemyParts.Build(137 + profile * 997, profile % 4 == 2, profile % 4 == 0, (EnemyRole)(profile % 4)).Attach(root.transform, "Enemy " + profile);
                    enemy.transform.position = new Vector3(3000 + profile % 5 * 6f, 0f, 3015 - profile / 5 * 5f);
                    enemy.transform.rotation = Quaternion.Euler(0f, 155f, 0f);
                }
                Save("enemy-gallery.png");
            }
            finally
            {
                RenderTexture.active = previous;
                // The camera's target is detached before the texture is released.
                camera.targetTexture = null;
                texture.Release();
                UnityEngine.Object.Destroy(texture);
                UnityEngine.Object.Destroy(pixels);
                UnityEngine.Object.Destroy(root);
                UnityEngine.Object.Destroy(cameraObject);
            }
        }
    }
}
