// Stand-in for UnityEngine's GameObject/Component/Behaviour/MonoBehaviour and coroutines (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        [ThreadStatic] internal static GameObject s_constructing;

        internal GameObject(bool bare) { }
        public GameObject(string name) { this.name = name; AddComponent(typeof(Transform)); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform => (Transform)m_components[0];
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and compared plainly here, while Unity throws when a tag that is
        /// not defined in the project is assigned, and CompareTag logs an error for such a tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy { get { if (m_destroyed || !m_activeSelf) return false; var p = m_components.Count > 0 ? transform.m_parent : null; return p == null || p.gameObject.activeInHierarchy; } }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            var before = Snapshot(transform, false);
            m_activeSelf = value;
            ApplyActivation(before);
        }

        internal static List<(GameObject go, bool was)> Snapshot(Transform root, bool forceInactive)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(Transform t) { list.Add((t.gameObject, !forceInactive && t.gameObject.activeInHierarchy)); foreach (var c in t.m_children.ToArray()) Walk(c); }
            Walk(root);
            return list;
        }

        internal static void ApplyActivation(List<(GameObject go, bool was)> before)
        {
            foreach (var (go, was) in before)
            {
                if (go.m_destroyed) continue;
                var now = go.activeInHierarchy;
                if (now == was) continue;
                foreach (var c in go.m_components.ToArray())
                {
                    if (c.m_destroyed || c.gameObject != go) continue;
                    if (now) c.EnsureAwake();
                    if (c is Behaviour b) b.Refresh();
                    if (!now && c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (m_components.Count == 0) return Attach(componentType);
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) return ReplaceTransform();
                return transform;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = Attach(componentType);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            c.EnsureAwake();
            if (c is Behaviour b && !c.m_destroyed) b.Refresh();
            return c;
        }

        Component Attach(Type type)
        {
            var prev = s_constructing; s_constructing = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { s_constructing = prev; }
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnEngineAttach();
            return c;
        }

        RectTransform ReplaceTransform()
        {
            var old = transform;
            var prev = s_constructing; s_constructing = this;
            RectTransform rt;
            try { rt = new RectTransform(); } finally { s_constructing = prev; }
            rt.m_gameObject = this;
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var ch in old.m_children) { ch.m_parent = rt; rt.m_children.Add(ch); }
            old.m_children.Clear();
            rt.m_localRotation = old.m_localRotation;
            m_components[0] = rt;
            rt.localPosition = old.m_localPosition;
            old.MarkDestroyed();
            return rt;
        }

        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c; return null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var ch in transform.m_children.ToArray())
                foreach (var g in ch.gameObject.Descendants(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> Ancestors()
        {
            for (var t = transform; t != null; t = t.m_parent)
                if (t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in Descendants(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() { foreach (var g in Ancestors()) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            var t = transform;
            foreach (var ch in t.m_children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in m_components.ToArray()) if (!c.m_destroyed) c.Teardown();
            if (t.m_parent != null) { t.m_parent.m_children.Remove(t); t.m_parent = null; }
            foreach (var c in m_components) c.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public Component() { m_gameObject = GameObject.s_constructing; }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }

        internal virtual void OnEngineAttach() { }
        internal virtual void ResetEngineState(GameObject go) { m_gameObject = go; m_awoken = false; }
        internal void EnsureAwake()
        {
            if (m_awoken || m_destroyed || !m_gameObject.activeInHierarchy) return;
            m_awoken = true;
            if (this is MonoBehaviour) Messages.Send(this, "Awake");
        }
        internal void Teardown()
        {
            if (this is Behaviour b) b.Refresh(forceOff: true);
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (m_awoken && this is MonoBehaviour) Messages.Send(this, "OnDestroy");
        }
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            Teardown();
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_live; // OnEnable sent, OnDisable not yet

        public bool enabled { get => m_enabled; set { if (m_enabled == value) return; m_enabled = value; Refresh(); } }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal void Refresh(bool forceOff = false)
        {
            bool should = !forceOff && isActiveAndEnabled && m_awoken;
            if (should == m_live) return;
            m_live = should;
            if (this is MonoBehaviour) Messages.Send(this, should ? "OnEnable" : "OnDisable");
        }
        internal override void ResetEngineState(GameObject go) { base.ResetEngineState(go); m_live = false; }
    }

    /// <summary>
    /// Messages sent here are only Awake, OnEnable, OnDisable and OnDestroy, plus Update and
    /// LateUpdate from EngineLoop; Unity also calls Start once before a behaviour's first Update,
    /// and sends FixedUpdate and OnGUI, which this stub never does.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        internal override void ResetEngineState(GameObject go)
        {
            base.ResetEngineState(go);
            m_coroutines = new List<Coroutine>();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            EngineLoop.s_coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) routine.Finish(); }
        /// <summary>
        /// This is internal here, while Unity's MonoBehaviour exposes StopAllCoroutines as a public
        /// method.
        /// </summary>
        internal void StopAllCoroutines() { foreach (var c in m_coroutines.ToArray()) c.Finish(); }
    }

    // A running coroutine, stepped once per frame by EngineLoop; whatever it yields means "next frame".
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        readonly IEnumerator m_routine;
        internal bool m_done;
        internal int m_lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }

        internal void Finish() { if (m_done) return; m_done = true; m_owner.m_coroutines.Remove(this); }

        internal void Step()
        {
            if (m_done) return;
            m_lastFrame = Time.frameCount;
            bool more;
            try { more = m_routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Finish(); return; }
            if (!more) Finish();
        }
    }

    // Finds Unity messages by name (any visibility, most-derived declaration first, no parameters).
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsAbstract && !x.ContainsGenericParameters);
            return s_cache[(type, name)] = m;
        }
        internal static void Send(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
