// Stand-in for the Unity engine, which is not rebuilt here: UnityEngine and UnityEngine.UI with only the members that
// the game, SimplePool and the example call. A scene is the list of GameObjects made since the host cleared it; the host
// (example/Program.cs) sends the messages, sets Time, Input and the PlayerPrefs file, and reads Application.quitCalled.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.scene.Where(gameObject => gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
        }

        /// <summary>
        /// The clone keeps the original's name and parent and gets a memberwise copy of only the
        /// original's own components, without children. Unity instead adds "(Clone)" to the name,
        /// puts the clone at the root and copies the whole hierarchy.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = new GameObject(original.name);
            copy.components.Clear();
            foreach (Component component in original.components)
            {
                Component componentCopy = (Component)component.MemberwiseClone();
                componentCopy.gameObject = copy;
                copy.components.Add(componentCopy);
            }
            copy.transform = copy.GetComponent<Transform>();
            copy.SetActive(original.activeSelf);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static List<GameObject> scene = new List<GameObject>();
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene.Add(this);
            // Every new object gets a RectTransform here, unlike Unity, which gives a plain
            // Transform to an object made with new GameObject.
            transform = AddComponent<RectTransform>();
        }

        public Transform transform { get; internal set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            // Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
            // behaviours.
            activeSelf = value;
        }

        // Calls the method of that name, public or not, on every MonoBehaviour of this object.
        public void SendMessage(string methodName, object value = null)
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // When no behaviour has the method, this stub does nothing, unlike Unity, whose
                // default options log an error.
                method?.Invoke(behaviour, value == null ? null : new[] { value });
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Quaternion rotation;

        public Vector3 position
        {
            // Adds parent positions only, unlike Unity, which also applies the parents' rotation
            // and scale.
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            this.parent = parent;
            if (worldPositionStays)
            {
                position = worldPosition;
            }
        }

        // Siblings draw in scene order: the last one is on top.
        public void SetAsLastSibling()
        {
            // Moves the object to the end of the whole scene list, unlike Unity, which reorders it
            // only among its parent's children.
            GameObject.scene.Remove(gameObject);
            GameObject.scene.Add(gameObject);
        }
    }

    // Anchors and pivot at the centre of the parent.
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 offsetMin => (Vector2)localPosition - sizeDelta / 2;
        public Vector2 offsetMax => (Vector2)localPosition + sizeDelta / 2;
    }

    public class Canvas : Component
    {
    }

    public class Camera : Component
    {
        public int pixelWidth;
        public int pixelHeight;

        /// <summary>
        /// Returns the first active camera, unlike Unity, which looks for a camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();

        // The screen's centre looks at the canvas origin, one pixel to one canvas unit.
        public Ray ScreenPointToRay(Vector3 position)
        {
            return new Ray { origin = new Vector3(position.x - pixelWidth / 2f, position.y - pixelHeight / 2f, 0) };
        }
    }

    public struct Ray
    {
        public Vector3 origin;
    }

    public static class Physics2D
    {
        /// <summary>
        /// distance, collider offset and transform scale are ignored here, and the first box in
        /// scene order wins, unlike Unity, which uses all three.
        /// </summary>
        public static RaycastHit2D GetRayIntersection(Ray ray, float distance)
        {
            foreach (BoxCollider2D collider in Object.FindObjectsOfType<BoxCollider2D>())
            {
                Vector3 centre = collider.transform.position;
                if (System.Math.Abs(ray.origin.x - centre.x) <= collider.size.x / 2 && System.Math.Abs(ray.origin.y - centre.y) <= collider.size.y / 2)
                {
                    return new RaycastHit2D { collider = collider };
                }
            }
            return new RaycastHit2D();
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;

        public static implicit operator bool(RaycastHit2D hit)
        {
            return hit.collider != null;
        }
    }

    public class Collider2D : Component
    {
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size;
    }

    // The host fills touches and heldKeys for one frame and empties them after it.
    public static class Input
    {
        public static List<Touch> touches = new List<Touch>();
        public static HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();

        public static int touchCount => touches.Count;
        public static bool anyKey => heldKeys.Count > 0;

        public static Touch GetTouch(int index)
        {
            return touches[index];
        }

        public static bool GetKey(KeyCode key)
        {
            return heldKeys.Contains(key);
        }
    }

    public struct Touch
    {
        public TouchPhase phase;
        public Vector2 position;
    }

    public enum TouchPhase
    {
        Ended
    }

    public enum KeyCode
    {
        Escape,
        Space
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
    }

    public static class Random
    {
        private static System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return random.Next(minInclusive, maxExclusive);
        }
    }

    // Kept as key=value lines in the file that the host names with Load.
    public static class PlayerPrefs
    {
        private static string path;
        private static Dictionary<string, int> values = new Dictionary<string, int>();

        public static void Load(string path)
        {
            PlayerPrefs.path = path;
            values = File.Exists(path)
                ? File.ReadAllLines(path).Select(line => line.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]))
                : new Dictionary<string, int>();
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return values.TryGetValue(key, out int value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            values[key] = value;
        }

        public static void Save()
        {
            File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    public enum RuntimePlatform
    {
        Android
    }

    public static class Application
    {
        public static bool quitCalled;

        // This stands in for the Android player, whose back key arrives as KeyCode.Escape.
        public static RuntimePlatform platform => RuntimePlatform.Android;

        public static void Quit()
        {
            // Only sets a flag for the host to read; Unity closes the player.
            quitCalled = true;
        }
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

        public static Color red => new Color(1, 0, 0, 1);
        public static Color white => new Color(1, 1, 1, 1);
    }

    public class Sprite : Object
    {
    }

    // The device's speaker is standard output: a sound that is heard writes a line.
    public class AudioSource : Component
    {
        public float volume = 1;

        public void Play()
        {
            if (volume > 0)
            {
                System.Console.WriteLine("(the effect sound plays)");
            }
        }
    }

    public struct Quaternion
    {
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);

        public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDistanceDelta)
        {
            Vector2 toTarget = target - current;
            float distance = (float)System.Math.Sqrt(toTarget.x * toTarget.x + toTarget.y * toTarget.y);
            return distance <= maxDistanceDelta ? target : current + toTarget / (distance / maxDistanceDelta);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text;
        public Color color = Color.white;
    }

    public class Image : Component
    {
        public Sprite sprite;
    }
}
