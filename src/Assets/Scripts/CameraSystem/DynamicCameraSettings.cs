/*
 * Maps the fortress radius to an orthographic camera size through a table of stages, each giving
 * the size to use up to its radius. It also holds the smoothing time the camera uses when easing
 * toward that size.
 */
using System;
using UnityEngine;

namespace Fortress.CameraSystem
{
    /// <summary>Zoom tuning data for the dynamic fortress camera.</summary>
    [CreateAssetMenu(fileName = "DynamicCameraSettings", menuName = "Fortress/Dynamic Camera Settings")]
    public sealed class DynamicCameraSettings : ScriptableObject
    {
        [SerializeField] private CameraZoomStage[] stages =
        {
            new CameraZoomStage { fortressRadius = 3f, cameraSize = 8f },
            new CameraZoomStage { fortressRadius = 6f, cameraSize = 11f },
            new CameraZoomStage { fortressRadius = 10f, cameraSize = 15f },
            new CameraZoomStage { fortressRadius = 14f, cameraSize = 20f }
        };
        [SerializeField, Min(0.05f)] private float smoothTime = 0.65f;
        [SerializeField, Min(1f)] private float fallbackSize = 8f;

        public float SmoothTime { get { return smoothTime; } }

        public float GetTargetSize(float fortressRadius)
        {
            if (stages == null || stages.Length == 0) return fallbackSize;
            // Takes the first stage whose radius covers the request. With the defaults, radius 7
            // skips 3 and 6 and yields 15, while radius 20 exceeds all stages and falls to the
            // last size, 20.
            for (int i = 0; i < stages.Length; i++)
                if (fortressRadius <= stages[i].fortressRadius) return stages[i].cameraSize;
            return stages[stages.Length - 1].cameraSize;
        }

        private void OnValidate()
        {
            if (stages == null) return;
            // Keeps stages in ascending radius order after inspector edits, which the first-match
            // scan relies on.
            Array.Sort(stages, (left, right) => left.fortressRadius.CompareTo(right.fortressRadius));
        }
    }
}
