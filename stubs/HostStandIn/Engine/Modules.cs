// Stands in for the smaller engine modules and libraries of the game process: navigation, scenes, the input system,
// the transport's settings, the BepInEx loader's plug-in API and logging, Dissonance voice and DunGen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dissonance.Audio.Capture;
using HostStandIn;
using NAudio.Wave;
using UnityEngine;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    /// <summary>The walkable surface is the top faces (sloped under 45 degrees) of the solid box colliders in the scene.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>
        /// areaMask is ignored and any box top within maxDistance counts. Unity returns only points
        /// on navmesh areas included in the mask, and its hit also carries the area mask, which
        /// this one lacks.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            var best = maxDistance;
            foreach (var c in PhysicsWorld.Colliders(Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (c is not BoxCollider box) continue;
                var b = box.Box();
                if (!b.TopFace(sourcePosition, out var point, out var normal)) continue;
                var d = Vector3.Distance(point, sourcePosition);
                if (d > best) continue;
                best = d;
                hit = new NavMeshHit { position = point, normal = normal, distance = d, hit = true };
            }
            return hit.hit;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public readonly struct Scene
    {
        public readonly int handle;
        internal Scene(int handle) => this.handle = handle;
        public string name { get { var h = handle; return Scenes.Loaded.FirstOrDefault(s => s.handle == h).name ?? ""; } }
        public bool isLoaded { get { var h = handle; return Scenes.Loaded.Any(s => s.handle == h); } }
    }

    /// <summary>Keeps the list of loaded scenes; a load completes on the next frame and calls Loop.SceneLoading to build it.
    /// An unload, on the next frame too, destroys the scene's root objects (a single load drops the list only: the example
    /// host builds the game's scenes itself).</summary>
    public static class SceneManager
    {
        public static int sceneCount => Scenes.Loaded.Count;
        public static Scene GetSceneAt(int index) => new(Scenes.Loaded[index].handle);
        public static Scene GetSceneByName(string name) => new(Scenes.Loaded.FirstOrDefault(s => s.name == name).handle);
        /// <summary>
        /// Moves the root of whatever object it is given, where Unity accepts only root GameObjects
        /// and throws for a child.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.transform.root.gameObject.sceneHandle = scene.handle;
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            op.work = () =>
            {
                var handle = GetSceneByName(sceneName).handle;
                if (Scenes.Loaded.RemoveAll(s => s.handle == handle) == 0) return;
                foreach (var go in World.Live.Values.OfType<GameObject>().Where(g => g.transform.parent == null && g.sceneHandle == handle).ToArray())
                    Object.Destroy(go);
            };
            Scenes.Pending.Add(op);
            return op;
        }
        public static Scene GetActiveScene() => new(Scenes.Target);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            op.work = () =>
            {
                var handle = ++Scenes.Next;
                if (mode == LoadSceneMode.Single) Scenes.Loaded.Clear();
                Scenes.Loaded.Add((handle, sceneName));
                var active = Scenes.Target;
                Scenes.Target = handle;
                try { Loop.SceneLoading?.Invoke(sceneName); }
                finally { if (mode == LoadSceneMode.Additive) Scenes.Target = active; }
            };
            Scenes.Pending.Add(op);
            return op;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        internal readonly string key;
        internal KeyControl(string key) => this.key = key;
        /// <summary>
        /// Both properties read the same set, so wasPressedThisFrame stays true for as long as the
        /// key is held. In the Input System it is true only in the frame the key went down.
        /// </summary>
        public bool wasPressedThisFrame => Keys.Down.Contains(key);
        public bool isPressed => Keys.Down.Contains(key);
    }

    public sealed class Keyboard
    {
        readonly Dictionary<string, KeyControl> _keys = new();
        public static Keyboard? current { get; set; } = new();
        public KeyControl this[string key] => _keys.TryGetValue(key.ToLowerInvariant(), out var k) ? k : _keys[key.ToLowerInvariant()] = new(key.ToLowerInvariant());
        public KeyControl f6Key => this["f6"];
        public KeyControl f7Key => this["f7"];
        public KeyControl f8Key => this["f8"];
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module; the stand-in routes no pointer input.</summary>
    public sealed class InputSystemUIInputModule : MonoBehaviour { }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new() { Address = "127.0.0.1", Port = 7777, ServerListenAddress = "127.0.0.1" };
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
        public string IncompatibilityGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; } = null!;
        public string Location { get; set; } = "";
        public BaseUnityPlugin? Instance { get; set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>The loader's folders; the loader (here the example host) sets them before creating plug-ins.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }

    /// <summary>Like BepInEx, the constructor reads the plug-in's metadata and gives it its config file and log source.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plug-in type has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>Prints each line to stdout as the BepInEx console does: [Level  :    Source] text.</summary>
    public class ManualLogSource
    {
        static readonly object s_gate = new();
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to the console under a shared lock. BepInEx's ManualLogSource instead
        /// raises its LogEvent and leaves output and level filtering to the registered listeners.
        /// </summary>
        public void Log(LogLevel level, object? data)
        {
            lock (s_gate) Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
        public void LogError(object? data) => Log(LogLevel.Error, data);
        public void LogWarning(object? data) => Log(LogLevel.Warning, data);
        public void LogInfo(object? data) => Log(LogLevel.Info, data);
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}

namespace Dissonance
{
    /// <summary>The voice chat component; HostStandIn.Voice.Speak feeds its recorded-audio subscribers.</summary>
    public class DissonanceComms : MonoBehaviour
    {
        internal readonly List<IMicrophoneSubscriber> subscribers = new();
        public bool IsMuted { get; set; }
        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) { if (!subscribers.Contains(listener)) subscribers.Add(listener); }
        public void UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener) { if (subscribers.Remove(listener)) listener.Reset(); }
    }
}

