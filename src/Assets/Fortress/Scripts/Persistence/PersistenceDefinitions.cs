/*
 * Serializable record of one fragment's position, velocity, rotation, color, size, time and
 * lifetime.
 */
using System;
using UnityEngine;

namespace Fortress.Persistence
{
    [Serializable]
    public struct SavedFragment
    {
        public Vector3 position;
        public Vector3 velocity;
        public Quaternion rotation;
        public Color color;
        public float size, time, lifetime;
    }
}
