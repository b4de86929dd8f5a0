// Stand-in for Unity's Input System: the Keyboard, Mouse and Pointer devices the scripts read. Their state is set
// from outside (the player's console) through a queue that applies one change a frame, at the start of that frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue>
    {
        internal TValue current;
        public TValue ReadValue() => current;
    }

    public class ButtonControl : InputControl<float>
    {
        internal bool pending, previous;
        public bool isPressed => current > 0.5f;
        public bool wasPressedThisFrame => isPressed && !previous;
        public bool wasReleasedThisFrame => !isPressed && previous;
        internal void Latch() { previous = isPressed; current = pending ? 1f : 0f; }
    }

    public sealed class KeyControl : ButtonControl { }
    public class Vector2Control : InputControl<Vector2> { }
    public sealed class DeltaControl : Vector2Control { }

    public class Pointer
    {
        internal Vector2 pendingPosition;
        internal Vector2? pendingDelta;
        /// <summary>
        /// Here this is always the mouse, whereas in Unity Pointer.current is whichever pointer was
        /// used last and can be a pen or a touchscreen.
        /// </summary>
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; } = new Vector2Control();
        public DeltaControl delta { get; } = new DeltaControl();
        public ButtonControl press { get; } = new ButtonControl();

        internal virtual void Latch()
        {
            press.Latch();
            delta.current = pendingDelta ?? pendingPosition - position.current;
            pendingDelta = null;
            position.current = pendingPosition;
        }
    }

    public sealed class Mouse : Pointer
    {
        /// <summary>
        /// Here this is one fixed instance that is never null, unlike Unity, where Mouse.current is
        /// null when no mouse is present.
        /// </summary>
        public static new Mouse current { get; } = new Mouse();
        public ButtonControl leftButton => press;
        public ButtonControl rightButton { get; } = new ButtonControl();
        internal override void Latch() { base.Latch(); rightButton.Latch(); }
    }

    public sealed class Keyboard
    {
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Here this is never null, unlike Unity, where Keyboard.current is null when no keyboard
        /// is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl eKey => Key("e");
        public KeyControl qKey => Key("q");
        public KeyControl escapeKey => Key("escape");
        /// <summary>The key of that name ("escape", "space", "q", ...).</summary>
        public KeyControl Key(string name)
        {
            if (!keys.TryGetValue(name, out var key)) keys[name] = key = new KeyControl();
            return key;
        }
        internal void Latch() { foreach (var key in keys.Values) key.Latch(); }
        internal void ReleaseAll() { foreach (var key in keys.Values) key.pending = false; }
    }

    /// <summary>Feeds the devices: each queued change is applied at the start of a frame and held for its frames.</summary>
    public static class StandInInput
    {
        static readonly Queue<(Action change, int frames)> queue = new Queue<(Action, int)>();
        static readonly List<(Action change, int frames)> timers = new List<(Action, int)>();
        static int holding;

        public static void Enqueue(Action change, int frames = 1) => queue.Enqueue((change, Math.Max(1, frames)));
        /// <summary>Applies a change that many frames from now, beside the queue (a key held while other input goes on).</summary>
        public static void After(int frames, Action change) => timers.Add((change, frames));

        internal static void BeginFrame()
        {
            for (int i = timers.Count - 1; i >= 0; i--)
            {
                var (change, frames) = timers[i];
                if (frames > 1) { timers[i] = (change, frames - 1); continue; }
                timers.RemoveAt(i);
                change();
            }
            if (--holding <= 0 && queue.Count > 0)
            {
                var (change, frames) = queue.Dequeue();
                change();
                holding = frames;
            }
            Mouse.current.Latch();
            Keyboard.current.Latch();
        }

        internal static void Reset()
        {
            queue.Clear();
            timers.Clear();
            holding = 0;
            Mouse.current.press.pending = Mouse.current.rightButton.pending = false;
            Keyboard.current.ReleaseAll();
        }

        public static void SetPointer(Vector2 position) => Mouse.current.pendingPosition = position;
        public static void SetPointerDelta(Vector2 delta) => Mouse.current.pendingDelta = delta;
        public static void SetPress(bool pressed) => Mouse.current.press.pending = pressed;
        public static void SetRightButton(bool pressed) => Mouse.current.rightButton.pending = pressed;
        public static void SetKey(string name, bool pressed) => Keyboard.current.Key(name).pending = pressed;
    }
}
