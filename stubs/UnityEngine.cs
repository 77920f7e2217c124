// Stand-in for Unity's UnityEngine, which is not on these machines: a plain replacement with only
// the members that the scripts in src/ and the example host call, enough to run them. Player is
// the stand-in's own player loop, which the host drives frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1;
        }

        public static Color white
        {
            get { return new Color(1, 1, 1); }
        }

        public static Color black
        {
            get { return new Color(0, 0, 0); }
        }
    }

    public class Object
    {
        public string name;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        internal List<Transform> trlistChildren = new List<Transform>();

        public void SetParent(Transform trParent)
        {
            parent = trParent;
            trParent.trlistChildren.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator ieRoutine)
        {
            Player.StartCoroutine(ieRoutine);
        }
    }

    public class GameObject : Object
    {
        private bool bActive = true;
        private List<Component> complistAll = new List<Component>();

        public GameObject(string sName)
        {
            name = sName;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public bool activeInHierarchy
        {
            get { return bActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool bValue)
        {
            bActive = bValue;
        }

        // Serialized strings that the scene leaves unset come out as "", as Unity's serializer gives them.
        public T AddComponent<T>() where T : Component, new()
        {
            T comp = new T();
            comp.gameObject = this;
            complistAll.Add(comp);
            foreach (FieldInfo fi in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (fi.FieldType == typeof(string) && (fi.IsPublic || fi.IsDefined(typeof(SerializeField))) && fi.GetValue(comp) == null)
                {
                    fi.SetValue(comp, string.Empty);
                }
            }
            if (comp is MonoBehaviour mb)
            {
                Player.mblistScene.Add(mb);
            }
            return comp;
        }

        public T GetComponent<T>()
        {
            foreach (Component comp in complistAll)
            {
                if (comp is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        // Depth first, the object itself first; as in Unity, only active objects are searched.
        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy)
            {
                return default(T);
            }
            T t = GetComponent<T>();
            for (int i = 0; t == null && i < transform.trlistChildren.Count; i++)
            {
                t = transform.trlistChildren[i].gameObject.GetComponentInChildren<T>();
            }
            return t;
        }
    }

    public class Sprite : Object
    {
    }

    public class TextAsset : Object
    {
        public TextAsset(string sText)
        {
            text = sText;
        }

        public string text { get; private set; }
    }

    public class WaitForSeconds
    {
        internal float fSeconds;

        public WaitForSeconds(float fSeconds)
        {
            this.fSeconds = fSeconds;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }
    }

    // No window here: the resolution is only asked for.
    public static class Screen
    {
        public static void SetResolution(int iWidth, int iHeight, bool bFullscreen)
        {
        }
    }

    // The player log goes to standard error.
    public static class Debug
    {
        public static void Log(object oMessage)
        {
            Console.Error.WriteLine(oMessage);
        }
    }

    // The host sets a key press or a click for one frame; Player.Frame clears it.
    public static class Input
    {
        public static bool anyKeyDown;
        public static bool bMouseDown;

        public static bool GetMouseButtonDown(int iButton)
        {
            return iButton == 0 && bMouseDown;
        }
    }

    public static class Application
    {
        public static string sDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ink-novel");

        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(sDataPath);
                return sDataPath;
            }
        }
    }

    public static class JsonUtility
    {
        private static JsonSerializerOptions jsoFields = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object oValue)
        {
            return JsonSerializer.Serialize(oValue, oValue.GetType(), jsoFields);
        }

        public static T FromJson<T>(string sJson)
        {
            return JsonSerializer.Deserialize<T>(sJson, jsoFields);
        }
    }

    /// <summary>
    /// The stand-in's player loop. LoadScene has the host build the scene, then calls Awake and
    /// Start on every script; Frame moves simulated time on by one fixed step and resumes the
    /// coroutines that are due. A coroutine runs at once up to its first yield, and an exception
    /// in one is logged and ends that coroutine alone.
    /// </summary>
    public static class Player
    {
        private const float fFrameTime = 1f / 60f;

        public static Action actBuildScene;
        private static float fTime;

        internal static List<MonoBehaviour> mblistScene = new List<MonoBehaviour>();
        private static List<KeyValuePair<IEnumerator, float>> kvlistRoutines = new List<KeyValuePair<IEnumerator, float>>();
        private static bool bLoadPending;

        public static List<IEnumerator> Routines()
        {
            return kvlistRoutines.ConvertAll(kv => kv.Key);
        }

        public static void LoadScene()
        {
            bLoadPending = false;
            kvlistRoutines.Clear();
            mblistScene.Clear();
            actBuildScene();

            List<MonoBehaviour> mblistNew = new List<MonoBehaviour>(mblistScene);
            foreach (string sMessage in new[] { "Awake", "Start" })
            {
                foreach (MonoBehaviour mb in mblistNew)
                {
                    mb.GetType().GetMethod(sMessage, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(mb, null);
                }
            }
        }

        // Unity loads the scene later; here it is built anew at the end of the frame.
        internal static void LoadSceneAsync()
        {
            bLoadPending = true;
        }

        public static void Frame()
        {
            fTime += fFrameTime;
            foreach (KeyValuePair<IEnumerator, float> kv in kvlistRoutines.ToArray())
            {
                if (fTime >= kv.Value)
                {
                    kvlistRoutines.Remove(kv);
                    Step(kv.Key);
                }
            }

            Input.anyKeyDown = false;
            Input.bMouseDown = false;
            if (bLoadPending)
            {
                LoadScene();
            }
        }

        internal static void StartCoroutine(IEnumerator ieRoutine)
        {
            Step(ieRoutine);
        }

        // Runs the coroutine to its next yield and keeps it until then: the next frame after
        // null, or until that much simulated time has passed after WaitForSeconds.
        private static void Step(IEnumerator ieRoutine)
        {
            try
            {
                if (!ieRoutine.MoveNext())
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.Log(e);
                return;
            }

            WaitForSeconds wfs = ieRoutine.Current as WaitForSeconds;
            kvlistRoutines.Add(new KeyValuePair<IEnumerator, float>(ieRoutine, wfs == null ? 0 : fTime + wfs.fSeconds));
        }
    }
}
