// Stand-in fuer die Unity-Engine (UnityEngine, UnityEngine.SceneManagement): Objekte mit Unitys
// "falschem null", Hierarchie und Transformationen, Komponenten, Szenen und die Bildschleife
// (EngineLoop, nur im Stand-in) mit Update und Coroutinen - nur was PEAK BLACKJACK aufruft.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Cube }

    public class Object
    {
        /// <summary>Alle lebenden Objekte in Erzeugungsreihenfolge.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>Sofort zerstoeren; danach gilt das Objekt als null.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, including OnDestroy and removal from every lookup.
            // Unity delays it until the end of the current frame.
            if (obj != null) obj.Kill();
        }

        internal virtual void Kill()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = original.Clone(null);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => original.Clone(parent);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.Root.scene0 = new Scene("DontDestroyOnLoad");
        }

        internal static bool InScene(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            return go != null && go.scene.name != null && go.activeInHierarchy;
        }

        /// <summary>
        /// The sort mode is ignored and results always come in creation order, whereas Unity sorts
        /// only when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(InScene).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => Live.OfType<T>().FirstOrDefault(InScene);
    }

    public static class Resources
    {
        /// <summary>Alle geladenen Objekte des Typs, auch Assets und inaktive.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene scene0;
        bool _active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            scene0 = SceneManager.GetActiveScene();
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        internal GameObject Root => transform.parent != null ? transform.parent.gameObject.Root : this;
        /// <summary>Szene der Wurzel; Prefabs aus dem Bundle haben keine (Name null).</summary>
        public Scene scene => Root.scene0;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, _active = _active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
                if (!(c is Transform)) copy.components.Add(c.CloneFor(copy));
            foreach (var child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal override void Kill()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (var c in components.ToArray()) c.Kill();
            transform.SetParent(null, false);
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.gameObject = owner;
            Live.Add(c);
            return c;
        }

        internal override void Kill()
        {
            (this as MonoBehaviour)?.Call("OnDestroy");
            gameObject.components.Remove(this);
            base.Kill();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? p : parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parent != null) point = parent.InverseTransformPoint(point);
            var p = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        /// <summary>Kind nach Pfad "a/b".</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class MonoBehaviour : Component
    {
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            if (!c.Step()) EngineLoop.Coroutines.Add(c);
            return c;
        }

        /// <summary>Ruft eine Unity-Nachricht (Awake, Update, OnDestroy) auf, wenn die Klasse sie hat.</summary>
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!Methods.TryGetValue(key, out var method))
                Methods[key] = method = GetType().GetMethod(message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Eine laufende Coroutine; verschachtelte IEnumerator laufen auf ihrem Stapel.</summary>
    public sealed class Coroutine
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        float _wakeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        /// <summary>Laeuft bis zum naechsten Warten; true, wenn sie fertig ist.</summary>
        internal bool Step()
        {
            while (_stack.Count > 0)
            {
                // A coroutine here stops only when its owner is destroyed. Unlike in Unity,
                // deactivating the owner's GameObject does not stop it.
                if (_owner == null) return true;
                if (Time.time < _wakeAt) return false;
                var top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case WaitForSeconds wait: _wakeAt = Time.time + wait.seconds; return false;
                    default: return false;
                }
            }
            return true;
        }
    }

    public static class Time
    {
        static double _time;
        public static float time => (float)_time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// unscaledTime and realtimeSinceStartup equal the simulated game time, which moves only
        /// when EngineLoop runs frames. In Unity, realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => time;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            _time += dt;
        }
    }

    /// <summary>Nur im Stand-in: die Bildschleife, die sonst die Engine faehrt.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>Laesst die Engine so viele Sekunden in Bildern zu <paramref name="step"/> Sekunden laufen.</summary>
        public static void Run(float seconds, float step = 1f / 30f)
        {
            int frames = (int)Math.Ceiling(seconds / step - 1e-3);
            for (int i = 0; i < frames; i++) Frame(step);
        }

        /// <summary>Ein Bild: Zeit, Netzwerk-Posteingang, Update, dann die Coroutinen.</summary>
        public static void Frame(float step)
        {
            Time.Advance(step);
            Photon.Pun.PhotonNetwork.DeliverInbox();
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (b != null && b.gameObject.activeInHierarchy) Guard(() => b.Call("Update"));
            foreach (var c in Coroutines.ToArray())
            {
                bool done = true;
                Guard(() => done = c.Step());
                if (done) Coroutines.Remove(c);
            }
        }

        /// <summary>Wie Unity: eine Ausnahme wird geloggt, die Schleife laeuft weiter.</summary>
        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine("[Exception] " + e); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; }
        internal Scene(string name) { this.name = name; }
    }

    public static class SceneManager
    {
        static Scene _active = new Scene("Title");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Zerstoert die Objekte der alten Szene (ausser DontDestroyOnLoad) und meldet die neue.</summary>
        public static void LoadScene(string sceneName)
        {
            // Loading is synchronous here: old root objects are destroyed and sceneLoaded fires
            // before LoadScene returns, whereas Unity completes a LoadScene call in the next
            // frame.
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.scene.name == _active.name).ToArray())
                Object.Destroy(go);
            _active = new Scene(sceneName);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
