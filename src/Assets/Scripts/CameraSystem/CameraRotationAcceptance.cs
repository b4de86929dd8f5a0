/*
 * Coroutine acceptance check for camera rotation. It finds the camera controller, game manager,
 * fortress bounds and HUD document, and reports each result through the check callback as a pass
 * flag with a message. It yields single frames so the controller's LateUpdate can apply queued
 * yaw. It saves the camera pose, orthographic size and pause state up front and restores them in
 * the finally block, so the scene is left as it was found even if iteration stops early.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fortress.CameraSystem
{
    /// <summary>Verifies the rotation controls, rotation steps and that a modal pause blocks rotation.</summary>
    public static class CameraRotationAcceptance
    {
        public static IEnumerator Run(Action<bool, string> check)
        {
            DynamicFortressCamera controller = UnityEngine.Object.FindAnyObjectByType<DynamicFortressCamera>();
            Fortress.Core.GameManager manager = Fortress.Core.GameManager.Instance;
            FortressBounds bounds = UnityEngine.Object.FindAnyObjectByType<FortressBounds>();
            UIDocument document = UnityEngine.Object.FindAnyObjectByType<Fortress.UI.FortressHudView>().GetComponent<UIDocument>();
            check(controller != null && document.rootVisualElement.Q<Button>("camera-rotate-left") != null
                && document.rootVisualElement.Q<Button>("camera-rotate-right") != null,
                "Camera: compact touch controls are installed in the HUD");
            Camera camera = controller.GetComponent<Camera>();
            Vector3 position = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;
            float size = camera.orthographicSize;
            // Captured so the finally block can return the game to whatever pause state the caller
            // had.
            bool paused = manager.State == Fortress.Core.GameState.Paused;
            try
            {
                // Unpausing first lets CanRotate pass; RotateBy ignores every call while rotation
                // is not allowed.
                manager.SetPaused(false);
                Vector3 anchor = bounds.Core != null ? bounds.Core.position : Vector3.zero;
                Vector3 screenBefore = camera.WorldToViewportPoint(anchor);
                float pitch = camera.transform.forward.y;
                controller.RotateBy(45f);
                // Checked before yielding because the controller's Update clears the flag at the
                // start of each frame, so it is only observable between RotateBy and the next
                // Update.
                check(DynamicFortressCamera.IsRotatingCamera, "Camera: rotation marks the frame to suppress building placement");
                yield return null;
                // Orbiting about the world up axis leaves the vertical component of the forward
                // vector unchanged, so pitch is compared through forward.y.
                check(Mathf.Abs(Quaternion.Angle(rotation, camera.transform.rotation) - 45f) < .01f
                    && Mathf.Abs(camera.transform.forward.y - pitch) < .0001f,
                    "Camera: a rotation step changes yaw by 45 degrees and retains isometric pitch");
                Vector3 screenAfter = camera.WorldToViewportPoint(anchor);
                check(Vector2.Distance(new Vector2(screenBefore.x, screenBefore.y),
                    new Vector2(screenAfter.x, screenAfter.y)) < .001f,
                    "Camera: orbit preserves the core's screen anchor");
                controller.RotateBy(-45f);
                yield return null;
                check(Quaternion.Angle(rotation, camera.transform.rotation) < .01f,
                    "Camera: reverse rotation returns to the original orientation");
                // With the game paused, RotateBy returns without queueing yaw, so after a frame
                // the orientation must still match the saved one.
                manager.SetPaused(true);
                controller.RotateBy(45f);
                yield return null;
                check(Quaternion.Angle(rotation, camera.transform.rotation) < .01f && !controller.CanRotate,
                    "Camera: paused modal interaction cannot rotate the world");
            }
            finally
            {
                // The controller's size calculation can push the camera back along its view axis,
                // so position is restored along with rotation and zoom.
                camera.transform.SetPositionAndRotation(position, rotation);
                camera.orthographicSize = size;
                manager.SetPaused(paused);
            }
        }
    }
}
