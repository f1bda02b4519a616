// Stand-in for the Unity engine (UnityEngine), which only the game's install provides: the members that
// the mod calls, plus what a host needs to build objects and run frames (PlayerLoop), since Unity's own
// player loop is the host's part. AudioSource prints a line where the audio device would start or stop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Here any non-null object counts as true, whereas Unity also gives false for a destroyed
        /// object.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.behaviours.Add(behaviour);
            // Unity would also call OnEnable here, and Start before the first Update; this stub
            // calls only Awake.
            component.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>An inactive object's components wake when it is activated, as a prefab's do once
        /// its fields are set.</summary>
        public void SetActive(bool value)
        {
            // Deactivating calls no OnDisable here, unlike Unity.
            activeSelf = value;
            foreach (Component component in components.ToArray()) component.Wake();
        }
    }

    public class Component : Object
    {
        private bool awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Wake()
        {
            if (awake || !gameObject.activeSelf) return;
            awake = true;
            Call("Awake");
        }

        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            // Only disabling sends a message here; Unity also calls OnEnable when a behaviour is
            // enabled.
            set
            {
                bool disabling = isEnabled && !value;
                isEnabled = value;
                if (disabling) Call("OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The host's frame: sets the time, then runs Update on every enabled behaviour.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.enabled && behaviour.gameObject.activeSelf) behaviour.Call("Update");
            }
        }

        /// <summary>Forgets every behaviour and restarts the clock, as a new scene would.</summary>
        public static void Clear()
        {
            behaviours.Clear();
            Time.time = 0f;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Input
    {
        /// <summary>The keys the host holds down.</summary>
        public static readonly HashSet<KeyCode> heldKeys = new();

        public static bool GetKey(KeyCode key) => heldKeys.Contains(key);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine($"Warning: {message}");
        public static void LogError(object message) => Console.WriteLine($"Error: {message}");
    }

    public class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new();

        public AudioClip clip;
        public float volume = 1f;
        public bool playOnAwake;
        public bool loop;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        public float minDistance;
        public float maxDistance;

        public bool isPlaying { get; private set; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out AnimationCurve curve) ? curve : null;

        public void Play()
        {
            // Here isPlaying stays true until Stop, even for a clip that does not loop; Unity
            // clears it when the clip ends.
            isPlaying = true;
            Console.WriteLine($"[audio {Time.time:F3}s] {gameObject.name} plays {clip?.name}");
        }

        public void Stop()
        {
            if (!isPlaying) return;
            isPlaying = false;
            Console.WriteLine($"[audio {Time.time:F3}s] {gameObject.name} stops {clip?.name}");
        }
    }

    public class AudioClip : Object
    {
        public AudioClip(string name) => this.name = name;
    }

    public class AnimationCurve { }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff }

    public enum KeyCode { E = 101 }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireComponent : Attribute
    {
        /// <summary>
        /// Unity adds the required component when a class with this attribute is added; this stub
        /// adds nothing, so a missing part stays missing.
        /// </summary>
        public RequireComponent(Type requiredComponent) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
