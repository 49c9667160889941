// Stands in for the Unity engine's time, yield instructions, application statics, cursor, screen and screen capture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HostStandIn;

namespace UnityEngine;

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float realtimeSinceStartup { get; internal set; }
    public static int frameCount { get; internal set; }
}

public class YieldInstruction { }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal object? wait;
    internal int frame;
    internal bool done;
    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object? Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    float _until = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) => waitTime = time;
    public override bool keepWaiting
    {
        get
        {
            if (_until < 0) _until = Time.realtimeSinceStartup + waitTime;
            if (Time.realtimeSinceStartup < _until) return true;
            _until = -1;
            return false;
        }
    }
}
public sealed class WaitUntil : CustomYieldInstruction
{
    readonly Func<bool> _predicate;
    public WaitUntil(Func<bool> predicate) => _predicate = predicate;
    public override bool keepWaiting => !_predicate();
}

public class AsyncOperation : YieldInstruction
{
    internal Action? work;
    public bool isDone { get; internal set; }
    public float progress => isDone ? 1 : 0;
    public bool allowSceneActivation { get; set; } = true;
    public event Action<AsyncOperation>? completed;
    /// <summary>
    /// Runs the work whatever allowSceneActivation says, and progress is only ever 0 or 1. Unity
    /// reports progress as the load goes and holds a scene load at 0.9 while allowSceneActivation
    /// is false.
    /// </summary>
    internal void Complete() { work?.Invoke(); isDone = true; completed?.Invoke(this); }
}

public static class Application
{
    public static bool isBatchMode { get; set; }
    public static bool runInBackground { get; set; }
    public static string unityVersion { get; set; } = "stand-in";
    public static string version { get; set; } = "1.0";
    public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
}

public enum CursorLockMode { None, Locked, Confined }
public static class Cursor
{
    public static bool visible { get; set; } = true;
    public static CursorLockMode lockState { get; set; }
}

public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class ScreenCapture
{
    /// <summary>Writes a blank placeholder PNG, one black pixel (the stand-in draws nothing to capture).</summary>
    public static void CaptureScreenshot(string filename, int superSize = 1)
    {
        // superSize is ignored and the file is written at once. Unity scales the capture by
        // superSize and writes the file only after the frame has rendered.
        var full = Path.GetFullPath(filename);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNgYGAAAAAEAAH2FzhVAAAAAElFTkSuQmCC"));
    }
}
