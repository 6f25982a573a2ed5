// Stand-in for the Unity engine (UnityEngine.dll): objects, game objects, components, behaviours, lifecycle. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        static int nextId;
        int id;
        internal bool destroyed;
        string objName = "";
        public HideFlags hideFlags { get; set; }

        public Object() { id = ++nextId; live.Add(this); }

        public string name { get => this is Component c && c.go != null ? c.go.objName : objName; set { if (this is Component c && c.go != null) c.go.objName = value; else objName = value; } }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// Unity's Destroy with no delay takes effect after the current frame's updates, but this
        /// stub destroys the object at once. With a delay, the destruction runs from a timer in
        /// PlayerLoopStandIn.Step.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t > 0f) PlayerLoopStandIn.Schedule(Time.time + t, () => Destroy(obj));
            else obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        internal static readonly HashSet<GameObject> kept = new HashSet<GameObject>();
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            // Unity keeps only root objects, or components on root objects, and warns for any
            // other. This stub instead keeps the root of whatever hierarchy the target is in.
            if (go != null) kept.Add(go.transform.root.gameObject);
        }

        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => !o.destroyed && (o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c.go.activeInHierarchy)).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)Clone(original, parent, true);
            var tr = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            tr.position = position; tr.rotation = rotation;
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        static Object Clone(Object original, Transform parent, bool worldPositionStays = false)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original is GameObject og ? og : (original as Component)?.go;
            if (srcRoot == null)
            {
                var shallow = (Object)original.MemberwiseClone();
                shallow.id = ++nextId; live.Add(shallow); shallow.objName = original.objName + "(Clone)";
                return shallow;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcRoot, map);
            root.objName = srcRoot.objName + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);
            Vector3 p = srcRoot.transform.position; Quaternion r = srcRoot.transform.rotation;
            root.transform.SetParent(parent, false);
            if (worldPositionStays || parent == null) { root.transform.position = p; root.transform.rotation = r; }
            root.Awaken();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.objName, src.transform.GetType()) { activeSelf0 = src.activeSelf0, layer = src.layer, tag = src.tag };
            go.sleeping = true;
            map[src] = go; map[src.transform] = go.transform;
            go.transform.CopyLocal(src.transform);
            foreach (var c in src.comps)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.go = go; go.comps.Add(nc); map[c] = nc;
                if (c is Behaviour b) ((Behaviour)nc).enabled0 = b.enabled0;
            }
            foreach (var child in src.transform.children.ToArray())
                CloneTree(child.go, map).transform.SetParent(go.transform, false);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// When instantiating, Unity copies only serialized fields. This stub copies every instance
        /// field, public or private, serialized or not, and remaps references into the cloned
        /// hierarchy.
        /// </summary>
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            var t = src.GetType();
            if (!fieldCache.TryGetValue(t, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var k = t; k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component); k = k.BaseType)
                    list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[t] = fields = list.ToArray();
            }
            foreach (var f in fields) f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e) na.SetValue(Remap(e, map), i);
                return na;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) nl.Add(Remap(e, map));
                return nl;
            }
            return v;
        }
    }

    public sealed partial class GameObject
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool activeSelf0 = true, sleeping;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tt = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            var tr = (Transform)Activator.CreateInstance(tt, true);
            tr.go = this; comps.Add(tr);
            foreach (var c in components) if (c != tt && c != typeof(Transform)) AddComponent(c);
        }

        public bool activeSelf => activeSelf0;
        public bool activeInHierarchy => !destroyed && !sleeping && activeSelf0 && (transform.parent0 == null || transform.parent0.go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == activeSelf0) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            activeSelf0 = value;
            if (value) Awaken();
            else foreach (var b in before) b.Call("OnDisable");
        }
        public bool CompareTag(string tag) => this.tag == tag;

        // Awakes (once) and enables the behaviours of this hierarchy that just became active.
        internal void Awaken()
        {
            foreach (var t in transform.Walk()) t.go.sleeping = false;
            if (!activeInHierarchy) return;
            foreach (var b in Behaviours(true)) if (b.go.activeInHierarchy) b.Activate();
        }

        internal IEnumerable<Behaviour> Behaviours(bool deep) =>
            (deep ? transform.Walk() : new[] { transform }).SelectMany(t => t.go.comps.OfType<Behaviour>()).ToList();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this; comps.Add(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer)); // as Unity requires
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Walk().Where(t => includeInactive || t.go.activeInHierarchy).SelectMany(t => t.go.comps.OfType<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent0)
                if (includeInactive || t.go.activeInHierarchy) foreach (var c in t.go.comps) if (c is T r) return r;
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var b in Behaviours(false)) if (b.isActiveAndEnabled) b.Call("OnDisable");
            foreach (var ch in transform.children.ToArray()) ch.go.DestroyNow();
            foreach (var b in Behaviours(false)) if (b.awoken) b.Call("OnDestroy");
            foreach (var c in comps) if (!c.destroyed) c.MarkDestroyed();
            transform.parent0?.children.Remove(transform);
            base.DestroyNow();
        }
    }

    public partial class Component
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.tag == tag;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

        internal void MarkDestroyed() { destroyed = true; live.Remove(this); }
        internal override void DestroyNow()
        {
            if (this is Transform) { go.DestroyNow(); return; }
            if (this is Behaviour b) { if (b.isActiveAndEnabled) b.Call("OnDisable"); if (b.awoken) b.Call("OnDestroy"); }
            go.comps.Remove(this);
            MarkDestroyed();
        }
    }

    public partial class Behaviour
    {
        internal bool enabled0 = true, awoken, started;
        public bool enabled
        {
            get => enabled0;
            set
            {
                if (value == enabled0) return;
                bool was = isActiveAndEnabled;
                enabled0 = value;
                if (!awoken) return;
                if (!was && isActiveAndEnabled) Call("OnEnable");
                else if (was && !isActiveAndEnabled) Call("OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled0 && !destroyed && go != null && go.activeInHierarchy;

        internal void Activate()
        {
            if (destroyed) return;
            if (!awoken) { awoken = true; Call("Awake"); }
            if (isActiveAndEnabled) Call("OnEnable");
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal void Call(string message)
        {
            if (destroyed && message != "OnDestroy" && message != "OnDisable") return;
            var key = (GetType(), message);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            // A Start written as an IEnumerator is only invoked here and its enumerator is
            // dropped, while Unity runs it as a coroutine.
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { PlayerLoopStandIn.Report(e.InnerException ?? e); }
        }
    }

    public partial class MonoBehaviour
    {
        public void Invoke(string methodName, float time) => PlayerLoopStandIn.Schedule(Time.time + time, () => { if (this) Call(methodName); }, this);
    }

    public partial class ScriptableObject
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity calls Awake and OnEnable on a new ScriptableObject, but this stub only constructs
        /// it.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public static partial class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity exception] " + exception);
    }

    public static partial class Random
    {
        /// <summary>
        /// The fixed seed makes every run draw the same sequence, unlike Unity, whose generator is
        /// seeded differently on each run.
        /// </summary>
        static readonly System.Random rng = new System.Random(1);
        public static float value => (float)rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public partial struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // Layer names are fixed here rather than read from project settings. For unnamed
            // slots, NameToLayer gives -1 and LayerToName gives an empty string, as Unity does for
            // unnamed layers.
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Player", "wall", "Projectile", "Explosion", "LethalTerrain", "NonLethalTerrain", "orb", "RigidBodyAffector" };
            n.CopyTo(names, 0);
        }
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    /// <summary>Stand-in only: the frame step of a start or test (no Unity counterpart).</summary>
    public static class PlayerLoopStandIn
    {
        /// <summary>Exceptions thrown by lifecycle messages (Awake, Update...), logged as Unity would.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();
        static readonly List<(float due, Action act, object owner)> timers = new List<(float, Action, object)>();

        internal static void Report(Exception e) { Exceptions.Add(e); Debug.LogException(e); }
        internal static void Schedule(float due, Action act, object owner = null) => timers.Add((due, act, owner));

        /// <summary>Advances Time by dt, runs due Invoke/Destroy timers, Start (once), Update, LateUpdate of live active enabled behaviours.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt;
            foreach (var t in timers.Where(t => t.due <= Time.time).ToList()) { timers.Remove(t); try { t.act(); } catch (Exception e) { Report(e); } }
            var all = Object.live.OfType<MonoBehaviour>().ToList();
            foreach (var b in all) if (b.isActiveAndEnabled && b.awoken && !b.started) { b.started = true; b.Call("Start"); }
            foreach (var b in all) if (b.started && b.isActiveAndEnabled) b.Call("Update");
            foreach (var b in all) if (b.started && b.isActiveAndEnabled) b.Call("LateUpdate");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static partial class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in only: loads a scene of that name (the old one's objects go) and raises sceneLoaded.</summary>
        public static Scene LoadSceneStandIn(string sceneName, int buildIndex = 0, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var s = new Scene { name = sceneName, buildIndex = buildIndex };
            if (mode == LoadSceneMode.Single)
            {
                // The old scene's objects go, but those kept by DontDestroyOnLoad.
                foreach (var go in Object.live.OfType<GameObject>().Where(g => g.transform.parent == null && !Object.kept.Contains(g)).ToList())
                    Object.DestroyImmediate(go);
            }
            sceneLoaded?.Invoke(s, mode);
            return s;
        }
    }
}
