// Stand-in for Unity (UnityEngine), not the real engine: only the members that this project and its
// example and tests call. AddComponent runs a component's Awake as Unity does; Instantiate copies a prefab.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private bool m_destroyed;

    public static implicit operator bool(Object obj) => (object)obj != null && !obj.m_destroyed;

    public static void Destroy(Object obj)
    {
        // Marks the object destroyed at once, so it converts to false straight away; Unity
        // destroys it only after the current frame.
        obj.m_destroyed = true;
        if (obj is GameObject go)
        {
            go.m_components.ForEach(c => c.m_destroyed = true);
        }
    }

    public static GameObject Instantiate(GameObject original, Vector3 position)
    {
        // The copy is always active, so each cloned component's Awake runs even for an inactive
        // prefab, which Unity would leave inactive and not awaken.
        GameObject copy = new GameObject(original.name);
        copy.transform.position = position;
        original.m_components.ForEach(c => copy.Attach((Component)c.MemberwiseClone()));
        return copy;
    }
}

public class GameObject : Object
{
    public string name;
    public bool activeSelf = true;
    public readonly Transform transform = new Transform();
    internal readonly List<Component> m_components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
    }

    public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

    public T GetComponent<T>() where T : Component => m_components.OfType<T>().FirstOrDefault();

    internal Component Attach(Component component)
    {
        component.gameObject = this;
        m_components.Add(component);
        if (activeSelf)
        {
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
        return component;
    }
}

public class Transform
{
    public Vector3 position;
}

public class Component : Object
{
    public GameObject gameObject;

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    // No parents here: every object stands at the top of its own hierarchy.
    public T GetComponentInParent<T>() where T : Component => GetComponent<T>();
}

public class MonoBehaviour : Component
{
}

public class Collider : Component
{
    internal static readonly List<Collider> s_all = new List<Collider>();

    private void Awake() => s_all.Add(this);
}

public static class Physics
{
    public static Collider[] OverlapSphere(Vector3 position, float radius) =>
        Collider.s_all.Where(c => c && Vector3.Distance(c.transform.position, position) <= radius).ToArray();
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static float Distance(Vector3 a, Vector3 b) =>
        (float)System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
}

public static class Mathf
{
    public static float Max(float a, float b) => a > b ? a : b;
}

public class Sprite : Object
{
}
