// Stand-in for the Unity engine (not rebuilt): only the members ParseModule and its start call.
// Components live in one scene list, and MonoBehaviour.RunFrame, called by the start, is the frame
// loop that runs the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        protected static readonly List<Object> Scene = new List<Object>();

        public string name;

        public static T FindObjectOfType<T>() where T : Object
        {
            return Scene.OfType<T>().FirstOrDefault();
        }

        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }
    }

    public class GameObject : Object
    {
        /// <summary>
        /// Adds the component to the scene and calls its Awake, as Unity does.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            Scene.Add(component);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
                awake.Invoke(component, null);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        private static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();

        /// <summary>
        /// Runs the coroutine up to its first yield at once; RunFrame resumes it.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (Step(routine))
                Coroutines.Add(routine);
        }

        /// <summary>
        /// One frame: resumes each coroutine started before this frame, unless it waits on a WWW
        /// that is not done. Coroutines started during the frame wait for the next one.
        /// </summary>
        public static void RunFrame()
        {
            foreach (IEnumerator routine in Coroutines.ToArray())
            {
                WWW request = routine.Current as WWW;
                if ((request == null || request.isDone) && !Step(routine))
                    Coroutines.Remove(routine);
            }
        }

        /// <summary>
        /// An exception ends the coroutine and is logged, as in Unity.
        /// </summary>
        private static bool Step(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    /// <summary>
    /// Set by the start: the game folder, which holds Resources/, and the save folder.
    /// </summary>
    public static class Application
    {
        public static string dataPath;
        public static string persistentDataPath;
    }

    public static class Resources
    {
        /// <summary>
        /// Reads &lt;dataPath&gt;/Resources/&lt;path&gt;.&lt;any extension&gt; as a TextAsset; null when there is none.
        /// </summary>
        public static Object Load(string path)
        {
            string folder = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path));
            string file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            return file == null ? null : new TextAsset { name = Path.GetFileName(path), bytes = File.ReadAllBytes(file) };
        }
    }

    public class TextAsset : Object
    {
        public byte[] bytes;

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }
    }

    public class Texture2D : Object
    {
    }
}
