// Stand-in for the Unity engine: game objects holding components and one transform, a transform
// tree, Instantiate, and the UI grid layout's settings. Nothing is rendered or laid out.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public class Object
    {
        public string name { get; set; }

        /// <summary>Copies the hierarchy with new components of the same types, their fields at defaults.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // Unity copies the original's serialized field values into each clone's components,
            // which this stub does not.
            var types = original.Components.Skip(1).Select(c => c.GetType()).Prepend(original.transform.GetType());
            var copy = new GameObject(original.name + "(Clone)", types.ToArray());
            copy.SetActive(original.activeSelf);
            foreach (var child in original.transform.Children.ToArray())
                Instantiate(child.gameObject, copy.transform, worldPositionStays);
            copy.transform.SetParent(parent);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        /// <summary>The first component is the transform: a RectTransform when one is asked for.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type componentType)
        {
            // No Awake or OnEnable runs for the new component, unlike Unity, which calls them for
            // a MonoBehaviour.
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Looks on this object, then depth-first through its children.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeSelf) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.Children)
            {
                var found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; }
        public Vector2 cellSize { get; set; }
        public Vector2 spacing { get; set; }
    }
}
