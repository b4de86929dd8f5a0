/*
 * Maps each cannon element to an authored sprite sequence and plays that sequence once as a
 * camera-facing flipbook on a pooled GameObject. The catalog asset is loaded from Resources on
 * first use and cached in a static field. Play picks the element's frames, prunes destroyed
 * players from the static pool, and then either reuses an inactive player or creates one while the
 * pool is under its cap. Begin resets timing and shows the first frame. Update steps through the
 * frames and deactivates the object at the end, which makes it available to the next Play.
 */
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Small authored pixel-sprite sequences used only for one-shot fire/ice/poison/lightning/slam beats.
    /// Persistent fortress geometry, projectiles and enemies remain on the existing voxel render paths.</summary>
    [CreateAssetMenu(fileName = "VoxelVfxCatalog", menuName = "Fortress/Voxel VFX Catalog")]
    public sealed class VoxelVfxCatalog : ScriptableObject
    {
        public Sprite[] fire;
        public Sprite[] ice;
        public Sprite[] poison;
        public Sprite[] lightning;
        public Sprite[] physical;

        /// <summary>
        /// A failed load leaves this null, so every later Load call tries Resources again.
        /// </summary>
        private static VoxelVfxCatalog cached;

        public static VoxelVfxCatalog Load()
        {
            if (cached == null) cached = Resources.Load<VoxelVfxCatalog>("VoxelVFX/VoxelVfxCatalog");
            return cached;
        }

        public Sprite[] For(CannonElement element)
        {
            // Any element not matched by the first four tests, Physical included, gets the
            // physical array.
            return element == CannonElement.Fire ? fire : element == CannonElement.Ice ? ice :
                element == CannonElement.Poison ? poison : element == CannonElement.Lightning ? lightning : physical;
        }
    }

    /// <summary>Plays an imported sprite sequence without retaining imported components or meshes.
    /// Finished single-use players return to a capped pool.</summary>
    public sealed class VoxelVfxPlayer : MonoBehaviour
    {
        /// <summary>
        /// Players are never destroyed on finishing. Once 24 exist and all are active, Play drops
        /// the effect and returns false instead of creating more.
        /// </summary>
        private const int PoolLimit = 24;
        private static readonly System.Collections.Generic.List<VoxelVfxPlayer> pool =
            new System.Collections.Generic.List<VoxelVfxPlayer>();
        private SpriteRenderer renderer;
        private Sprite[] frames;
        private float age, lifetime;
        private int cursor;

        public static bool Play(CannonElement element, Vector3 position, Vector3 direction)
        {
            VoxelVfxCatalog catalog = VoxelVfxCatalog.Load();
            Sprite[] sequence = catalog != null ? catalog.For(element) : null;
            if (sequence == null || sequence.Length == 0) return false;
            // Destroyed players compare equal to null in Unity. Pruning them first, walking
            // backwards so RemoveAt skips nothing, keeps the cap counting only live players.
            for (int i = pool.Count - 1; i >= 0; i--) if (pool[i] == null) pool.RemoveAt(i);
            VoxelVfxPlayer player = null;
            for (int i = 0; i < pool.Count; i++)
                if (pool[i] != null && !pool[i].gameObject.activeSelf) { player = pool[i]; break; }
            if (player == null)
            {
                if (pool.Count >= PoolLimit) return false;
                GameObject go = new GameObject("Voxel VFX (pooled)");
                player = go.AddComponent<VoxelVfxPlayer>();
                pool.Add(player);
            }
            player.Begin(sequence, position);
            return true;
        }

        private void Awake()
        {
            // AddComponent runs Awake at once on the new active object, so the renderer exists and
            // the object is hidden before Play calls Begin.
            renderer = gameObject.AddComponent<SpriteRenderer>();
            renderer.spriteSortPoint = SpriteSortPoint.Center;
            renderer.sortingOrder = 80;
            gameObject.SetActive(false);
        }

        private void Begin(Sprite[] sequence, Vector3 position)
        {
            frames = sequence; cursor = 0; age = 0f;
            // Each frame gets 32 ms, clamped to 0.16–0.48 s. For example, 8 frames give 0.256 s, 3
            // frames give 0.096 s raised to 0.16, and 20 frames give 0.64 s cut to 0.48.
            lifetime = Mathf.Clamp(sequence.Length * 0.032f, 0.16f, 0.48f);
            transform.SetPositionAndRotation(position, Camera.main != null ? Camera.main.transform.rotation : Quaternion.identity);
            transform.localScale = Vector3.one * 0.95f;
            renderer.sprite = frames[0]; gameObject.SetActive(true);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Deactivating both stops Update and marks the player free for reuse by Play.
            if (age >= lifetime) { renderer.sprite = null; gameObject.SetActive(false); return; }
            // Frames are spread evenly over the lifetime. With 8 frames over 0.256 s at age 0.1,
            // 0.1 / 0.256 × 8 = 3.125, which floors to frame 3. Min keeps the index on the last
            // frame.
            cursor = Mathf.Min(frames.Length - 1, Mathf.FloorToInt(age / lifetime * frames.Length));
            renderer.sprite = frames[cursor];
        }

        private void LateUpdate()
        {
            // Raw sprites have no depth faces; billboarding them avoids the old board facing the green backdrop.
            Camera camera = Camera.main;
            if (camera != null) transform.rotation = camera.transform.rotation;
        }

        /// <summary>
        /// Removes the entry from the static pool so a destroyed player does not hold a pool slot.
        /// </summary>
        private void OnDestroy() { pool.Remove(this); }
    }
}
