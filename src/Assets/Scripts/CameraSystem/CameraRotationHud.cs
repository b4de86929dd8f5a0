/*
 * Injects two rotation buttons into the HUD's wave-controls element. A bootstrap runs after the
 * first scene loads and again on each later scene load, attaching this component to the VoxelHud
 * object when that object lacks one. On Start the buttons are built and wired to the camera
 * controller's RotateBy, and each frame they are enabled only while the controller reports that it
 * can rotate.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Fortress.Voxel;

namespace Fortress.CameraSystem
{
    /// <summary>Adds compact camera rotation buttons to the combat HUD.</summary>
    [DefaultExecutionOrder(120)]
    public sealed class CameraRotationHud : MonoBehaviour
    {
        private DynamicFortressCamera controller;
        private Button left, right;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Removing before adding keeps the handler registered once even if Bootstrap runs
            // again.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
            Install();
        }
        private static void Loaded(Scene scene, LoadSceneMode mode) => Install();
        private static void Install()
        {
            VoxelHud hud = UnityEngine.Object.FindAnyObjectByType<VoxelHud>();
            if (hud != null && hud.GetComponent<CameraRotationHud>() == null)
                hud.gameObject.AddComponent<CameraRotationHud>();
        }
        private void Start()
        {
            controller = UnityEngine.Object.FindAnyObjectByType<DynamicFortressCamera>();
            VisualElement root = GetComponent<UIDocument>()?.rootVisualElement;
            VisualElement waveControls = root?.Q(name: "wave-controls");
            // Without the container or the controller there is nothing to attach to, so the
            // component switches itself off and Update never runs.
            if (waveControls == null || controller == null) { enabled = false; return; }
            left = Make("camera-rotate-left", "↶", -45f, "Повернуть камеру влево · Q. Также: перетаскивание правой кнопкой мыши.");
            right = Make("camera-rotate-right", "↷", 45f, "Повернуть камеру вправо · E. На телефоне нажимайте стрелки.");
            waveControls.Add(left);
            waveControls.Add(right);
        }

        private Button Make(string id, string text, float angle, string hint)
        {
            // Each click queues one fixed step of angle degrees, which is ±45 for these buttons;
            // RotateBy itself drops the step when rotation is not allowed.
            Button button = new Button(() => controller.RotateBy(angle)) { name = id, text = text, tooltip = hint };
            button.style.width = 40; button.style.minWidth = 40; button.style.minHeight = 44;
            button.style.flexGrow = 0; button.style.flexShrink = 0;
            button.style.marginLeft = 4; button.style.marginRight = 0;
            button.style.paddingLeft = button.style.paddingRight = 0;
            button.style.fontSize = 22;
            return button;
        }
        private void Update()
        {
            bool can = controller != null && controller.CanRotate;
            left?.SetEnabled(can); right?.SetEnabled(can);
        }
        /// <summary>
        /// Detaches the buttons so a destroyed component leaves no controls behind in the UI tree.
        /// </summary>
        private void OnDestroy() { left?.RemoveFromHierarchy(); right?.RemoveFromHierarchy(); }
    }
}
