// Part of the stand-in for the Unity engine (UnityEngine.dll), because Unity cannot run here.
// GameObject, Component, Behaviour, MonoBehaviour and Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool m_ActiveSelf = true;

        // A prefab made by the host (Resources.CreatePrefab): an asset outside the scene that gets no messages.
        internal bool isAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)CreateComponent(typeof(Transform));
            Lifecycle.GameObjects.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is stored as the layer in this stub, while Unity accepts only layers 0 to 31 and
        /// reports an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and stored as the tag in this stub, while Unity throws when the
        /// tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || destroyed)
                {
                    return false;
                }

                var parent = transform.parent;
                return parent == null ? !isAsset : parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }

            m_ActiveSelf = value;
            Lifecycle.UpdateActivation(this);
        }

        internal void SetActiveSilently(bool value)
        {
            m_ActiveSelf = value;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.Trim('/').Split('/');
                foreach (var root in Lifecycle.GameObjects.Where(g => g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy))
                {
                    var found = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1)
                    {
                        return root;
                    }

                    if (found != null && found.gameObject.activeInHierarchy)
                    {
                        return found.gameObject;
                    }
                }

                return null;
            }

            return Lifecycle.GameObjects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        // ---- components ----

        internal Component CreateComponent(Type type)
        {
            var component = (Component)RuntimeHelpers.GetUninitializedObject(type);
            component.gameObject = this;
            ComponentList.Add(component);
            if (component is MonoBehaviour mb)
            {
                Lifecycle.Behaviours.Add(mb);
            }

            // Run the constructor (and field initialisers) with gameObject already set.
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (require.m_Type0 != null && GetComponent(require.m_Type0) == null)
                {
                    AddComponent(require.m_Type0);
                }
            }

            var component = CreateComponent(componentType);
            if (activeInHierarchy && component is MonoBehaviour mb)
            {
                Lifecycle.Awake(mb);
                Lifecycle.UpdateEnabled(mb);
            }

            return component;
        }

        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => ComponentList.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            result.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform)
            {
                CollectInChildren(child.gameObject, includeInactive, result);
            }
        }

        /// <summary>
        /// Components on inactive game objects are returned here too, because the walk up the
        /// parents never checks activeInHierarchy; Unity's overload without includeInactive skips
        /// components on inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }

            return default;
        }

        internal override void DestroyNow()
        {
            foreach (var component in ComponentList.ToList())
            {
                component.DestroyNow();
            }

            foreach (Transform child in transform.Children.ToList())
            {
                child.gameObject.DestroyNow();
            }

            transform.SetParentInternal(null);
            Lifecycle.GameObjects.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }

            if (this is MonoBehaviour mb)
            {
                Lifecycle.Disable(mb);
                if (mb.awoken)
                {
                    Lifecycle.Invoke(mb, "OnDestroy");
                }

                mb.StopAllCoroutines();
                Lifecycle.Behaviours.Remove(mb);
            }

            gameObject.ComponentList.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }

                m_Enabled = value;
                if (this is MonoBehaviour mb && gameObject != null)
                {
                    Lifecycle.UpdateEnabled(mb);
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableCalled;
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // An inactive game object or a disabled behaviour makes this stub throw, unlike Unity,
            // which logs the error and returns null instead.
            if (!isActiveAndEnabled)
            {
                throw new InvalidOperationException($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            }

            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step(false);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToList())
            {
                c.Stop();
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform m_Parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public Vector3 lossyScale => m_Parent == null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.position + m_Parent.rotation * Vector3.Scale(m_Parent.lossyScale, localPosition);
            set
            {
                if (m_Parent == null)
                {
                    localPosition = value;
                    return;
                }

                var local = Quaternion.Inverse(m_Parent.rotation) * (value - m_Parent.position);
                var s = m_Parent.lossyScale;
                localPosition = new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
            }
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? 0 : a / b;

        public Quaternion rotation
        {
            get => m_Parent == null ? localRotation : m_Parent.rotation * localRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void LookAt(Vector3 worldPosition)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f)
            {
                rotation = Quaternion.LookRotation(dir);
            }
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            SetParentInternal(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }

            Lifecycle.UpdateActivation(gameObject);
        }

        internal void SetParentInternal(Transform p)
        {
            m_Parent?.Children.Remove(this);
            m_Parent = p;
            p?.Children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }
    }
}
