/*
 * Drives the fortress camera's yaw and zoom. Update gathers rotation requests from the Q and E
 * keys and from right-button mouse drags into a pending yaw, and raises a static flag that other
 * code reads to skip placement during rotation. LateUpdate then orbits the camera around the
 * fortress core by that yaw and eases the orthographic size toward a size computed from the
 * fortress radius and the combined bounds of territory and fortress. Configure must supply bounds
 * and settings before anything moves, and SnapToTarget jumps straight to the computed size.
 */
using Fortress.Core;
using Fortress.UI;
using Fortress.Voxel;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Fortress.CameraSystem
{
    /// <summary>
    /// Keeps the current tile and owned territory in view under the project's fixed isometric pitch.
    /// Zooms out before the fortress reaches the viewport edge and orbits the core on request.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [RequireComponent(typeof(Camera))]
    public sealed class DynamicFortressCamera : MonoBehaviour
    {
        /// <summary>
        /// Cleared at the start of each Update and set again by RotateBy or an active drag, so it
        /// is true only in frames with rotation input.
        /// </summary>
        public static bool IsRotatingCamera { get; private set; }
        [SerializeField] private Camera targetCamera;
        [SerializeField] private FortressBounds fortressBounds;
        [SerializeField] private DynamicCameraSettings settings;
        private float zoomVelocity;
        private bool dragging;
        private float pendingYaw;

        public bool CanRotate
        {
            get
            {
                return targetCamera != null && fortressBounds != null && GameManager.Instance != null
                    && GameManager.Instance.IsRunning && (FortressMainMenu.Instance == null || !FortressMainMenu.Instance.IsOpen);
            }
        }

        /// <summary>Queues a yaw rotation around the fortress core, clamped to half a turn per call.</summary>
        public void RotateBy(float degrees)
        { if (!CanRotate || float.IsNaN(degrees) || float.IsInfinity(degrees)) return;
            // Several calls in one frame add up and are applied together in the next LateUpdate.
            pendingYaw += Mathf.Clamp(degrees, -180f, 180f); IsRotatingCamera = true; }
        private void Update()
        { IsRotatingCamera = false; if (!CanRotate) { dragging = false; pendingYaw = 0f; return; }
            Keyboard keys = Keyboard.current;
            if (keys != null)
            {
                float direction = (keys.eKey.isPressed ? 1f : 0f) - (keys.qKey.isPressed ? 1f : 0f);
                // Turns 75 degrees per second of unscaled time, about 1.25 degrees per frame at 60
                // fps, regardless of time scale.
                if (direction != 0f) RotateBy(direction * 75f * Time.unscaledDeltaTime);
            }
            Mouse mouse = Mouse.current;
            if (mouse == null) { dragging = false; return; }
            if (mouse.rightButton.wasPressedThisFrame)
                dragging = !UiPointerGuard.IsOverUi(mouse.position.ReadValue());
            if (!mouse.rightButton.isPressed) dragging = false;
            if (!dragging) return;
            // Each pixel of horizontal mouse movement turns 0.22 degrees, so a 100-pixel sweep
            // gives 22.
            IsRotatingCamera = true; RotateBy(mouse.delta.ReadValue().x * .22f);
        }

        private void OnDisable()
        {
            dragging = false;
            pendingYaw = 0f;
            IsRotatingCamera = false;
        }

        private void ApplyRotation()
        {
            if (Mathf.Abs(pendingYaw) < .0001f) return;
            Vector3 pivot = fortressBounds.Core != null ? fortressBounds.Core.position : Vector3.zero;
            targetCamera.transform.RotateAround(pivot, Vector3.up, pendingYaw);
            pendingYaw = 0f;
        }

        public float TargetSize
        {
            // Falls back to the current size, or to 0 without a camera, when settings or bounds
            // are missing. Otherwise it runs the full calculation, including its camera moves.
            get { return settings == null || fortressBounds == null ? (targetCamera != null ? targetCamera.orthographicSize : 0f) : CalculateTargetSize(); }
        }

        private float CalculateTargetSize()
        {
            float requested = settings.GetTargetSize(fortressBounds.Radius);
            ArsenalTerritory territory = ArsenalTerritory.Instance;
            if (territory == null) return requested;
            Bounds wanted = territory.WorldBounds;
            wanted.Encapsulate(fortressBounds.WorldBounds);
            float minDepth = float.PositiveInfinity;
            // Projects each of the eight box corners into camera space and grows the size until
            // every corner fits with a 3-unit margin and a 12% pad. Horizontal extent is divided
            // by the aspect, floored at 0.3. Example: a corner at local x 10 with aspect 1.78
            // needs 13 / 1.78 × 1.12 ≈ 8.2.
            for (int ix = 0; ix < 2; ix++)
            for (int iy = 0; iy < 2; iy++)
            for (int iz = 0; iz < 2; iz++)
            {
                Vector3 corner = new Vector3(ix == 0 ? wanted.min.x : wanted.max.x,
                    iy == 0 ? wanted.min.y : wanted.max.y,
                    iz == 0 ? wanted.min.z : wanted.max.z);
                Vector3 local = targetCamera.transform.InverseTransformPoint(corner);
                minDepth = Mathf.Min(minDepth, local.z);
                requested = Mathf.Max(requested, Mathf.Max((Mathf.Abs(local.y) + 3f) * 1.12f,
                    (Mathf.Abs(local.x) + 3f) / Mathf.Max(.3f, targetCamera.aspect) * 1.12f));
            }
            // If any corner lies closer than 10 units in front of the camera, the camera backs off
            // along its view axis by the shortfall. The far clip plane only grows, to four times
            // the size plus 100.
            if (minDepth < 10f) targetCamera.transform.position -= targetCamera.transform.forward * (10f - minDepth);
            targetCamera.farClipPlane = Mathf.Max(targetCamera.farClipPlane, requested * 4f + 100f);
            return requested;
        }

        private void Awake()
        {
            if (targetCamera == null) targetCamera = GetComponent<Camera>();
        }

        private void LateUpdate()
        {
            if (targetCamera == null || fortressBounds == null || settings == null || !targetCamera.orthographic) return;
            // Rotation is applied first so the size is computed for the new orientation.
            ApplyRotation();
            float requested = CalculateTargetSize();
            targetCamera.orthographicSize = Mathf.SmoothDamp(targetCamera.orthographicSize, requested,
                ref zoomVelocity, settings.SmoothTime, Mathf.Infinity, Time.unscaledDeltaTime);
        }

        /// <summary>Assigns the fortress bounds and camera settings at runtime.</summary>
        public void Configure(FortressBounds bounds, DynamicCameraSettings cameraSettings)
        {
            if (targetCamera == null) targetCamera = GetComponent<Camera>();
            fortressBounds = bounds;
            settings = cameraSettings;
        }

        /// <summary>Instant reset after procedural setup; ordinary state changes still animate smoothly.</summary>
        public void SnapToTarget()
        {
            if (targetCamera == null || fortressBounds == null || settings == null) return;
            // Zeroing the velocity stops later smoothing from carrying momentum left over from
            // earlier easing.
            zoomVelocity = 0f;
            targetCamera.orthographicSize = CalculateTargetSize();
        }
    }
}
