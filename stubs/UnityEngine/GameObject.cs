// Stand-in for UnityEngine.GameObject: components, activation, tags, layers, Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new();
        internal bool m_DontDestroyOnLoad, m_Asset, m_Destroying;
        bool m_ActiveSelf = true;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = new Transform();
            Attach(m_Transform);
            foreach (var t in components) AddComponent(t);
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted, unlike Unity, which throws for a tag not defined in the tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any value is stored, unlike Unity, which logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Asset && !m_Destroying && (m_Transform.parent is null || m_Transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string tag) => this.tag == tag;

        internal void SetActiveRaw(bool value) => m_ActiveSelf = value;
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
        }

        // Components
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (m_Transform is RectTransform || componentType == typeof(Transform)) return m_Transform;
                var rt = new RectTransform();
                rt.m_GameObject = this;
                m_Transform.CopyTo(rt);
                m_Components[m_Components.IndexOf(m_Transform)] = rt;
                m_Transform.MarkDestroyed();
                m_Transform = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Engine.SerializedDefaults(c);
            Attach(c);
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public int componentCount => Live.Count();
        public Component GetComponentAtIndex(int index) => Live.ElementAt(index);
        public T GetComponentAtIndex<T>(int index) where T : Component => (T)GetComponentAtIndex(index);
        public int GetComponentIndex(Component component) => Live.ToList().IndexOf(component);
        internal IEnumerable<Component> Live => m_Components.Where(c => !c.m_Destroyed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public Component GetComponent(string type) => Live.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => Live.Where(type.IsInstanceOfType).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Live.OfType<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Engine.InChildren(this, type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Engine.InChildren(this, typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Engine.InChildren(this, typeof(T), includeInactive).Cast<T>()); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Engine.InChildren(this, type, includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)Engine.InParents(this, typeof(T), includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => Engine.InParents(this, type, false).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Engine.InParents(this, typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Engine.InParents(this, typeof(T), includeInactive).Cast<T>()); }

        // Messages
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        /// <summary>
        /// The options are ignored, so a message that no component receives passes silently, unlike
        /// Unity, which logs an error under RequireReceiver.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (var c in Live.OfType<MonoBehaviour>().ToList()) Engine.SendArg(c, methodName, value);
        }
        /// <summary>
        /// As with SendMessage, a missing receiver is never reported, unlike Unity under
        /// RequireReceiver.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in Engine.InChildren(this, typeof(MonoBehaviour), false).ToList()) Engine.SendArg((MonoBehaviour)c, methodName, parameter);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            bool wasActive = activeInHierarchy;
            m_Destroying = true;
            if (wasActive) Engine.ActivationChanged(this, false);
            foreach (var child in m_Transform.m_Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in m_Components.ToList()) if (!c.m_Destroyed && c is not Transform) c.DestroyNow();
            m_Transform.parent?.m_Children.Remove(m_Transform);
            m_Transform.MarkDestroyed();
            MarkDestroyed();
        }

        // Find
        static IEnumerable<GameObject> Active => s_Live.Values.OfType<GameObject>().Where(g => !g.m_DestroyPending && g.activeInHierarchy).ToList();
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var path = name.TrimStart('/');
                int i = path.IndexOf('/');
                var rootName = i < 0 ? path : path[..i];
                foreach (var r in Active.Where(g => g.transform.parent is null && g.name == rootName))
                {
                    var t = i < 0 ? r.transform : r.transform.Find(path[(i + 1)..]);
                    if (t && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Active.FirstOrDefault(g => g.name == name);
        }
        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindWithTag(string tag) => Active.FirstOrDefault(g => g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Active.Where(g => g.tag == tag).ToArray();
    }
}
