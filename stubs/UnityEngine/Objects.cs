// Stand-in for the Unity engine (UnityEngine): the object model, components and the messages
// Unity sends them (Awake, Start, Update, LateUpdate, OnGUI, OnDestroy), written from how
// PlanetFocus calls them. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        // Every object still alive, in creation order; the engine scans it for Find* and frames.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            name = "";
            Live.Add(this);
        }

        /// <summary>
        /// Destroys at once, while Unity waits until the end of the current frame; destroying a
        /// GameObject here removes only its components and leaves child GameObjects alive, where
        /// Unity destroys the whole hierarchy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is MonoBehaviour)
            {
                Engine.Send(obj, "OnDestroy");
            }
            Component asComponent = obj as Component;
            if (asComponent != null)
            {
                asComponent.gameObject.components.Remove(asComponent);
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            Component component = target as Component;
            GameObject gameObject = component != null ? component.gameObject : target as GameObject;
            if (gameObject != null)
            {
                gameObject.keptOnLoad = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        }

        /// <summary>
        /// Includes objects on inactive GameObjects and disabled components, which Unity's
        /// FindObjectsOfType leaves out.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            return Live.Where(o => type.IsInstanceOfType(o) && !(o is Texture)).ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object obj) { return obj != null; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;


        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public int layer { get; set; }

        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable to the object's scripts.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Awake runs at once even when the GameObject is inactive, and no OnEnable follows;
            // Unity waits for the object to become active and then sends both.
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() where T : Component
        {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>() where T : Component
        {
            return GetComponentsInChildren<T>(false).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>(GetComponents<T>());
            foreach (Transform child in transform.children)
            {
                if (includeInactive || child.gameObject.activeInHierarchy)
                {
                    found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
                }
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() where T : Component { return gameObject.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Position is stored as given and does not follow the parent, so moving or setting a
        /// parent leaves it unchanged, unlike Unity's world-space position.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform != null)
                {
                    parentTransform.children.Remove(this);
                }
                parentTransform = value;
                if (value != null)
                {
                    value.children.Add(this);
                }
            }
        }
    }

    /// <summary>
    /// Runs the engine's side of a frame: the messages, by reflection on the private methods the
    /// scripts declare, as Unity calls them. An exception in one is logged and the frame goes on.
    /// </summary>
    public static class Engine
    {
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        internal static void Send(Object target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            string key = type.FullName + "." + message;
            MethodInfo method;
            if (!messages.TryGetValue(key, out method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            return method;
        }

        private static MonoBehaviour[] Running()
        {
            return Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToArray();
        }

        /// <summary>Start once before a script's first Update, then Update and LateUpdate.</summary>
        public static void Update()
        {
            foreach (MonoBehaviour behaviour in Running())
            {
                if (Started(behaviour)) Send(behaviour, "Update");
            }
            foreach (MonoBehaviour behaviour in Running())
            {
                if (Started(behaviour)) Send(behaviour, "LateUpdate");
            }
        }

        private static bool Started(MonoBehaviour behaviour)
        {
            if (behaviour == null)
            {
                return false;
            }
            if (!behaviour.started)
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            return behaviour != null;
        }

        /// <summary>OnGUI of every running script, for the current Event.</summary>
        public static void OnGUI()
        {
            foreach (MonoBehaviour behaviour in Running())
            {
                if (behaviour != null && behaviour.started) Send(behaviour, "OnGUI");
            }
        }

        /// <summary>A scene load destroys every object not kept by DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().ToArray())
            {
                if (!gameObject.keptOnLoad && (gameObject.transform.parent == null))
                {
                    Object.Destroy(gameObject);
                }
            }
        }

        /// <summary>Destroys everything: the end of a run.</summary>
        public static void Shutdown()
        {
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().ToArray())
            {
                Object.Destroy(gameObject);
            }
            Object.Live.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine(exception); }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
        /// <summary>
        /// Equals deltaTime, as if the time scale were always one; Unity keeps the two apart and
        /// lets neither be set.
        /// </summary>
        public static float unscaledDeltaTime { get { return deltaTime; } }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed defaults rather than the window's real size as Unity reports it.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string rather than the running Unity version.
        /// </summary>
        public static string unityVersion { get { return "stand-in"; } }
    }

    public static class SystemInfo
    {
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
        /// <summary>
        /// Zero memory and a fixed device name, where Unity reports the machine's hardware.
        /// </summary>
        public static int systemMemorySize { get { return 0; } }
        public static string graphicsDeviceName { get { return "None"; } }
        public static int graphicsMemorySize { get { return 0; } }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().ToArray();
        }
    }
}
