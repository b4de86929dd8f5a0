/*
 * Defines the plain serializable records for a run checkpoint. RunCheckpointData holds run-wide
 * values, including the random generator state and arrays of buildings and fragments, and each
 * SavedBuilding holds one building's grid cell, stats, timers and rotation. Both use public fields
 * under [Serializable] so Unity's serializer can write and read them.
 */
using System;
using Fortress.Voxel;
using UnityEngine;

namespace Fortress.Persistence
{
    [Serializable]
    public class RunCheckpointData
    {
        /// <summary>
        /// Starts at 1 for new checkpoints, giving a reader a layout value to check.
        /// </summary>
        public int schema = 1;
        public string balance;
        public string scene;
        public int wave;
        public int scrap;
        public float prepare;
        public float incomeTimer, coreHealth;
        public string[] nextEnemies;
        /// <summary>
        /// Captures UnityEngine.Random's internal state, so a restored run can resume the same
        /// random sequence.
        /// </summary>
        public UnityEngine.Random.State random;
        public SavedBuilding[] buildings;
        public int[] ranks;
        public int[] offered;
        public bool[] perks;
        public bool choicePending;
        public int perkA, perkB;
        public Vector2Int[] cells;
        public int territoryMaximum, territorySpent;
        public int[] offerSeeds;
        public bool[] locks;
        public int rerolls;
        public SavedFragment[] settled;
        public SavedFragment[] flying;
        public int[] survivorRanks;
        public int[] survivorOffers;
        public int survivorRerolls, survivorRandomState;
    }
    [Serializable]
    public class SavedBuilding
    {
        /// <summary>
        /// weaponId defaults to -1 while the other numbers default to 0.
        /// </summary>
        public int weaponId = -1, kind, seed, level, height;
        public Vector2Int cell;
        public bool broken;
        public float quality, cadence, range, health, fireTimer, retargetTimer;
        public Quaternion rotation;
    }
}
