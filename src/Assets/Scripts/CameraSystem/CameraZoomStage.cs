/*
 * Pairs a fortress radius with a camera size; the Inspector enforces the minimums.
 */
using System;
using UnityEngine;

namespace Fortress.CameraSystem
{
    [Serializable]
    public struct CameraZoomStage
    {
        [Min(0f)] public float fortressRadius;
        [Min(1f)] public float cameraSize;
    }
}
