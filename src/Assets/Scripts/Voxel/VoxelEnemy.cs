/*
 * Builds an enemy's voxel body from parts chosen by a seed and its data, bobs and sways it while
 * it moves, and on Shatter bursts random cells into persistent debris. LateUpdate and Shatter do
 * nothing until Build has run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Animated voxel body built from seeded parts.</summary>
    public sealed class VoxelEnemy : MonoBehaviour
    {
        VoxelMesh voxels; Transform visual; Vector3 basePosition;
        KeyValuePair<Vector3Int, Color>[] debrisCells;
        float gaitPhase;
        public int VisualSeed { get; private set; }
        public VoxelEnemyParts.Selection Parts { get; private set; }
        public Vector3 ImpactDirection { get; set; }

        public void Build(Fortress.Enemies.EnemyData data) => Build(data, Random.Range(0, int.MaxValue));
        public void Build(Fortress.Enemies.EnemyData data, int seed)
        {
            if (data == null) return;
            if (visual != null) { visual.gameObject.SetActive(false); Destroy(visual.gameObject); }
            // The low 10 bits of the seed offset the gait, e.g. seed 1000 gives 17 radians, so
            // enemies do not step in unison.
            VisualSeed = seed; Parts = VoxelEnemyParts.Select(seed); gaitPhase = (seed & 1023) * .017f;
            // Threat cost of 3 or more and move speed above 2 select the heavy and fast variants.
            voxels = VoxelEnemyParts.Build(Parts, data.ThreatCost >= 3f, data.MoveSpeed > 2f, data.Role);
            // Copied to an array so Shatter can pick cells by random index.
            debrisCells = new KeyValuePair<Vector3Int, Color>[voxels.Cells.Count];
            ((ICollection<KeyValuePair<Vector3Int, Color>>)voxels.Cells).CopyTo(debrisCells, 0);
            visual = voxels.Attach(transform, "Voxel creature").transform;
            basePosition = transform.position;
        }

        void LateUpdate()
        {
            if (visual == null || Time.deltaTime <= 0f) return;
            // Counts as moving if it changed position since the last frame; the lift is a bounce
            // of at most 0.065 units.
            bool moving = (transform.position - basePosition).sqrMagnitude > .00001f; float lift = moving ? Mathf.Abs(Mathf.Sin(Time.time * 10f + gaitPhase)) * .065f : 0f;
            visual.localPosition = Vector3.up * lift; visual.localRotation = Quaternion.Euler(0f, 0f, moving ? Mathf.Sin(Time.time * 10f + gaitPhase) * 4f : 0f);
            basePosition = transform.position;
        }

        public void Shatter()
        {
            if (voxels == null || visual == null || debrisCells == null || debrisCells.Length == 0) return;
            // 28 fragments from randomly picked cells, repeats allowed, each at its cell centre in
            // world space and sized by the enemy's x scale.
            for (int i = 0; i < 28; i++)
            {
                var cell = debrisCells[Random.Range(0, debrisCells.Length)];
                VoxelDebris.Emit(visual.TransformPoint(((Vector3)cell.Key + Vector3.one * .5f) * voxels.Step), cell.Value,
                    ImpactDirection * Random.Range(1, 3) + Random.insideUnitSphere * 3f + Vector3.up * 3f, .14f * transform.lossyScale.x, 1.4f, true);
            }
        }
    }
}
