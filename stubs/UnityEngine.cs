// Stands in for the Unity engine: only the members the game's scripts call, plus Engine, through which
// a host registers scenes and drives frames. There is no renderer and no sound device.
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    // Clones the original's whole GameObject; references to it or its components point at the clones.
    public static T Instantiate<T>(T original, Transform parent) where T : Component
    {
        GameObject from = original.gameObject, to = new GameObject { activeSelf = from.activeSelf };
        to.components = from.components.Select(c => (Component)c.MemberwiseClone()).ToList();
        object Map(object v) => v == from ? to : v is Component c && c.gameObject == from ? to.components[from.components.IndexOf(c)] : v;
        foreach (var c in to.components)
        {
            if (c is MonoBehaviour m)
                m.started = false;
            for (var t = c.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(Engine.Members | BindingFlags.DeclaredOnly))
                    f.SetValue(c, Map(f.GetValue(c)));
        }
        to.GetComponent<Transform>().parent = parent;
        return (T)to.components[from.components.IndexOf(original)];
    }
}

public class GameObject : Object
{
    internal List<Component> components = [];
    public bool activeSelf { get; internal set; } = true;

    public GameObject() { Engine.Objects.Add(this); }

    public void SetActive(bool value) { activeSelf = value; }

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        components.Add(c);
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Transform : Component
{
    public Transform parent;
    public Vector3 localEulerAngles;
}

public class RectTransform : Transform
{
    public Vector2 anchoredPosition;
}

public class MonoBehaviour : Component
{
    internal bool started;

    public void StartCoroutine(IEnumerator routine) { Engine.Step(routine); }
}

public class SerializeField : Attribute { }

public record struct Vector2(float x, float y);
public record struct Vector3(float x, float y, float z);
public record struct Color(float r, float g, float b, float a);

public class TextAsset(byte[] bytes) : Object
{
    public byte[] bytes { get; } = bytes;
}

public class AudioClip : Object { }

public class AudioSource : Component
{
    public float time;
    public AudioClip clip;
    // No sound device: what was started, and from what time.
    public readonly List<(AudioClip clip, float time)> started = [];

    public void Play() { started.Add((clip, time)); }
}

public class WaitForSeconds(float seconds)
{
    internal readonly float seconds = seconds;
}

public static class Time
{
    public static float deltaTime { get; internal set; }
}

public enum KeyCode { UpArrow, DownArrow, RightArrow, LeftArrow }

public static class Input
{
    internal static KeyCode[] down = [];
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
}

public static class Engine
{
    // The build settings' scenes: each builds its objects when loaded.
    public static readonly Dictionary<string, Action> Scenes = [];
    public static readonly List<GameObject> Objects = [];
    static readonly List<(IEnumerator routine, float at)> routines = [];
    static float time;
    internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static void Load(string name)
    {
        // As in Unity, an unknown scene is reported and nothing is loaded.
        if (!Scenes.TryGetValue(name, out var build))
        {
            Console.Error.WriteLine($"Scene '{name}' is not in the build settings");
            return;
        }
        Objects.Clear();
        routines.Clear();
        build();
    }

    // Runs a coroutine to its next yield; WaitForSeconds holds it that long, anything else one frame.
    internal static void Step(IEnumerator routine)
    {
        if (routine.MoveNext())
            routines.Add((routine, time + (routine.Current is WaitForSeconds w ? w.seconds : 0)));
    }

    // One frame: Start once for each new live MonoBehaviour, then Update for each, then the coroutines that are due.
    public static void Frame(float deltaTime, params KeyCode[] keys)
    {
        Time.deltaTime = deltaTime;
        time += deltaTime;
        Input.down = keys;
        var live = Objects.Where(o => o.activeSelf).SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
        foreach (var b in live.Where(b => !b.started))
        {
            b.started = true;
            Call(b, "Start");
        }
        foreach (var b in live)
            Call(b, "Update");
        foreach (var r in routines.Where(r => r.at <= time).ToList())
        {
            routines.Remove(r);
            Step(r.routine);
        }
    }

    static void Call(MonoBehaviour b, string name)
    {
        b.GetType().GetMethod(name, Members)?.Invoke(b, null);
    }
}