namespace DunGen
{
    public class Tile : MonoBehaviour { }

    public class Dungeon : MonoBehaviour
    {
        internal readonly List<Tile> allTiles = new();
        public IReadOnlyList<Tile> AllTiles => allTiles;
    }

    /// <summary>Lays out Length tiles from the Seed: each new tile joins a free side of a tile already placed
    /// (on a 12 m grid, 5 by 5 cells), facing it with its entrance (local -z).</summary>
    public class DungeonGenerator
    {
        public Dungeon? CurrentDungeon { get; set; }
        public int Seed, Length = 6;
        public List<GameObject> TilePrefabs = new();

        public Dungeon Generate(Transform root)
        {
            if (CurrentDungeon != null) UnityEngine.Object.Destroy(CurrentDungeon.gameObject);
            var random = new System.Random(Seed);
            var dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
            dungeon.transform.SetParent(root, false);
            var cells = new List<(int X, int Z)> { (0, 0) };
            Place(dungeon, random, 0, 0, 0);
            (int X, int Z, int Yaw)[] sides = { (0, 1, 0), (1, 0, 90), (0, -1, 180), (-1, 0, 270) };
            for (var tries = 0; cells.Count < Math.Min(Length, 25) && tries < 1000; tries++)
            {
                var from = cells[random.Next(cells.Count)];
                var side = sides[random.Next(4)];
                var cell = (X: from.X + side.X, Z: from.Z + side.Z);
                if (Math.Abs(cell.X) > 2 || Math.Abs(cell.Z) > 2 || cells.Contains(cell)) continue;
                cells.Add(cell);
                Place(dungeon, random, cell.X, cell.Z, side.Yaw);
            }
            return CurrentDungeon = dungeon;
        }

        void Place(Dungeon dungeon, System.Random random, int x, int z, int yaw)
        {
            var tile = UnityEngine.Object.Instantiate(TilePrefabs[random.Next(TilePrefabs.Count)], dungeon.transform.TransformPoint(new Vector3(x * 12, 0, z * 12)), Quaternion.Euler(0, yaw, 0), dungeon.transform);
            dungeon.allTiles.Add(tile.GetComponent<Tile>());
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new();
        public void Generate() => Generator.Generate(transform);
    }
}
