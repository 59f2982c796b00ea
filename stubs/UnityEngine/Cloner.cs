// Stand-in for the Unity engine's Instantiate: copies an object with its children and components, as the
// serializer would, so that references into the copied hierarchy point into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Objects that are neither GameObjects nor components get a shallow memberwise copy
            // that keeps the original name. Unity deep-copies serialized data and names the copy
            // with "(Clone)" appended.
            if (source is null) return (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = PlayerLoop.CloneHeld(() =>
            {
                GameObject root = CopyTree(source, null, map);
                root.name = source.name + "(Clone)";
                foreach (KeyValuePair<Object, Object> pair in map)
                    if (pair.Key is Component from) CopyFields(from, pair.Value, from.GetType(), map);
                return root;
            });
            return original is GameObject ? copy : map[original];
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { active = source.activeSelf };
            if (source.transform is RectTransform) copy.AddComponent<RectTransform>();
            copy.transform.SetParent(parent, false);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
                if (!(component is Transform) && !component.destroyed) map[component] = copy.AddComponent(component.GetType());
            foreach (Transform child in source.transform.children)
                if (!child.destroyed) CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>Copies the serialized fields: public or [SerializeField] ones, and the engine's own state.</summary>
        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField)) || t.Assembly == typeof(Object).Assembly;
                    if (serialized && !field.IsNotSerialized && !field.IsInitOnly)
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                // Every UnityEvent in the copy starts empty. Unity's Instantiate keeps the event's
                // persistent listeners, the ones set up in the inspector.
                case UnityEventBase _: return Activator.CreateInstance(value.GetType());
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            // A public field of a non-serializable System type, such as a Dictionary, ends up
            // shared by reference with the original. Unity does not serialize such a field, so its
            // clone keeps its own initial value.
            if (type.IsValueType || !type.IsSerializable || type.Namespace?.StartsWith("System") == true) return value;
            object copy = Activator.CreateInstance(type, true);
            CopyFields(value, copy, type, map);
            return copy;
        }
    }
}
