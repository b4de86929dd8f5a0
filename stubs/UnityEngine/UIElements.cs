// Stand-in for Unity's UI Toolkit: the element tree (names, classes, queries), inline styles and resolvedStyle
// (display and visibility from inline style, else from the USS class rules), events that trickle down and bubble up,
// the scheduler, the stock controls the scripts create, and UIDocument cloning its UXML. Layout geometry is not
// rebuilt: layout and worldBound stay empty, so picking finds nothing and resolved sizes are zero.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine.TextCore.Text;

namespace UnityEngine
{
    public enum PointerType { Mouse, Touch, Pen }
}

namespace UnityEngine.UIElements
{
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum Overflow { Visible, Hidden }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
    public enum PickingMode { Position, Ignore }
    public enum Position { Relative, Absolute }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum SliderDirection { Horizontal, Vertical }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum LengthUnit { Pixel, Percent }

    public static class PointerType
    {
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
        public static readonly string pen = "pen";
    }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; }
        public LengthUnit unit { get; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    public struct StyleLength
    {
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; isSet = true; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; isSet = true; }
        public Length value { get; }
        public StyleKeyword keyword { get; }
        internal bool isSet { get; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
    }

    public struct StyleFloat
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }
        public float value { get; }
        public StyleKeyword keyword { get; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Color value { get; }
        public StyleKeyword keyword { get; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; isSet = true; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; isSet = keyword != StyleKeyword.Null && keyword != StyleKeyword.Undefined; }
        public T value { get; }
        public StyleKeyword keyword { get; }
        /// <summary>True when an inline value overrides the style sheets.</summary>
        internal bool isSet { get; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
    }

    public struct StyleBackground
    {
        public StyleBackground(Texture2D v) { texture = v; }
        /// <summary>
        /// The keyword is discarded, so StyleKeyword.None and StyleKeyword.Null both leave a value
        /// with a null texture and no keyword. Unity keeps the keyword.
        /// </summary>
        public StyleBackground(StyleKeyword keyword) { texture = null; }
        public Texture2D texture { get; }
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
    }

    public struct StyleFont
    {
        public StyleFont(Font v) { value = v; }
        public Font value { get; }
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
    }

    public struct FontDefinition
    {
        public FontAsset fontAsset { get; private set; }
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    public struct StyleFontDefinition
    {
        public StyleFontDefinition(FontDefinition f) { value = f; }
        public FontDefinition value { get; }
        public static implicit operator StyleFontDefinition(FontDefinition f) => new StyleFontDefinition(f);
    }

    /// <summary>An element's inline style: every property the scripts set is kept as it was set.</summary>
    public sealed class IStyle
    {
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleLength bottom { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength flexBasis { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength height { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength left { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleFont unityFont { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength width { get; set; }
    }

    /// <summary>Resolved values: display and visibility from inline style, else USS rules; sizes are the (empty) layout.</summary>
    public sealed class IResolvedStyle
    {
        readonly VisualElement element;
        internal IResolvedStyle(VisualElement element) { this.element = element; }
        public DisplayStyle display => element.style.display.isSet ? element.style.display.value
            : StyleSheet.Resolve(element, "display") == "none" ? DisplayStyle.None : DisplayStyle.Flex;
        public Visibility visibility
        {
            get
            {
                if (element.style.visibility.isSet) return element.style.visibility.value;
                string rule = StyleSheet.Resolve(element, "visibility");
                if (rule != null) return rule == "hidden" ? Visibility.Hidden : Visibility.Visible;
                return element.parent?.resolvedStyle.visibility ?? Visibility.Visible;
            }
        }
        public float width => element.layout.width;
        public float height => element.layout.height;
    }

    /// <summary>USS rules, read from the .uss files a UXML document names. Only display and visibility take effect here.</summary>
    public sealed class StyleSheet : ScriptableObject
    {
        sealed class Rule { public string[][] selector; public int specificity; public int order; public Dictionary<string, string> properties; }
        readonly List<Rule> rules = new List<Rule>();
        static int ruleCount;

        public static StyleSheet Parse(string uss)
        {
            var sheet = new StyleSheet();
            uss = System.Text.RegularExpressions.Regex.Replace(uss, @"/\*.*?\*/", string.Empty, System.Text.RegularExpressions.RegexOptions.Singleline);
            foreach (var block in uss.Split('}'))
            {
                int open = block.IndexOf('{');
                if (open < 0) continue;
                var properties = block.Substring(open + 1).Split(';').Select(p => p.Split(':', 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
                foreach (var selector in block.Substring(0, open).Split(','))
                {
                    string text = selector.Trim();
                    // Selectors with a pseudo-class such as :hover are dropped entirely, while
                    // Unity applies them while the state holds.
                    if (text.Length == 0 || text.Contains(':')) continue;
                    // Child combinators are discarded, so "a > b" is treated like the descendant
                    // selector "a b". Unity requires a direct parent there.
                    var parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Where(p => p != ">").ToArray();
                    var compounds = parts.Select(p => System.Text.RegularExpressions.Regex.Matches(p, @"[.#]?[A-Za-z0-9_-]+").Select(m => m.Value).ToArray()).ToArray();
                    int specificity = compounds.Sum(c => c.Sum(s => s[0] == '#' ? 100 : s[0] == '.' ? 10 : 1));
                    sheet.rules.Add(new Rule { selector = compounds, specificity = specificity, order = ruleCount++, properties = properties });
                }
            }
            return sheet;
        }

        static bool Matches(VisualElement e, string[] compound) => compound.All(s =>
            s[0] == '.' ? e.ClassListContains(s.Substring(1)) : s[0] == '#' ? e.name == s.Substring(1) : s == "*" || e.GetType().Name == s);

        static bool Matches(VisualElement e, string[][] selector)
        {
            if (!Matches(e, selector[selector.Length - 1])) return false;
            int index = selector.Length - 2;
            for (var ancestor = e.parent; ancestor != null && index >= 0; ancestor = ancestor.parent)
                if (Matches(ancestor, selector[index])) index--;
            return index < 0;
        }

        internal static string Resolve(VisualElement element, string property)
        {
            Rule best = null;
            for (var holder = element; holder != null; holder = holder.parent)
                foreach (var sheet in holder.styleSheets)
                    foreach (var rule in sheet.rules)
                        if (rule.properties.ContainsKey(property) && Matches(element, rule.selector)
                            && (best == null || rule.specificity > best.specificity || (rule.specificity == best.specificity && rule.order > best.order)))
                            best = rule;
            return best?.properties[property];
        }
    }

    public sealed class VisualElementStyleSheetSet : IEnumerable<StyleSheet>
    {
        readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public void Add(StyleSheet sheet) { if (sheet != null && !sheets.Contains(sheet)) sheets.Add(sheet); }
        public IEnumerator<StyleSheet> GetEnumerator() => sheets.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ---- Events ----
    public interface IEventHandler { }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        internal bool stopped;
        public virtual bool bubbles => true;
        public void StopPropagation() => stopped = true;
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Each call builds a new event here, while Unity hands out an instance from its event
        /// pool; Dispose below is empty, so nothing returns to a pool.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public string pointerType { get; set; } = PointerType.mouse;
        public Vector2 position { get; set; }
        public int button { get; set; }
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; }
    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public override bool bubbles => false;
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
    }
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly List<(Type type, Delegate callback, TrickleDown phase)> callbacks = new List<(Type, Delegate, TrickleDown)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => callbacks.Add((typeof(TEventType), callback, useTrickleDown));
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown);

        internal void Invoke(EventBase evt, TrickleDown phase)
        {
            foreach (var (type, callback, p) in callbacks.ToList())
            {
                // Once StopPropagation is called, the rest of this element's callbacks are
                // skipped. Unity's StopPropagation still runs the remaining callbacks on the
                // current element; only StopImmediatePropagation stops those.
                if (evt.stopped) return;
                if (p == phase && type == evt.GetType()) callback.DynamicInvoke(evt);
            }
        }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        internal void DefaultAction(EventBase evt) => ExecuteDefaultAction(evt);
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        /// <summary>
        /// Focus is passed to the panel even when focusable is false. Unity's Focus does nothing
        /// unless the element can take focus, and focusable is part of that check.
        /// </summary>
        public void Focus() => (this as VisualElement)?.panel?.SetFocus(this as VisualElement);
    }

    // ---- Scheduler ----
    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        void Pause();
        void Resume();
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        static readonly List<ScheduledItem> items = new List<ScheduledItem>();
        readonly VisualElement element;
        readonly Action action;
        long interval = -1;
        float due;
        bool active = true;

        public ScheduledItem(VisualElement element, Action action)
        {
            this.element = element; this.action = action;
            due = Time.unscaledTime;
            items.Add(this);
        }
        public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; return this; }
        public IVisualElementScheduledItem StartingIn(long delayMs) { due = Time.unscaledTime + delayMs / 1000f; return this; }
        public void Pause() => active = false;
        public void Resume() => active = true;

        internal static void RunDue()
        {
            foreach (var item in items.ToList())
            {
                if (!item.active || item.element.panel == null || Time.unscaledTime < item.due) continue;
                try { item.action(); } catch (Exception e) { Debug.LogException(e); }
                if (item.interval >= 0) item.due = Time.unscaledTime + Math.Max(item.interval, 1) / 1000f;
                else items.Remove(item);
            }
        }
        internal static void Clear() => items.Clear();
    }

    sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement element;
        public Scheduler(VisualElement element) { this.element = element; }
        public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(element, updateEvent);
    }

    // ---- Drawing (kept, not drawn) ----
    public sealed class Painter2D
    {
        public float lineWidth { get; set; }
        public Color strokeColor { get; set; }
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Stroke() { }
    }
    public sealed class MeshGenerationContext { public Painter2D painter2D { get; } = new Painter2D(); }

    // ---- Elements ----
    public class VisualElement : Focusable
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        IResolvedStyle resolved;
        bool enabledSelf_ = true;
        internal Panel panel_;

        public VisualElement() { style = new IStyle(); }
        public string name { get; set; }
        public IStyle style { get; }
        public IResolvedStyle resolvedStyle => resolved ??= new IResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        public IPanel panel => panel_ ?? parent?.panel;
        internal Panel Panel => panel_ ?? parent?.Panel;
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public Rect layout => default;
        public Rect worldBound => default;
        public IVisualElementScheduler schedule => new Scheduler(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        /// <summary>
        /// Empty here. In Unity this asks for a repaint, which later calls generateVisualContent.
        /// Here that callback is never invoked.
        /// </summary>
        public void MarkDirtyRepaint() { }

        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? children[key] : contentContainer[key];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToList() : contentContainer.Children();
        internal IReadOnlyList<VisualElement> HierarchyChildren => children;
        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);
        public bool Contains(VisualElement child) { for (var e = child; e != null; e = e.parent) if (e == this) return true; return false; }

        public void Add(VisualElement child) => Insert(childCount, child);
        public void Insert(int index, VisualElement element)
        {
            if (contentContainer != this) { contentContainer.Insert(index, element); return; }
            element.RemoveFromHierarchy();
            children.Insert(Math.Min(index, children.Count), element);
            element.parent = this;
        }
        /// <summary>
        /// An element with any parent is detached, and one without a parent is ignored. Unity's
        /// Remove throws when the element is not a child of this element.
        /// </summary>
        public void Remove(VisualElement element) { if (element?.parent != null) element.RemoveFromHierarchy(); }
        public void RemoveAt(int index) => this[index].RemoveFromHierarchy();
        public void Clear() { foreach (var child in Children()) child.RemoveFromHierarchy(); }
        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }
        public void BringToFront()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }

        public bool enabledSelf => enabledSelf_;
        public bool enabledInHierarchy => enabledSelf_ && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf_ = value;

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = parent; e != null; e = e.parent) if (e is T t) return t;
            return null;
        }

        /// <summary>Sends an event to this element: trickle-down from the root, the target, then bubbling up.</summary>
        public void SendEvent(EventBase evt)
        {
            evt.target ??= this;
            var path = new List<VisualElement>();
            for (var e = parent; e != null; e = e.parent) path.Add(e);
            for (int i = path.Count - 1; i >= 0 && !evt.stopped; i--) { evt.currentTarget = path[i]; path[i].Invoke(evt, TrickleDown.TrickleDown); }
            if (evt.stopped) return;
            evt.currentTarget = this;
            Invoke(evt, TrickleDown.TrickleDown);
            Invoke(evt, TrickleDown.NoTrickleDown);
            // A stopped event skips the element's default action here. In Unity, StopPropagation
            // does not cancel ExecuteDefaultAction; only a prevented default does. So a Button
            // click whose callback stops propagation still fires clicked in Unity but not here.
            if (!evt.stopped) DefaultAction(evt);
            if (!evt.bubbles) return;
            foreach (var e in path)
            {
                if (evt.stopped) return;
                evt.currentTarget = e;
                e.Invoke(evt, TrickleDown.NoTrickleDown);
            }
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { AddToClassList("unity-label"); }
        public Label(string text) : this() { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button() { AddToClassList("unity-button"); focusable = true; }
        public Button(Action clickEvent) : this() { if (clickEvent != null) clicked += clickEvent; }
        public event Action clicked;
        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public class Image : VisualElement
    {
        public Image() { AddToClassList("unity-image"); }
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType value_;
        protected BaseField(string label) { this.label = label; }
        public string label { get; set; }
        public virtual TValueType value
        {
            get => value_;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(value_, value)) return;
                var previous = value_;
                SetValueWithoutNotify(value);
                if (panel != null) SendEvent(new ChangeEvent<TValueType> { previousValue = previous, newValue = value_ });
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) => value_ = newValue;
    }

    public class Slider : BaseField<float>
    {
        /// <summary>
        /// The direction and pageSize arguments are ignored here, while Unity's Slider uses them
        /// for orientation and paging.
        /// </summary>
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(label)
        {
            lowValue = start; highValue = end;
            AddToClassList("unity-slider");
        }
        public float lowValue { get; set; }
        public float highValue { get; set; }
        public override void SetValueWithoutNotify(float newValue)
            => base.SetValueWithoutNotify(Mathf.Clamp(newValue, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue)));
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label) : base(label)
        {
            var input = new VisualElement { name = "unity-text-input" };
            input.AddToClassList("unity-text-field__input");
            Add(input);
        }
        public bool isReadOnly { get; set; }
        public bool multiline { get; set; }
        public int selectionLength { get; private set; }
        /// <summary>
        /// Only the selection length is recorded; no text selection or cursor state exists here as
        /// in Unity's text field.
        /// </summary>
        public void SelectAll() => selectionLength = (value as string)?.Length ?? 0;
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : base(null) { AddToClassList("unity-text-field"); SetValueWithoutNotify(string.Empty); }
        public string text => value;
    }

    public abstract class AbstractProgressBar : VisualElement
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public string title { get; set; }
        public virtual float value { get; set; }
    }
    public class ProgressBar : AbstractProgressBar { public ProgressBar() { AddToClassList("unity-progress-bar"); } }

    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new VisualElement { name = "unity-content-container" };
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        /// <summary>
        /// The scrollViewMode argument and both scroller visibility settings have no effect here.
        /// Unity uses them to build and show the scrollers.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            Insert(0, content);
            contentAttached = true;
        }
        bool contentAttached;
        public override VisualElement contentContainer => contentAttached ? content : this;
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    // ---- Queries ----
    public sealed class UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> matches;
        internal UQueryBuilder(List<T> matches) { this.matches = matches; }
        public void ForEach(Action<T> funcCall) { foreach (var e in matches) funcCall(e); }
        public List<T> ToList() => matches.ToList();
    }

    public static class UQueryExtensions
    {
        static bool Matches(VisualElement e, string name, string[] classes)
        {
            if (name != null && e.name != name) return false;
            foreach (var c in classes) if (c != null && !e.ClassListContains(c)) return false;
            return true;
        }
        static void Collect<T>(VisualElement e, string name, string[] classes, List<T> found, bool first) where T : VisualElement
        {
            if (e is T t && Matches(e, name, classes)) { found.Add(t); if (first) return; }
            foreach (var child in e.HierarchyChildren)
            {
                Collect(child, name, classes, found, first);
                if (first && found.Count > 0) return;
            }
        }
        static List<T> Find<T>(VisualElement e, string name, string[] classes, bool first = false) where T : VisualElement
        {
            var found = new List<T>();
            if (e != null) Collect(e, name, classes ?? Array.Empty<string>(), found, first);
            return found;
        }
        static T First<T>(VisualElement e, string name, params string[] classes) where T : VisualElement => Find<T>(e, name, classes, true).FirstOrDefault();
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => First<VisualElement>(e, name, classes);
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => First<VisualElement>(e, name, className);
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => First<T>(e, name, className);
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => new UQueryBuilder<VisualElement>(Find<VisualElement>(e, name, new[] { className }));
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(Find<T>(e, name, new[] { className }));
    }

    // ---- Panels and documents ----
    public interface IPanel
    {
        VisualElement focusedElement { get; }
        VisualElement Pick(Vector2 point);
        void SetFocus(VisualElement element);
    }

    sealed class Panel : IPanel
    {
        public Panel(UIDocument document) { this.document = document; visualTree = new VisualElement { name = "panel-root" }; visualTree.panel_ = this; }
        public readonly UIDocument document;
        public VisualElement visualTree { get; }
        public VisualElement focusedElement { get; private set; }
        public void SetFocus(VisualElement element)
        {
            if (focusedElement == element) return;
            var previous = focusedElement;
            focusedElement = element;
            previous?.SendEvent(new FocusOutEvent());
            element?.SendEvent(new FocusInEvent());
        }
        /// <summary>The topmost pickable element under the point. Layout is not rebuilt, so no element has an area to hit.</summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);
        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = e.HierarchyChildren.Count - 1; i >= 0; i--)
                if (Pick(e.HierarchyChildren[i], point) is VisualElement hit) return hit;
            return e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible && e.worldBound.Contains(point) ? e : null;
        }
        public float Scale
        {
            get
            {
                var settings = document.panelSettings;
                // ConstantPhysicalSize gives 1 here, with no screen DPI involved as in Unity.
                // screenMatchMode is never read, so Shrink and Expand also use the width/height
                // blend below. In Unity those modes take the smaller or larger of the two ratios
                // instead.
                if (settings == null || settings.scaleMode != PanelScaleMode.ScaleWithScreenSize || settings.referenceResolution.x <= 0 || settings.referenceResolution.y <= 0) return 1f;
                float logW = (float)Math.Log2((float)Screen.width / settings.referenceResolution.x);
                float logH = (float)Math.Log2((float)Screen.height / settings.referenceResolution.y);
                return Mathf.Pow(2f, Mathf.Lerp(logW, logH, settings.match));
            }
        }
    }

    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
            => panel is Panel p ? screenPosition / p.Scale : screenPosition;
    }

    public sealed class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
    }

    /// <summary>A UXML document: the stand-in reads the file and builds the tree it describes.</summary>
    public sealed class VisualTreeAsset : ScriptableObject
    {
        public string path { get; private set; }
        public static VisualTreeAsset FromFile(string path) => new VisualTreeAsset { path = path, name = Path.GetFileNameWithoutExtension(path) };

        public void CloneTree(VisualElement target)
        {
            var document = XDocument.Load(path);
            foreach (var node in document.Root.Elements()) Build(node, target);
        }

        void Build(XElement node, VisualElement parent)
        {
            string kind = node.Name.LocalName;
            if (kind == "Style")
            {
                string src = (string)node.Attribute("src");
                if (src != null) parent.styleSheets.Add(StyleSheet.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), src.Split('?')[0]))));
                return;
            }
            // Tags not listed here, such as Toggle or Foldout, become a plain VisualElement. Unity
            // creates the matching control type for any registered UXML tag.
            VisualElement element = kind switch
            {
                "Label" => new Label(),
                "Button" => new Button(),
                "Image" => new Image(),
                "ProgressBar" => new ProgressBar(),
                "ScrollView" => new ScrollView(),
                "TextField" => new TextField(),
                "Slider" => new Slider((string)node.Attribute("label")),
                _ => new VisualElement(),
            };
            // Only the attributes named below are applied; any other attribute is ignored. Unity
            // maps every attribute a control's UXML traits define.
            foreach (var attribute in node.Attributes())
            {
                string value = attribute.Value;
                switch (attribute.Name.LocalName)
                {
                    case "name": element.name = value; break;
                    case "class": foreach (var c in value.Split(' ', StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(c); break;
                    case "text": if (element is TextElement t) t.text = value; break;
                    case "tooltip": element.tooltip = value; break;
                    case "picking-mode": element.pickingMode = value == "Ignore" ? PickingMode.Ignore : PickingMode.Position; break;
                    case "focusable": element.focusable = value == "true"; break;
                    case "high-value": if (element is AbstractProgressBar bar) bar.highValue = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "value": if (element is AbstractProgressBar bar2) bar2.value = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "style": ApplyInline(element, value); break;
                }
            }
            parent.Add(element);
            foreach (var child in node.Elements()) Build(child, element);
        }

        static void ApplyInline(VisualElement element, string style)
        {
            // Only display and visibility are taken from an inline style attribute; all other
            // declarations are dropped, while Unity applies every supported USS property.
            foreach (var declaration in style.Split(';').Select(d => d.Split(':', 2)).Where(d => d.Length == 2))
            {
                string property = declaration[0].Trim(), value = declaration[1].Trim();
                if (property == "display") element.style.display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                else if (property == "visibility") element.style.visibility = value == "hidden" ? Visibility.Hidden : Visibility.Visible;
            }
        }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        Panel panel;
        public PanelSettings panelSettings { get; set; }
        public VisualTreeAsset visualTreeAsset { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (panel == null && visualTreeAsset != null && isActiveAndEnabled)
                {
                    panel = new Panel(this);
                    var root = new VisualElement { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
                    visualTreeAsset.CloneTree(root);
                    panel.visualTree.Add(root);
                }
                return panel?.visualTree[0];
            }
        }

        void OnEnable() { _ = rootVisualElement; }
        void OnDisable() { panel?.visualTree.Clear(); panel = null; }
    }
}
