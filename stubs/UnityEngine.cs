// Stand-in for the Unity engine (not the real engine): only the objects, components, frame loop,
// input and IMGUI calls that the plug-in, the stand-in game and the host use. Nothing is drawn;
// GUI.Label keeps the text of each label of the current frame so the host can print it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None }

public class Object
{
    private static readonly List<Object> live = new();
    private static int nextInstanceId;
    private readonly int instanceId = ++nextInstanceId;
    private bool destroyed;
    public string name = "";

    public int GetInstanceID() => instanceId;

    internal static void Register(Object obj) => live.Add(obj);

    /// <summary>
    /// Unity's FindObjectsByType leaves out inactive objects by default; this stub returns every
    /// live object, active or not.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        live.OfType<T>().ToArray();

    internal static IEnumerable<MonoBehaviour> LiveBehaviours() => live.OfType<MonoBehaviour>().ToArray();

    /// <summary>Destroys the object (a game object with its components); behaviours get OnDestroy.</summary>
    public static void Destroy(Object obj)
    {
        var targets = obj is GameObject gameObject ? gameObject.components.Cast<Object>().Append(obj) : new[] { obj };
        foreach (var target in targets.Where(target => !target.destroyed).ToArray())
        {
            target.destroyed = true;
            live.Remove(target);
            if (target is MonoBehaviour behaviour)
            {
                PlayerLoop.Call(behaviour, "OnDestroy");
            }
        }
    }

    public static implicit operator bool(Object? obj) => obj is not null && !obj.destroyed;

    public static bool operator ==(Object? left, Object? right) =>
        ReferenceEquals(left, right) || (!left && !right);

    public static bool operator !=(Object? left, Object? right) => !(left == right);

    public override bool Equals(object? other) => other is Object obj && this == obj;

    public override int GetHashCode() => instanceId;
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        Register(this);
    }

    public bool activeInHierarchy { get; private set; } = true;

    public void SetActive(bool value) => activeInHierarchy = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { name = name, gameObject = this };
        components.Add(component);
        Register(component);
        if (component is MonoBehaviour behaviour)
        {
            PlayerLoop.Call(behaviour, "Awake");
        }
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
}

public class Behaviour : Component
{
}

public class MonoBehaviour : Behaviour
{
}

/// <summary>The engine's frame loop: the host runs frames through it.</summary>
public static class PlayerLoop
{
    /// <summary>One frame of game time: 1/8 s, exact in binary, so frame times add up exactly.</summary>
    public const float FrameSeconds = 0.125f;

    internal static void Call(MonoBehaviour behaviour, string message) =>
        behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(behaviour, null);

    public static void Frame()
    {
        Time.deltaTime = FrameSeconds;
        Time.time += FrameSeconds;
        Time.unscaledTime += FrameSeconds;
        // This stub calls Update and OnGUI on every live behaviour even when its game object is
        // inactive, and it never calls Start or OnEnable. Unity skips inactive objects and calls
        // Start before the first Update.
        foreach (var behaviour in Object.LiveBehaviours())
        {
            if (behaviour)
            {
                Call(behaviour, "Update");
            }
        }
        GUI.labelsDrawn.Clear();
        // Unity calls OnGUI at least twice a frame, for Layout and Repaint events; this stub calls
        // it once, as Repaint.
        Event.current.type = EventType.Repaint;
        foreach (var behaviour in Object.LiveBehaviours())
        {
            if (behaviour)
            {
                Call(behaviour, "OnGUI");
            }
        }
        Input.EndFrame();
    }

    /// <summary>Runs whole frames for at least that much game time.</summary>
    public static void Run(float seconds)
    {
        for (float elapsed = 0f; elapsed < seconds; elapsed += FrameSeconds)
        {
            Frame();
        }
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
}

public enum KeyCode { None, LeftBracket, RightBracket }

public static class Input
{
    private static readonly HashSet<KeyCode> pressed = new();

    /// <summary>The host presses these keys, held down for the next frame.</summary>
    public static void Press(params KeyCode[] keys) => pressed.UnionWith(keys);

    internal static void EndFrame() => pressed.Clear();

    public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

    public static bool GetKey(KeyCode key) => pressed.Contains(key);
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
}

public struct Quaternion
{
    public static Quaternion identity => new();
}

/// <summary>Nothing is drawn, so the GUI matrix carries no numbers.</summary>
public struct Matrix4x4
{
    public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new();

    public static Matrix4x4 operator *(Matrix4x4 left, Matrix4x4 right) => new();
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

public static class Mathf
{
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static int CeilToInt(float value) => (int)Math.Ceiling(value);
}

public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public enum EventType { Layout, Repaint }

public class Event
{
    public static Event current { get; } = new();
    public EventType type { get; set; }
}

public enum TextAnchor { MiddleLeft, MiddleRight }

public enum TextClipping { Overflow, Clip }

public enum FontStyle { Normal, Bold }

public enum ScaleMode { StretchToFill }

public class Texture2D
{
    public static Texture2D whiteTexture { get; } = new();
}

public class GUIStyleState
{
    public Color textColor;
}

public class GUIStyle
{
    public int fontSize;
    public TextAnchor alignment;
    public TextClipping clipping;
    public FontStyle fontStyle;
    public GUIStyleState normal = new();

    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        alignment = other.alignment;
        clipping = other.clipping;
        fontStyle = other.fontStyle;
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }
}

public class GUISkin
{
    public GUIStyle label = new();
}

public static class GUI
{
    /// <summary>The text of every label drawn in the current frame, in drawing order.</summary>
    public static readonly List<string> labelsDrawn = new();

    public static GUISkin skin { get; } = new();

    public static Matrix4x4 matrix { get; set; }

    public static void Label(Rect position, string text, GUIStyle? style) => labelsDrawn.Add(text);

    public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode, bool alphaBlend,
        float imageAspect, Color color, float borderWidth, float borderRadius)
    {
    }
}
