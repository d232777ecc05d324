// Stand-in of the Unity engine (not Unity's code): scene objects, components, GUI, time, logging and the
// platform facts the project reads. Only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; }
		internal bool keep;

		public static Object Instantiate(Object original)
		{
			// Only game objects can be cloned here, and a component passed in throws an invalid
			// cast, whereas Unity also instantiates a component by cloning its whole game object.
			GameObject source = (GameObject)original;
			GameObject copy = new GameObject(source.name + "(Clone)");
			copy.active = source.active;
			foreach (Component c in source.components) {
				if (c is Transform) {
					copy.transform.position = ((Transform)c).position;
					copy.transform.rotation = ((Transform)c).rotation;
					continue;
				}
				Component clone = c.Clone();
				clone.gameObject = copy;
				copy.components.Add(clone);
			}
			return copy;
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			GameObject copy = (GameObject)Instantiate(original);
			copy.transform.position = position;
			copy.transform.rotation = rotation;
			return copy;
		}

		public static void Destroy(Object obj)
		{
			GameObject go = obj as GameObject;
			if (go == null) {
				Component c = obj as Component;
				if (c != null)
					lock (Host.Lock) c.gameObject.components.Remove(c);
				return;
			}
			lock (Host.Lock) {
				if (!go.inScene)
					return;
				go.inScene = false;
				Host.scene.Remove(go);
				Host.destroyed.Add(go);
			}
		}

		public static void DontDestroyOnLoad(Object target)
		{
			target.keep = true;
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool inScene;

		public GameObject(string name) : this(name, true)
		{
		}

		internal GameObject(string name, bool inScene)
		{
			this.name = name;
			active = true;
			components.Add(new Transform { gameObject = this });
			if (inScene) {
				this.inScene = true;
				lock (Host.Lock) Host.scene.Add(this);
			}
		}

		public bool active { get; set; }

		public Transform transform { get { return (Transform)components[0]; } }

		public GameObject gameObject { get { return this; } }

		public T AddComponent<T>() where T : Component
		{
			T c = (T)Activator.CreateInstance(typeof(T), true);
			c.gameObject = this;
			lock (Host.Lock) components.Add(c);
			return c;
		}

		public Component GetComponent(Type type)
		{
			lock (Host.Lock) return components.Find(type.IsInstanceOfType);
		}

		public static GameObject Find(string name)
		{
			lock (Host.Lock) return Host.scene.Find(go => go.active && go.name == name);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform { get { return gameObject.transform; } }

		internal Component Clone() { return (Component)MemberwiseClone(); }
	}

	public class Transform : Component
	{
		public Vector3 position { get; set; }
		public Quaternion rotation { get; set; } = Quaternion.identity;
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			Coroutine co = new Coroutine(this, routine);
			if (!co.Step())
				lock (Host.Lock) Host.coroutines.Add(co);
			return co;
		}

		public static void print(object message)
		{
			Debug.Log(message);
		}
	}

	public class TextMesh : Component
	{
		public string text { get; set; }
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public static Quaternion identity { get { return new Quaternion { w = 1 }; } }
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public class Texture2D : Object
	{
	}

	public class GUISkin : Object
	{
	}

	/// <summary>Immediate-mode GUI: nothing is drawn; buttons answer the clicks the host queued.</summary>
	public static class GUI
	{
		public static GUISkin skin { get; set; }

		/// <summary>
		/// Draws nothing and ignores position and text: it returns true only when the host queued a
		/// click for this style, whereas Unity draws the button and returns true on the frame the
		/// user clicks it.
		/// </summary>
		public static bool Button(Rect position, string text, string style)
		{
			return Host.TakeClick(style);
		}

		public static void Label(Rect position, string text, string style)
		{
		}

		public static void Box(Rect position, Texture2D image)
		{
		}

		public static void BeginGroup(Rect position)
		{
		}

		public static void EndGroup()
		{
		}
	}

	public static class Time
	{
		internal static double clock;
		public static float deltaTime { get; internal set; }
	}

	public static class Random
	{
		static readonly System.Random random = new System.Random();

		/// <summary>An int from min (inclusive) to max (exclusive).</summary>
		public static int Range(int min, int max)
		{
			lock (random) return max <= min ? min : random.Next(min, max);
		}
	}

	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogFormat(string format, params object[] args) { Console.WriteLine(format, args); }
		public static void LogWarningFormat(string format, params object[] args) { Console.WriteLine("Warning: " + format, args); }
		public static void LogErrorFormat(string format, params object[] args) { Console.WriteLine("Error: " + format, args); }
	}

	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public class AsyncOperation : YieldInstruction
	{
		internal volatile bool done;
		public bool isDone { get { return done; } }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute
	{
	}

	public enum RuntimePlatform
	{
		OSXEditor, OSXPlayer, WindowsPlayer, OSXDashboardPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer,
		LinuxEditor, PS4, XboxOne, WiiU, tvOS
	}

	public static class Application
	{
		static string dataPath = Path.Combine(Directory.GetCurrentDirectory(), "persistent");

		/// <summary>
		/// Fixed values in this stub, whereas Unity reports the platform actually running and
		/// whether it is the editor.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }

		public static bool isEditor { get { return false; } }

		/// <summary>A folder the host can set; by default persistent/ under the working directory.</summary>
		public static string persistentDataPath { get { return dataPath; } set { dataPath = value; } }
	}

	public static class SystemInfo
	{
		/// <summary>
		/// A new identifier for each process, whereas Unity gives one per device that stays the
		/// same across runs.
		/// </summary>
		static readonly string id = Guid.NewGuid().ToString("N");

		public static string deviceUniqueIdentifier { get { return id; } }
	}

	/// <summary>Java objects exist only on Android; on this platform they are never reached.</summary>
	public class AndroidJavaObject : IDisposable
	{
		public void Call(string methodName, params object[] args) { throw new NotSupportedException("Android only"); }
		public T Call<T>(string methodName, params object[] args) { throw new NotSupportedException("Android only"); }
		public void Dispose() { }
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) { throw new NotSupportedException("Android only"); }
		public T CallStatic<T>(string methodName, params object[] args) { throw new NotSupportedException("Android only"); }
	}
}
