// Stand-in for the game engine (Unity): only the types and members that the plugin and the host call. There is no
// frame loop, renderer or object hierarchy: the host places objects and sets the frame clock itself.
using System.Reflection;

namespace UnityEngine;

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public readonly float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public static class Mathf
{
    public static int Min(int a, int b) => Math.Min(a, b);
}

/// <summary>The frame clock, in seconds: the host moves it on.</summary>
public static class Time
{
    public static float time { get; set; }
}

public static class LayerMask
{
    private static readonly string[] Layers = ["Default", "piece", "piece_nonsolid", "vehicle"];

    public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

    public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
}

public static class Physics
{
    /// <summary>Fills results with the colliders on a layer of the mask within radius of position, at most
    /// results.Length of them, and returns their count.</summary>
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
    {
        int count = 0;
        foreach (Collider c in Collider.All)
            if (count < results.Length && (layerMask & 1 << c.gameObject.layer) != 0
                && (c.transform.position - position).sqrMagnitude <= radius * radius)
                results[count++] = c;
        return count;
    }
}

public class GameObject
{
    private readonly List<Component> _components = [];
    public int layer;

    public Transform transform { get; } = new();

    /// <summary>Attaches a new component and calls its Awake, as the engine does.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new() { gameObject = this };
        _components.Add(component);
        typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(component, null);
        return component;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
}

public class Transform
{
    public Vector3 position;
}

public class Component
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    /// <summary>Objects have no parents here, so the search ends at this object.</summary>
    public T GetComponentInParent<T>() => GetComponent<T>();
}

public class MonoBehaviour : Component
{
}

public class Collider : Component
{
    internal static readonly List<Collider> All = [];

    private void Awake() => All.Add(this);
}
