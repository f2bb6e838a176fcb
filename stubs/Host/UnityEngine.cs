// Stand-in for the Unity engine types the plug-in calls. No scenes, no rendering: GameObjects hold
// components, and the game's frame loop (stubs/Game) calls Update on the live ones through RunFrame.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SysPing = System.Net.NetworkInformation.Ping;
using System.Net.NetworkInformation;

namespace UnityEngine
{
    public class Object
    {
        // No scene changes here, so every object already lives on.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public GameObject(string name) { }

        // Creates the component and calls its Awake, as Unity does.
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var c = new T();
            MonoBehaviour.Live.Add(c);
            Call(c, "Awake");
            return c;
        }

        internal static void Call(MonoBehaviour c, string message) =>
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(c, null);
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        // Engine side, not Unity API: one frame, Update on each live component (main thread).
        public static void RunFrame()
        {
            foreach (var c in Live.ToArray()) GameObject.Call(c, "Update");
        }
    }

    // Unity's Ping, measured by System.Net's ICMP ping; time is -1 until an answer came.
    public class Ping
    {
        private readonly SysPing _ping = new SysPing();
        private volatile bool _done;
        private volatile int _time = -1;

        public Ping(string address)
        {
            _ping.SendPingAsync(address, 5000).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result.Status == IPStatus.Success)
                    _time = (int)t.Result.RoundtripTime;
                _done = true;
            });
        }

        public bool isDone => _done;
        public int time => _time;
        public void DestroyPing() => _ping.Dispose();
    }
}

namespace UnityEngine.Networking
{
    // Keeps its url and request headers and sends nothing.
    public class UnityWebRequest
    {
        public string url { get; set; }
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        public UnityWebRequest(string url) { this.url = url; }

        public void SetRequestHeader(string name, string value) { Headers[name] = value; }

        // Not inlined, so that a Harmony prefix on it runs under Mono.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendWebRequest() { }
    }
}
