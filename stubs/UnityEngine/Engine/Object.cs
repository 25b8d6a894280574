// Part of the stand-in for the Unity engine (UnityEngine.dll), because Unity cannot run here.
// UnityEngine.Object: fake null for destroyed objects, Destroy at the end of the frame, Instantiate, Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_Name = "";

        internal bool destroyed;

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                Lifecycle.PendingDestroy.Add(obj);
            }
        }

        // Runs at the end of the frame (Lifecycle.FlushDestroyed).
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // Objects that are neither GameObjects nor Components get a shallow field copy
                // here, so lists and other reference fields stay shared with the original, while
                // Unity copies their serialized data into new instances.
                var copy = (T)original.MemberwiseClone();
                copy.name = original.name + "(Clone)";
                (copy as Material)?.Unshare();
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var clone = CloneHierarchy(sourceGo, map);
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, (Component)pair.Value, map);
                }
            }

            clone.name = sourceGo.name + "(Clone)";
            clone.transform.SetParentInternal(parent);
            clone.transform.localPosition = sourceGo.transform.localPosition;
            clone.transform.localRotation = sourceGo.transform.localRotation;
            clone.transform.localScale = sourceGo.transform.localScale;
            Lifecycle.UpdateActivation(clone);
            return (T)map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            go.SetActiveSilently(source.activeSelf);
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var component in source.ComponentList)
            {
                if (!(component is Transform))
                {
                    map[component] = go.CreateComponent(component.GetType());
                }
            }

            foreach (Transform child in source.transform)
            {
                var childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParentInternal(go.transform);
            }

            return go;
        }

        // Unity copies serialized fields (public or [SerializeField]) of project scripts; engine
        // components keep all their settings. Object references into the clone are redirected.
        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
            {
                bool engineType = type.Assembly == typeof(Object).Assembly;
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A public field is copied whatever its type, while Unity leaves a field whose
                    // type it cannot serialize, such as a Dictionary, at the value the new
                    // component starts with.
                    bool serialized = (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && !field.IsNotSerialized && !field.IsInitOnly;
                    if (engineType || serialized)
                    {
                        field.SetValue(target, CopyValue(field.GetValue(source), map, !engineType));
                    }
                }
            }

            if (source is Behaviour b)
            {
                ((Behaviour)target).enabled = b.enabled;
            }
        }

        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object CopyValue(object value, Dictionary<Object, Object> map, bool deep)
        {
            if (value is Object o)
            {
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            }

            if (!deep || value == null || value is string || value.GetType().IsValueType)
            {
                return value;
            }

            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(CopyValue(copy.GetValue(i), map, true), i);
                }

                return copy;
            }

            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                {
                    copy.Add(CopyValue(item, map, true));
                }

                return copy;
            }

            // A nested plain object is cloned one level deep, so a list inside it stays shared
            // with the source, while Unity serializes nested classes through every level.
            return value.GetType().IsSerializable ? CloneMethod.Invoke(value, null) : value;
        }

        // ---- Find ----

        public static T FindFirstObjectByType<T>() where T : Object => FindObjects<T>(false).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        internal static IEnumerable<T> FindObjects<T>(bool includeInactiveAndAssets) where T : Object
        {
            foreach (var go in Lifecycle.GameObjects.ToList())
            {
                if (go.destroyed || (!includeInactiveAndAssets && !go.activeInHierarchy))
                {
                    continue;
                }

                if (go is T t)
                {
                    yield return t;
                }

                foreach (var component in go.ComponentList.ToList())
                {
                    if (component is T tc && !component.destroyed)
                    {
                        yield return tc;
                    }
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Lifecycle.Invoke(so, "Awake");
            Lifecycle.Invoke(so, "OnEnable");
            return so;
        }
    }
}
