// Stand-in for Unity's player loop: object registry, component lifecycle (Awake, OnEnable, Start, Update, LateUpdate,
// OnDisable, OnDestroy), coroutines, Destroy at the end of the frame, Instantiate with serialized-field cloning,
// RuntimeInitializeOnLoadMethod phases and scene (re)loading. Time moves by a fixed step so runs repeat exactly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInRuntime
    {
        public const float FrameStep = 1f / 60f;
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(Object target, float time)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string, int), MethodInfo> messageCache = new Dictionary<(Type, string, int), MethodInfo>();
        static Action sceneBuilder;
        static Assembly[] scriptAssemblies = Array.Empty<Assembly>();
        static int suspended;
        static bool pendingSceneLoad;

        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        /// <summary>Starts the game: the RuntimeInitializeOnLoadMethod phases around the first scene load.</summary>
        public static void Boot(Action buildScene, params Assembly[] assemblies)
        {
            Reset();
            sceneBuilder = buildScene;
            scriptAssemblies = assemblies;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadSceneNow();
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Clears everything the engine holds, so that a test can boot again in the same process.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToList()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            pendingDestroys.Clear();
            pendingSceneLoad = false;
            suspended = 0;
            QuitRequested = false;
            ExitCode = 0;
            Time.ResetClock();
            SceneManager.ClearHandlers();
            InputSystem.StandInInput.Reset();
            UIElements.ScheduledItem.Clear();
            Random.InitState(Environment.TickCount);
            PlayerPrefs.Reload();
            AudioSource.Played.Clear();
        }

        static void RunInitializers(RuntimeInitializeLoadType phase)
        {
            var methods = scriptAssemblies.SelectMany(SafeTypes)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == phase)
                .OrderBy(m => m.DeclaringType.FullName, StringComparer.Ordinal).ThenBy(m => m.Name, StringComparer.Ordinal);
            foreach (var method in methods)
            {
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
        static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static void LoadSceneNow()
        {
            foreach (var go in objects.ToList()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            pendingDestroys.Clear();
            Time.OnLevelLoaded();
            suspended++;
            try { sceneBuilder?.Invoke(); }
            finally { suspended--; }
            foreach (var go in objects.ToList()) if (!go.destroyed && go.transform.parent == null) RefreshTree(go);
            SceneManager.RaiseLoaded();
        }
        internal static void RequestSceneLoad() => pendingSceneLoad = true;

        /// <summary>Runs one frame. Returns false once the game has asked to quit.</summary>
        public static bool Step()
        {
            if (QuitRequested) return false;
            Time.Advance();
            InputSystem.StandInInput.BeginFrame();
            var live = Behaviours();
            foreach (var b in live)
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                if (Message(b, "Start") is IEnumerator routine) StartCoroutine(b, routine);
            }
            foreach (var b in live) if (b.started && b.isActiveAndEnabled) Message(b, "Update");
            foreach (var b in live) if (b.coroutines.Count > 0) ResumeCoroutines(b);
            UIElements.ScheduledItem.RunDue();
            foreach (var b in live) if (b.started && b.isActiveAndEnabled) Message(b, "LateUpdate");
            FlushDestroys();
            if (pendingSceneLoad) { pendingSceneLoad = false; LoadSceneNow(); }
            return !QuitRequested;
        }

        /// <summary>Runs frames for the given unscaled seconds, or until the game quits.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.RoundToInt(seconds / FrameStep);
            for (int i = 0; i < frames && Step(); i++) { }
        }

        /// <summary>Sends an application message (OnApplicationFocus, OnApplicationPause) to every live behaviour.</summary>
        public static void Broadcast(string message, params object[] args)
        {
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled) Message(b, message, args);
        }

        internal static void Quit(int exitCode)
        {
            if (QuitRequested) return;
            Broadcast("OnApplicationQuit");
            PlayerPrefs.Save();
            ExitCode = exitCode;
            QuitRequested = true;
        }

        static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();
        static int OrderOf(MonoBehaviour b)
        {
            Type type = b.GetType();
            if (!executionOrder.TryGetValue(type, out int order))
                executionOrder[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        /// <summary>The behaviours of active objects, in execution order, then in order of creation.</summary>
        static List<MonoBehaviour> Behaviours()
        {
            var live = new List<MonoBehaviour>();
            for (int i = 0; i < objects.Count; i++)
            {
                var go = objects[i];
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components) if (c is MonoBehaviour b) live.Add(b);
            }
            return live.OrderBy(OrderOf).ToList();
        }

        // ---- Objects and components ----
        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Attach(GameObject go, Component component)
        {
            component.owner = go;
            go.components.Add(component);
        }

        /// <summary>Makes a new GameObject a prefab: an inactive template outside the scene that Instantiate copies.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name);
            go.template = true;
            return go;
        }

        internal static Component AddComponent(GameObject go, Type type, bool lifecycle)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                if (require.m_Type0 != null && go.GetComponent(require.m_Type0) == null) AddComponent(go, require.m_Type0, lifecycle);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(go, component);
            if (lifecycle && component is MonoBehaviour b) RefreshBehaviour(b);
            return component;
        }

        internal static void RefreshTree(GameObject go)
        {
            if (suspended > 0 || go.destroyed) return;
            foreach (var component in go.components.ToList())
                if (component is MonoBehaviour b) RefreshBehaviour(b);
            foreach (Transform child in go.transform) RefreshTree(child.gameObject);
        }

        internal static void RefreshBehaviour(Behaviour behaviour)
        {
            if (suspended > 0 || !(behaviour is MonoBehaviour b) || b.destroyed || b.owner == null) return;
            bool active = b.owner.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Message(b, "Awake");
                if (b.destroyed) return;
            }
            bool live = b.isActiveAndEnabled;
            if (live == b.enabledNotified) return;
            b.enabledNotified = live;
            Message(b, live ? "OnEnable" : "OnDisable");
            if (!b.owner.activeInHierarchy) b.coroutines.Clear();
        }

        internal static IEnumerable<T> FindObjects<T>(bool includeInactive)
        {
            for (int i = 0; i < objects.Count; i++)
            {
                var go = objects[i];
                if (go.destroyed || go.IsTemplate || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self) { yield return self; continue; }
                for (int j = 0; j < go.components.Count; j++) if (go.components[j] is T t) yield return t;
            }
        }

        // ---- Messages ----
        public static object Message(Object target, string name, params object[] args)
        {
            var key = (target.GetType(), name, args.Length);
            if (!messageCache.TryGetValue(key, out var method))
            {
                for (Type t = target.GetType(); t != null && method == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                messageCache[key] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // ---- Coroutines ----
        /// <summary>A running coroutine: the stack of nested routines and when it may go on.</summary>
        sealed class Routine : IEnumerator
        {
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public float resumeAt;
            public object Current => null;
            public bool MoveNext() => false;
            public void Reset() { }
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine();
            routine.stack.Push(body);
            owner.coroutines.Add(routine);
            Advance(owner, routine);
        }

        static void ResumeCoroutines(MonoBehaviour owner)
        {
            foreach (var routine in owner.coroutines.ToList().OfType<Routine>())
                if (owner.coroutines.Contains(routine) && Time.realtimeSinceStartup >= routine.resumeAt) Advance(owner, routine);
        }

        static void Advance(MonoBehaviour owner, Routine routine)
        {
            var stack = routine.stack;
            while (stack.Count > 0)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e)
                {
                    // An exception ends the whole coroutine, the routines it waits on included.
                    Debug.LogException(e);
                    owner.coroutines.Remove(routine);
                    return;
                }
                if (!more) { stack.Pop(); continue; }
                object current = stack.Peek().Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                // Only WaitForSecondsRealtime delays here. Any other yielded value, such as null,
                // resumes on the next frame's coroutine pass after Update. Unity gives its other
                // yield instructions, such as WaitForEndOfFrame or WaitForFixedUpdate, their own
                // timing.
                routine.resumeAt = current is WaitForSecondsRealtime wait ? Time.realtimeSinceStartup + wait.seconds : 0f;
                return;
            }
            owner.coroutines.Remove(routine);
        }

        // ---- Destroy ----
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            float at = delay > 0f ? Time.time + delay : float.NegativeInfinity;
            pendingDestroys.Add((obj, at));
        }

        static void FlushDestroys()
        {
            var due = pendingDestroys.Where(p => p.time <= Time.time).ToList();
            pendingDestroys.RemoveAll(p => p.time <= Time.time);
            foreach (var (target, _) in due) if (target) DestroyNow(target);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                    foreach (var c in go.components.ToList()) DestroyComponent(c);
                    go.destroyed = true;
                    go.transform.parent?.children.Remove(go.transform);
                    objects.Remove(go);
                    break;
                // Destroying a Transform here destroys its whole GameObject. Unity does not permit
                // destroying a Transform and leaves the object in place.
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.owner?.components.Remove(c);
                    break;
                // Other objects, such as ScriptableObjects, are only flagged as destroyed and get
                // no OnDisable or OnDestroy message. Unity sends both messages to a destroyed
                // ScriptableObject.
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.enabledNotified) { b.enabledNotified = false; Message(b, "OnDisable"); }
                if (b.awoken) Message(b, "OnDestroy");
                b.coroutines.Clear();
            }
            c.destroyed = true;
        }

        // ---- Instantiate ----
        internal static T Instantiate<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopySerialized(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return (T)(Object)copy;
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject clone;
            suspended++;
            try
            {
                clone = CloneTree(source, map);
                clone.name = source.name + "(Clone)";
                // A clone of a prefab root always comes out active here, even if the prefab root
                // was set inactive. Unity keeps the prefab root's active state on the instance.
                if (source.IsTemplate) clone.activeSelf_ = true;
                foreach (var pair in map.ToList())
                    if (pair.Key is Component from && !(from is Transform)) CopySerialized(from, pair.Value, map);
                if (position.HasValue)
                {
                    clone.transform.SetParent(parent, true);
                    clone.transform.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
                }
                else clone.transform.SetParent(parent, false);
            }
            finally { suspended--; }
            RefreshTree(clone);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.activeSelf_ = source.activeSelf_;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(go, copy);
                if (c is Behaviour from) ((Behaviour)copy).enabled_ = from.enabled_;
                map[c] = copy;
            }
            foreach (Transform child in source.transform)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>True for the fields that Unity serializes: public or [SerializeField], not static, readonly or [NonSerialized].</summary>
        public static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                        yield return f;
        }

        static readonly object Skip = new object();

        static void CopySerialized(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var field in SerializedFields(from.GetType()))
            {
                object value = CloneValue(field.GetValue(from), field.FieldType, map);
                if (value != Skip) field.SetValue(to, value);
            }
        }

        static object CloneValue(object value, Type type, Dictionary<Object, Object> map)
        {
            // A null field of a [Serializable] class type stays null in the copy. Unity's
            // serializer does not keep nulls for such types and fills the field with a new
            // instance.
            if (value == null) return type.IsValueType ? Skip : null;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            Type actual = value.GetType();
            if (actual.IsPrimitive || actual.IsEnum || value is string || value is decimal) return value;
            if (value is Array array)
            {
                Type element = actual.GetElementType();
                var copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object item = CloneValue(array.GetValue(i), element, map);
                    if (item != Skip) copy.SetValue(item, i);
                }
                return copy;
            }
            if (actual.IsGenericType && actual.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = actual.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(actual);
                foreach (object item in (IList)value)
                {
                    object cloned = CloneValue(item, element, map);
                    copy.Add(cloned == Skip ? null : cloned);
                }
                return copy;
            }
            if (actual.IsValueType && actual.Namespace == "UnityEngine") return value;
            if (actual.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(actual))
            {
                object copy = actual.IsValueType ? value : Activator.CreateInstance(actual, true);
                CopySerialized(value, copy, map);
                return copy;
            }
            return Skip;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { seconds = time; }
        public float seconds { get; }
    }

    public static class Time
    {
        static float timeScale_ = 1f;
        static float levelLoadTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Here this is the sum of fixed frame steps, so it only moves when Step runs. In Unity it
        /// follows wall-clock time, whether or not frames run.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time - levelLoadTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get => timeScale_; set => timeScale_ = Mathf.Max(0f, value); }

        internal static void ResetClock()
        {
            timeScale_ = 1f; deltaTime = unscaledDeltaTime = time = unscaledTime = levelLoadTime = 0f; frameCount = 0;
        }
        internal static void OnLevelLoaded() => levelLoadTime = time;
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = StandInRuntime.FrameStep;
            deltaTime = unscaledDeltaTime * timeScale_;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>
    /// Every Scene reports the same fixed build index, name and path, and always counts as loaded.
    /// Unity's Scene reports the scene it refers to.
    /// </summary>
    public struct Scene
    {
        public int buildIndex => 0;
        public string name => "Fortress";
        public string path => "Assets/Scenes/Fortress.unity";
        public bool isLoaded => true;
    }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene();
        /// <summary>
        /// The build index is ignored. The next Step's end rebuilds the one scene passed to Boot
        /// and raises sceneLoaded with LoadSceneMode.Single. Unity loads the scene with that index.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => StandInRuntime.RequestSceneLoad();
        internal static void RaiseLoaded() => sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        internal static void ClearHandlers() => sceneLoaded = null;
    }
}
