/*
 * Turns console text lines into simulated player input, direct UI events and printed reports on
 * the scene. Execute splits a line into words, passes it to Run's command switch, and reports a
 * bad number or a missing argument as a message. Device commands such as tap, key, hold and rdrag
 * do not change the input at once: they queue changes with StandInInput, which applies at most one
 * queued change per frame. UI commands search the visible elements of every UIDocument in tree
 * order. Hover keeps the last hovered element and audio keeps a count of clips already printed, so
 * both depend on earlier calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Fortress.Player
{
    /// <summary>The player's screen and devices, one command a line: see the README for the list.</summary>
    public sealed class PlayerConsole
    {
        /// <summary>
        /// Every message and report is written here.
        /// </summary>
        readonly TextWriter output;
        public PlayerConsole(TextWriter output) { this.output = output; }
        public bool QuitRead { get; private set; }

        /// <summary>Carries out one command line. Returns false once the program should stop reading.</summary>
        public bool Execute(string line)
        {
            // A null separator array splits on any whitespace, and empty entries are dropped, so "
            // click   Start " gives ["click", "Start"].
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # run nothing and let reading go
            // on.
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            // Keeps the inner spacing of the arguments, so "click New game" gives "New game" for
            // lookups by text.
            string rest = line.Trim().Substring(words[0].Length).Trim();
            // Only these two exceptions are caught: a word that float.Parse rejects, or a missing
            // word such as "key" with no name. Any other exception reaches the caller.
            try { Run(words, rest); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { output.WriteLine($"bad arguments: {line.Trim()}"); }
            return !QuitRead && !StandInRuntime.QuitRequested;
        }

        void Run(string[] words, string rest)
        {
            // Command words are matched with case.
            switch (words[0])
            {
                case "wait": StandInRuntime.Run(Number(words, 1)); break;
                case "click": Click(rest); break;
                case "hover": Hover(rest); break;
                case "set": SetField(rest); break;
                // The coordinates are fixed now, but Tap reads them only when the queued press is
                // applied.
                case "tap": var screen = new Vector2(Number(words, 1), Number(words, 2)); Tap(() => screen); break;
                case "point": var at = new Vector2(Number(words, 1), Number(words, 2)); StandInInput.Enqueue(() => StandInInput.SetPointer(at)); break;
                case "tapworld":
                    var world = new Vector3(Number(words, 1), Number(words, 2), Number(words, 3));
                    // The projection runs inside the queued change, so it uses the camera as it is
                    // on the frame the press is applied, not as it is now.
                    Tap(() => Camera.main.WorldToScreenPoint(world));
                    break;
                case "key":
                    // Press and release are two queue entries, so the key is down for one frame:
                    // wasPressedThisFrame is true on that frame and wasReleasedThisFrame on the
                    // next.
                    string key = words[1];
                    StandInInput.Enqueue(() => StandInInput.SetKey(key, true));
                    StandInInput.Enqueue(() => StandInInput.SetKey(key, false));
                    break;
                case "hold":
                    // Turns seconds into frames; for example, a step of 0.02 and "hold space 0.5"
                    // give 25. RoundToInt rounds halves to even.
                    int frames = Mathf.RoundToInt(Number(words, 2) / StandInRuntime.FrameStep);
                    // The release goes through After rather than the queue, so other queued input
                    // still flows while the key stays down. Its countdown begins once the press is
                    // applied.
                    StandInInput.Enqueue(() => { StandInInput.SetKey(words[1], true); StandInInput.After(frames, () => StandInInput.SetKey(words[1], false)); });
                    break;
                case "rdrag":
                    const int steps = 10;
                    // "rdrag 100 -50" moves (10, -5) on each of 10 frames, between the right
                    // button's press and its release.
                    var delta = new Vector2(Number(words, 1), Number(words, 2)) / steps;
                    StandInInput.Enqueue(() => StandInInput.SetRightButton(true));
                    for (int i = 0; i < steps; i++) StandInInput.Enqueue(() => StandInInput.SetPointerDelta(delta));
                    StandInInput.Enqueue(() => StandInInput.SetRightButton(false));
                    break;
                // Any argument other than "0" means true.
                case "focus": StandInRuntime.Broadcast("OnApplicationFocus", words[1] != "0"); break;
                case "suspend": StandInRuntime.Broadcast("OnApplicationPause", words[1] != "0"); break;
                case "audio": PrintAudio(); break;
                case "ui": PrintUi(); break;
                case "world": PrintWorld(); break;
                case "quit": QuitRead = true; Application.Quit(); break;
                default: output.WriteLine($"unknown command: {words[0]}"); break;
            }
        }

        /// <summary>
        /// Invariant culture parses "0.5" the same way in every locale.
        /// </summary>
        static float Number(string[] words, int index) => float.Parse(words[index], CultureInfo.InvariantCulture);

        /// <summary>Press and release; the position is taken when the press is applied.</summary>
        static void Tap(Func<Vector2> screen)
        {
            // The move and the press share one change, so the press lands at the new position on
            // the same frame.
            StandInInput.Enqueue(() => { StandInInput.SetPointer(screen()); StandInInput.SetPress(true); });
            StandInInput.Enqueue(() => StandInInput.SetPress(false));
        }

        /// <summary>
        /// Finds every UIDocument with a built root, in no set order.
        /// </summary>
        static IEnumerable<VisualElement> Documents() => UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
            .Where(d => d.rootVisualElement != null).Select(d => d.rootVisualElement);

        static IEnumerable<(VisualElement element, int depth)> Visible(VisualElement element, int depth)
        {
            // display:None hides the whole subtree, so recursion stops here.
            if (element.resolvedStyle.display == DisplayStyle.None) yield break;
            // A hidden element is skipped, but its children are still visited, because they can
            // set visibility back.
            if (element.resolvedStyle.visibility == Visibility.Visible) yield return (element, depth);
            foreach (var child in element.Children())
                foreach (var item in Visible(child, depth + 1)) yield return item;
        }

        static IEnumerable<VisualElement> VisibleElements() => Documents().SelectMany(root => Visible(root, 0)).Select(v => v.element);

        /// <summary>
        /// A Slider reads as "label: value", for example "Volume: 0.75". An element with no text
        /// gives null.
        /// </summary>
        static string Text(VisualElement e) => e switch
        {
            TextField field => field.value,
            Slider slider => $"{slider.label}: {slider.value.ToString("0.##", CultureInfo.InvariantCulture)}",
            TextElement text => text.text,
            _ => null,
        };

        /// <summary>The first visible, enabled element whose name or text is the given one (then whose text starts with it, then holds it).</summary>
        VisualElement Find(string wanted)
        {
            // Excludes disabled elements and those under a disabled parent. ToList walks the tree
            // once for up to three passes.
            var candidates = VisibleElements().Where(e => e.enabledInHierarchy).ToList();
            // The passes go from strictest to loosest. With "Play again" ahead of "Play" in the
            // tree, "click Play" picks "Play". All matching is ordinal and case-sensitive.
            return candidates.FirstOrDefault(e => e.name == wanted || Text(e)?.Trim() == wanted)
                ?? candidates.FirstOrDefault(e => Text(e)?.Trim().StartsWith(wanted, StringComparison.Ordinal) == true)
                ?? candidates.FirstOrDefault(e => Text(e)?.Contains(wanted, StringComparison.Ordinal) == true);
        }

        void Click(string wanted)
        {
            var element = Find(wanted);
            if (element == null) { output.WriteLine($"no visible, enabled element '{wanted}'"); return; }
            // The events go straight to the element with button 0 and no position, in the order
            // down, up, click.
            element.SendEvent(new PointerDownEvent { button = 0 });
            element.SendEvent(new PointerUpEvent { button = 0 });
            element.SendEvent(new ClickEvent { button = 0 });
            output.WriteLine($"clicked {Describe(element)}");
        }

        /// <summary>
        /// Kept so that the next hover first sends this element a PointerLeaveEvent.
        /// </summary>
        VisualElement hovered;
        void Hover(string wanted)
        {
            var element = Find(wanted);
            if (element == null) { output.WriteLine($"no visible, enabled element '{wanted}'"); return; }
            hovered?.SendEvent(new PointerLeaveEvent());
            hovered = element;
            element.SendEvent(new PointerEnterEvent());
            output.WriteLine($"hovering {Describe(element)}");
        }

        void SetField(string rest)
        {
            int split = rest.LastIndexOf(' ');
            // The value is the last word and the label is everything before it, so "set Player
            // name Ann" sets "Player name" to "Ann". With no space, the value is empty.
            string label = split < 0 ? rest : rest.Substring(0, split).Trim(), value = split < 0 ? "" : rest.Substring(split + 1);
            // Matches a float or string field by its label, or any element by its name, and
            // ignores enabled state, unlike Find. A named element that is neither kind of field
            // falls to default.
            var field = VisibleElements().FirstOrDefault(e => (e as BaseField<float>)?.label == label || (e as BaseField<string>)?.label == label || e.name == label);
            switch (field)
            {
                // An empty value throws FormatException, which Execute reports as bad arguments.
                case BaseField<float> number: number.value = float.Parse(value, CultureInfo.InvariantCulture); break;
                case BaseField<string> text: text.value = value; break;
                default: output.WriteLine($"no visible field '{label}'"); return;
            }
            output.WriteLine($"set {Describe(field)}");
        }

        static string Describe(VisualElement e)
        {
            string text = Text(e);
            string name = string.IsNullOrEmpty(e.name) ? "" : $" #{e.name}";
            // For example, "[Button #start] Start / Game". TrimEnd removes the trailing space left
            // when there is no text.
            return $"[{e.GetType().Name}{name}] {text?.Replace("\n", " / ")}".TrimEnd() + (e.enabledInHierarchy ? "" : " (disabled)");
        }

        /// <summary>
        /// Lists visible elements that have text, plus named Buttons, indented one space per level
        /// up to 12.
        /// </summary>
        void PrintUi()
        {
            foreach (var root in Documents())
                foreach (var (element, depth) in Visible(root, 0))
                    if (!string.IsNullOrWhiteSpace(Text(element)) || (element is Button && !string.IsNullOrEmpty(element.name)))
                        output.WriteLine(new string(' ', Math.Min(depth, 12)) + Describe(element));
        }

        /// <summary>
        /// How many entries of AudioSource.Played were printed before, so each call prints only new
        /// clips.
        /// </summary>
        int audioPrinted;
        void PrintAudio()
        {
            var played = AudioSource.Played;
            // If the list is now shorter than the count, nothing prints and the count drops to the
            // new length.
            for (int i = Math.Min(audioPrinted, played.Count); i < played.Count; i++)
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:0.00}s {1} (source volume now {2:0.##}, master {3:0.##})", played[i].time, played[i].clip, played[i].source.volume, AudioListener.volume));
            audioPrinted = played.Count;
        }

        void PrintWorld()
        {
            // Lists objects that have a Camera or a component from the game's assembly, leaving
            // out the two voxel helper types. Objects with none of these are skipped.
            var game = typeof(Fortress.Core.GameManager).Assembly;
            foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                var parts = go.GetComponents<Component>().Where(c => c is Camera || (c.GetType().Assembly == game && !(c is Fortress.Voxel.VoxelMeshOwner) && !(c is Fortress.Voxel.VoxelWeaponAnimator)))
                    .Select(c => c.GetType().Name).ToList();
                if (parts.Count == 0) continue;
                Vector3 p = go.transform.position;
                var health = go.GetComponent<Fortress.Combat.Health>();
                // For example, " hp 75/100".
                string hp = health != null ? FormattableString.Invariant($" hp {health.CurrentHealth:0.#}/{health.MaxHealth:0.#}") : "";
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.##}, {2:0.##}, {3:0.##}){4} [{5}]", go.name, p.x, p.y, p.z, hp, string.Join(", ", parts)));
            }
        }
    }
}
