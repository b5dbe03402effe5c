// Stand-in for the Unity player loop, for the host that plays the game's part (the example, tests).
// A frame is: Start for new behaviours, FixedUpdate steps, Update, coroutines, LateUpdate, the render
// callbacks for each enabled camera, end-of-frame coroutines, then deferred Destroy. Also Time,
// Application, Debug, coroutines and Instantiate's copying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<Object> live = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float fixedAccumulator;

        static Engine() { SceneManager.Reset(); }

        // Host side: destroys every object and scene and starts over at time zero.
        public static void Reset(string persistentDataPath)
        {
            foreach (GameObject go in Live<GameObject>().Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            foreach (Object o in live.ToList()) o.destroyed = true;
            live.Clear(); coroutines.Clear(); pendingDestroy.Clear();
            Time.Reset();
            fixedAccumulator = 0f;
            Application.persistentDataPathValue = persistentDataPath;
            Directory.CreateDirectory(persistentDataPath);
            SceneManager.Reset();
        }

        // Host side: runs frames of the given length in seconds.
        public static void Frames(int count, float deltaTime = 1f / 60f) { for (int i = 0; i < count; i++) Frame(deltaTime); }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            SceneManager.LoadRequested();
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled && b.awoken && !b.started) { b.started = true; Call(b, "Start"); }
            fixedAccumulator += deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled && b.started) Call(b, "FixedUpdate");
                Time.inFixedStep = false;
            }
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled && b.started) Call(b, "Update");
            RunCoroutines(false);
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled && b.started) Call(b, "LateUpdate");
            Camera.RenderFrame();
            RunCoroutines(true);
            foreach (KeyValuePair<Object, float> pending in pendingDestroy.ToList())
                if (pending.Value <= Time.time) { pendingDestroy.Remove(pending); DestroyNow(pending.Key); }
            live.RemoveAll(o => o.destroyed);
        }

        internal static void Register(Object o) => live.Add(o);
        internal static IEnumerable<T> Live<T>() => live.ToList().Where(o => !o.destroyed).OfType<T>();
        internal static bool InScene(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            return go != null && go.scene.IsValid() && (includeInactive || go.activeInHierarchy);
        }

        static IEnumerable<MonoBehaviour> Behaviours() =>
            Live<MonoBehaviour>().Where(b => b.gameObject.scene.IsValid()).OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ThenBy(b => b.id).ToList();

        // Calls a message such as Awake or Update if the type declares it; an exception is logged, as
        // Unity does, and does not stop the frame. A message that returns IEnumerator starts a coroutine.
        internal static void Call(Component target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null || target.destroyed) return;
            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour b) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Activate(Component c)
        {
            if (!c.awoken) { c.awoken = true; Call(c, "Awake"); }
            if (!c.destroyed && (!(c is Behaviour b) || b.enabled) && c.gameObject.activeInHierarchy) Call(c, "OnEnable");
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            foreach (Transform t in ActiveBranch(go.transform))
                foreach (Component c in t.gameObject.components.ToList())
                {
                    if (c is Transform || c.destroyed) continue;
                    if (active) Activate(c);
                    else
                    {
                        if (c.awoken && (!(c is Behaviour b) || b.enabled)) Call(c, "OnDisable");
                        if (c is MonoBehaviour m) StopCoroutines(m);
                    }
                }
        }
        static IEnumerable<Transform> ActiveBranch(Transform t)
        {
            yield return t;
            foreach (Transform c in t.children.ToList())
                if (c.gameObject.activeSelf) foreach (Transform d in ActiveBranch(c)) yield return d;
        }

        internal static void DestroyLater(Object target, float delay) => pendingDestroy.Add(new KeyValuePair<Object, float>(target, Time.time + delay));

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                bool active = go.activeInHierarchy;
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToList()) if (!(c is Transform)) DestroyComponent(c, active);
                if (go.transform.parentValue != null) go.transform.parentValue.children.Remove(go.transform);
                else SceneManager.RemoveRoot(go);
                go.transform.destroyed = true;
                go.destroyed = true;
            }
            else if (target is Component c) { if (!(c is Transform)) DestroyComponent(c, c.gameObject.activeInHierarchy); }
            else target.destroyed = true;
        }
        static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (active && c.awoken && (!(c is Behaviour b) || b.enabled)) Call(c, "OnDisable");
            if (c.awoken) Call(c, "OnDestroy");
            if (c is MonoBehaviour m) StopCoroutines(m);
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }

        // Coroutines run at once until their first yield, then after Update (or at the end of the
        // frame for WaitForEndOfFrame) whenever what they wait for is done.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) { if (co != null) { co.done = true; coroutines.Remove(co); } }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) { foreach (Coroutine co in coroutines.Where(c => c.owner == owner && c.root == routine).ToList()) StopCoroutine(co); }
        internal static void StopCoroutines(MonoBehaviour owner) { foreach (Coroutine co in coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToList()) StopCoroutine(co); }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { StopCoroutine(co); continue; }
                if ((co.wait is WaitForEndOfFrame) != endOfFrame || !Due(co.wait)) continue;
                Step(co);
            }
        }
        static bool Due(object wait)
        {
            switch (wait)
            {
                case WaitForSeconds w: return Time.time >= w.until;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine other: return other.done;
                default: return true;
            }
        }
        static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                bool more;
                try { more = co.stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(co); return; }
                if (!more) { co.stack.Pop(); continue; }
                object current = co.stack.Peek().Current;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (current is WaitForSeconds w) w.until = Time.time + w.seconds;
                co.wait = current;
                return;
            }
            co.done = true;
            coroutines.Remove(co);
        }

        // Instantiate: a GameObject is copied with its children and components, and references inside
        // the copy point at the copied objects; other objects are copied with their serialized state.
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position = null, Quaternion? rotation = null)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                Fresh(copy);
                copy.name = original.name + "(Clone)";
                CopyFields(original, copy, new Dictionary<Object, Object>(), true);
                copy.CopiedFrom(original);
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CopyHierarchy(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map) if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map, false);
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy) HierarchyActiveChanged(root, true);
            return original is Component ? map[original] : root;
        }
        static void Fresh(Object copy) { copy.destroyed = false; copy.id = Object.NextId(); Register(copy); }

        static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.activeSelfValue = source.activeSelfValue;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            map[source.transform] = go.transform;
            CopyFields(source.transform, go.transform, map, false);
            foreach (Component c in source.components)
            {
                if (c is Transform || !c) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                if (c is Behaviour b) ((Behaviour)copy).enabledValue = b.enabledValue;
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                SceneManager.RemoveRoot(childCopy);
                childCopy.transform.parentValue = go.transform;
                go.transform.children.Add(childCopy.transform);
            }
            return go;
        }

        // Engine types keep all their state; the game's and the plug-ins' types keep their serialized
        // fields (public or [SerializeField], not [NonSerialized], static or readonly), as Unity copies them.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool asset)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map, engine || asset));
                }
            }
            if (from is Transform a && to is Transform b) { b.localPosition = a.localPosition; b.localRotation = a.localRotation; b.localScale = a.localScale; }
            if (from is RectTransform ra && to is RectTransform rb) { rb.anchorMin = ra.anchorMin; rb.anchorMax = ra.anchorMax; rb.pivot = ra.pivot; rb.anchoredPosition = ra.anchoredPosition; rb.sizeDelta = ra.sizeDelta; }
        }
        static object Copy(object value, Dictionary<Object, Object> map, bool keepUnknown)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map, keepUnknown), i);
                    return copy;
            }
            Type type = value.GetType();
            if (type.IsValueType) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(Copy(item, map, keepUnknown));
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) || type.Assembly == typeof(Object).Assembly)
            {
                object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(copy, Copy(f.GetValue(value), map, keepUnknown));
                return copy;
            }
            return keepUnknown ? value : null;
        }

        // Host side: a collision of the object's body, sent to its enabled behaviours as OnCollisionEnter.
        public static void Collide(GameObject go, Collision collision)
        {
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList())
            {
                MethodInfo m = b.GetType().GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collision) }, null);
                try { m?.Invoke(b, new object[] { collision }); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal bool done;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public static class Time
    {
        static float timeValue, unscaledValue, deltaValue;
        internal static bool inFixedStep;
        public static float time => timeValue;
        public static float unscaledTime => unscaledValue;
        public static float realtimeSinceStartup => unscaledValue;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : deltaValue;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledValue += delta;
            deltaValue = delta * timeScale;
            timeValue += deltaValue;
        }
        internal static void Reset() { timeValue = unscaledValue = deltaValue = 0f; frameCount = 0; timeScale = 1f; fixedDeltaTime = 0.02f; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        internal static string persistentDataPathValue = Path.Combine(Path.GetTempPath(), "unity-standin");
        public static string persistentDataPath => persistentDataPathValue;
        public static bool isPlaying => true;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        // Raised for every Debug message; the BepInEx stand-in writes them to its log.
        public static event LogCallback logMessageReceived;
        internal static void Log(string text, string stackTrace, LogType type)
        {
            LogCallback callback = logMessageReceived;
            if (callback != null) callback(text, stackTrace, type);
            else Console.WriteLine(text);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }
}
