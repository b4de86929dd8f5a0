/*
 * Keeps one world-space box around the fortress from a list of tracked renderers, for camera
 * orbit, zoom limits and target smoothing. Renderers are added singly or as all children of a
 * transform, and each change calls Recalculate, which merges the bounds of enabled, active
 * renderers and raises BoundsChanged. When none qualify it falls back to a 2-unit box around the
 * core, and with no core it keeps the old box and raises nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fortress.CameraSystem
{
    /// <summary>
    /// Cheap fortress silhouette: an XZ bounding box is enough
    /// for stable orbiting, pinch-zoom limits and target smoothing.
    /// </summary>
    public sealed class FortressBounds : MonoBehaviour
    {
        [SerializeField] Transform core;
        [SerializeField] List<Renderer> trackedRenderers = new List<Renderer>();
        Bounds worldBounds;
        bool hasBounds;

        public event Action<Bounds> BoundsChanged;
        public Bounds WorldBounds => worldBounds;
        /// <summary>
        /// Uses the larger horizontal half-extent: extents of (5, 3, 8) give a radius of 8, and
        /// height is ignored.
        /// </summary>
        public float Radius => hasBounds ? Mathf.Max(worldBounds.extents.x, worldBounds.extents.z) : 0f;
        public Transform Core => core;

        void Awake()
        {
            if (core != null)
            {
                Register(core);
            }
            // Runs even without a core so the box and event reflect renderers assigned in the
            // editor.
            Recalculate();
        }

        public void SetCore(Transform coreTransform)
        {
            core = coreTransform;
            Register(coreTransform);
        }

        public void Register(Transform fortressPart)
        {
            if (fortressPart == null)
            {
                return;
            }

            Renderer[] renderers = fortressPart.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                // Children are added without recalculating each time; one Recalculate follows the
                // loop.
                Register(renderers[i], false);
            }
            Recalculate();
        }

        public void Register(Renderer renderer)
        {
            Register(renderer, true);
        }

        public void Unregister(Renderer renderer)
        {
            if (renderer != null && trackedRenderers.Remove(renderer))
            {
                Recalculate();
            }
        }

        public void Recalculate()
        {
            // Drops renderers that have been destroyed, which Unity's == treats as null.
            trackedRenderers.RemoveAll(renderer => renderer == null);
            hasBounds = false;
            for (int i = 0; i < trackedRenderers.Count; i++)
            {
                Renderer renderer = trackedRenderers[i];
                // Disabled or inactive renderers stay tracked and count again once they are shown.
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!hasBounds)
                {
                    worldBounds = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    worldBounds.Encapsulate(renderer.bounds);
                }
            }

            if (!hasBounds && core != null)
            {
                worldBounds = new Bounds(core.position, Vector3.one * 2f);
                hasBounds = true;
            }

            if (hasBounds)
            {
                BoundsChanged?.Invoke(worldBounds);
            }
        }

        void Register(Renderer renderer, bool recalculate)
        {
            // Duplicates are ignored, so registering the same part twice does not add it twice.
            if (renderer == null || trackedRenderers.Contains(renderer))
            {
                return;
            }

            trackedRenderers.Add(renderer);
            if (recalculate)
            {
                Recalculate();
            }
        }
    }
}
