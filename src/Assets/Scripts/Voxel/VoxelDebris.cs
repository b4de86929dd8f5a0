/*
 * Keeps one lazily created pool of cube fragments that fall under gravity and bounce on the
 * ground. Emit reuses a free piece or creates one up to Capacity. Non-persistent pieces shrink and
 * hide when their time runs out, while persistent pieces keep flying until they land and are then
 * handed to VoxelRemains as settled debris. Checkpoints save settled remains plus persistent
 * pieces still in flight, and restoring rebuilds the pool and re-emits them.
 */
using System.Collections.Generic;
using Fortress.Persistence;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fortress.Voxel
{
    /// <summary>Small pooled voxel fragments for feedback and physical battle residue.</summary>
    public sealed class VoxelDebris : MonoBehaviour
    {
        /// <summary>
        /// Once this many pieces exist, non-persistent emissions are dropped and persistent ones
        /// are placed straight into remains.
        /// </summary>
        public const int Capacity = 420;
        static VoxelDebris instance;
        MaterialPropertyBlock block;
        Mesh cube;
        VoxelRemains remains;
        public static int SettledCount => instance != null ? instance.remains.Count : 0;
        public static int SettledBatchCount => instance != null ? instance.remains.BatchCount : 0;
        public static int ActiveCount { get { if (instance == null) return 0; int n = 0; foreach (var p in instance.pieces) if (p.time > 0f) n++; return n; } }
        /// <summary>
        /// time counts down; a piece with time at or below zero is free for reuse.
        /// </summary>
        sealed class Piece { public Transform t; public Renderer renderer; public Vector3 velocity; public float time, lifetime, size; public bool persistent; public Color color; }
        readonly List<Piece> pieces = new List<Piece>();

        /// <summary>
        /// AddComponent runs Awake at once, so the cube mesh and remains exist before this returns.
        /// </summary>
        static VoxelDebris Get()
        {
            if (instance == null)
            {
                GameObject go = new GameObject("Voxel fragments (pooled)");
                instance = go.AddComponent<VoxelDebris>();
            }
            return instance;
        }

        void Awake()
        {
            block = new MaterialPropertyBlock();
            // A unit cube of size 1, so a piece's localScale equals its fragment size.
            VoxelMesh unit = new VoxelMesh(1f); unit.Set(0, 0, 0, Color.white);
            cube = unit.Bake("Debris cube");
            remains = gameObject.AddComponent<VoxelRemains>();
            remains.Initialize(cube);
        }

        void OnDestroy()
        {
            // Only clears the static reference if it still points at this pool.
            if (instance == this) instance = null;
            if (cube != null) Destroy(cube);
        }

        public static void Emit(Vector3 at, Color color, Vector3 velocity, float size, float lifetime, bool persistent = false)
        {
            VoxelDebris debris = Get(); Piece piece = null;
            // Reuses the first free piece found by a linear scan.
            foreach (Piece existing in debris.pieces) if (existing.time <= 0f) { piece = existing; break; }
            if (piece == null)
            {
                if (debris.pieces.Count >= Capacity)
                {
                    if (persistent) debris.remains.Add(at, color, size); // never delay the contact that destroyed a voxel
                    return;
                }
                GameObject item = new GameObject("Fragment"); item.transform.SetParent(debris.transform);
                item.AddComponent<MeshFilter>().sharedMesh = debris.cube;
                MeshRenderer r = item.AddComponent<MeshRenderer>();
                r.sharedMaterial = VoxelPalette.Material; r.shadowCastingMode = ShadowCastingMode.Off;
                piece = new Piece { t = item.transform, renderer = r }; debris.pieces.Add(piece);
            }
            piece.t.gameObject.SetActive(true); piece.t.position = at; piece.t.localScale = Vector3.one * size;
            piece.t.rotation = Random.rotation; piece.velocity = velocity; piece.size = size;
            piece.time = lifetime; piece.lifetime = lifetime; piece.persistent = persistent; piece.color = color;
            // Colour goes through a property block so all pieces share one material.
            debris.block.SetColor("_BaseColor", color); piece.renderer.SetPropertyBlock(debris.block);
        }

        public static void CaptureCheckpoint(RunCheckpointData snapshot)
        {
            snapshot.settled = instance != null ? instance.remains.CaptureCheckpoint() : new SavedFragment[0];
            List<SavedFragment> flying = new List<SavedFragment>();
            // Non-persistent pieces are not saved; only persistent ones still in flight are.
            if (instance != null) foreach (Piece p in instance.pieces) if (p.time > 0f && p.persistent) flying.Add(new SavedFragment { position = p.t.position, rotation = p.t.rotation, velocity = p.velocity, color = p.color, size = p.size, time = p.time, lifetime = p.lifetime });
            snapshot.flying = flying.ToArray();
        }

        public static void RestoreCheckpoint(RunCheckpointData snapshot)
        {
            // The old pool is discarded and instance cleared so Get builds a fresh one with no
            // leftover pieces.
            if (instance != null) { instance.gameObject.SetActive(false); Destroy(instance.gameObject); instance = null; }
            VoxelDebris debris = Get();
            foreach (SavedFragment f in snapshot.settled) debris.remains.Add(f.position, f.color, f.size);
            foreach (SavedFragment f in snapshot.flying)
            {
                Emit(f.position, f.color, f.velocity, f.size, f.time, true);
                // In the fresh pool each earlier restored piece still has time above zero, so Emit
                // appends and the last entry is the one just emitted.
                Piece p = debris.pieces[debris.pieces.Count - 1]; p.t.rotation = f.rotation; p.lifetime = f.lifetime;
            }
        }

        public static void Spark(Vector3 at, Color color, int count)
        {
            for (int i = 0; i < count; i++)
                Emit(at, color, Random.insideUnitSphere * 2f + Vector3.up, .09f, .35f);
        }

        public static void Beam(Vector3 from, Vector3 to, Color color)
        {
            // One fragment per 0.22 units, clamped to 2..22 steps plus the endpoint: a distance of
            // 1 gives 5 steps and 6 fragments.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / .22f), 2, 22);
            for (int i = 0; i <= steps; i++) Emit(Vector3.Lerp(from, to, i / (float)steps), color, Vector3.zero, .10f, .16f);
        }

        void Update()
        {
            // A zero delta time freezes all pieces.
            float dt = Time.deltaTime; if (dt <= 0f) return;
            const float gravity = 9f;
            foreach (Piece p in pieces)
            {
                if (p.time <= 0f) continue;
                p.time -= dt;
                if (p.time <= 0f && !p.persistent) p.t.gameObject.SetActive(false);
                else
                {
                    // A persistent piece's time is held just above zero so it stays live until it
                    // lands.
                    if (p.persistent) p.time = Mathf.Max(p.time, .0001f); // striking the kill never releases it to cleanup
                    p.velocity += Vector3.down * (gravity * dt);
                    p.t.position += p.velocity * dt;
                    if (p.t.position.y < .05f) // small voxels settle to the battlefield instead of vanishing in air
                    {
                        Vector3 pos = p.t.position; pos.y = .05f; p.t.position = pos;
                        // An expired persistent piece touching the ground becomes a settled remain
                        // and frees its slot.
                        if (p.persistent && p.time <= .0001f) { remains.Add(pos, p.color, p.size); p.time = 0f; p.t.gameObject.SetActive(false); continue; }
                        // Bounce keeps 70% of horizontal speed and sends 30% of vertical speed
                        // back upward.
                        p.velocity = new Vector3(p.velocity.x * .7f, Mathf.Abs(p.velocity.y) * .3f, p.velocity.z * .7f);
                    }
                    // Non-persistent pieces shrink over their last 0.35 s: at 0.175 s left they
                    // are half size.
                    p.t.Rotate(new Vector3(90f, 120f, 70f) * dt); p.t.localScale = Vector3.one * p.size * (p.persistent ? 1f : Mathf.Clamp01(p.time / .35f));
                }
            }
        }
    }
}
