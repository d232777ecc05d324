// Stand-in of the Unity engine (not Unity's code): the host side. The host calls RunFrame on the thread it
// treats as Unity's main thread, queues button clicks, makes prefabs that stay out of the scene, and reads
// which buttons the GUI drew in the last frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class Host
	{
		internal static readonly object Lock = new object();
		internal static readonly List<GameObject> scene = new List<GameObject>();
		internal static readonly List<GameObject> destroyed = new List<GameObject>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<string> clicks = new List<string>();
		internal static List<string> drawing = new List<string>();
		static List<string> drawn = new List<string>();
		internal static int frameCount;

		/// <summary>The styles of the buttons the GUI drew in the last frame.</summary>
		public static IList<string> ButtonsDrawn { get { lock (Lock) return drawn.ToArray(); } }

		/// <summary>How many coroutines are still running.</summary>
		public static int CoroutinesRunning { get { lock (Lock) return coroutines.Count; } }

		/// <summary>Queues a click on the button drawn with this style; the next frame's GUI takes it.</summary>
		public static void Click(string style) { lock (Lock) clicks.Add(style); }

		/// <summary>A game object kept out of the scene, to be cloned with Instantiate.</summary>
		public static GameObject Prefab(string name) { return new GameObject(name, false); }

		/// <summary>Loads an empty scene: only objects marked DontDestroyOnLoad, and their coroutines, stay.</summary>
		public static void Reset()
		{
			lock (Lock) {
				scene.RemoveAll(go => !go.keep);
				coroutines.RemoveAll(co => !co.owner.gameObject.keep);
				destroyed.Clear(); clicks.Clear(); drawn.Clear();
			}
		}

		/// <summary>Runs one frame of deltaTime seconds of game time: Start, Update, OnGUI, coroutines, OnDestroy.</summary>
		public static void RunFrame(float deltaTime)
		{
			Time.deltaTime = deltaTime;
			Time.clock += deltaTime;
			frameCount++;
			foreach (MonoBehaviour mb in Behaviours()) {
				if (!mb.started) {
					mb.started = true;
					Call(mb, "Start");
				}
				if (mb.gameObject.inScene && mb.gameObject.active)
					Call(mb, "Update");
			}
			drawing = new List<string>();
			foreach (MonoBehaviour mb in Behaviours())
				Call(mb, "OnGUI");
			lock (Lock) {
				drawn = drawing;
				clicks.Clear();
			}
			Coroutine[] running;
			lock (Lock) running = coroutines.ToArray();
			foreach (Coroutine co in running) {
				if (co.Step()) {
					lock (Lock) coroutines.Remove(co);
				}
			}
			GameObject[] gone;
			lock (Lock) {
				gone = destroyed.ToArray();
				destroyed.Clear();
			}
			foreach (GameObject go in gone)
				foreach (Component c in go.components.ToArray())
					if (c is MonoBehaviour)
						Call((MonoBehaviour)c, "OnDestroy");
		}

		static List<MonoBehaviour> Behaviours()
		{
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			lock (Lock) {
				foreach (GameObject go in scene)
					if (go.active)
						foreach (Component c in go.components)
							if (c is MonoBehaviour)
								list.Add((MonoBehaviour)c);
			}
			return list;
		}

		internal static void Call(MonoBehaviour mb, string name)
		{
			for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
				MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null) {
					object ret = m.Invoke(mb, null);
					if (ret is IEnumerator)
						mb.StartCoroutine((IEnumerator)ret);
					return;
				}
			}
		}

		internal static bool TakeClick(string style)
		{
			lock (Lock) {
				drawing.Add(style);
				return clicks.Remove(style);
			}
		}
	}

	/// <summary>A running coroutine: a stack of nested enumerators and what the top one waits for.</summary>
	public class Coroutine : YieldInstruction
	{
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		Func<bool> waiting;
		internal bool done;
		internal readonly MonoBehaviour owner;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			stack.Push(routine);
		}

		// Runs until the next wait that is not over; true when the coroutine has ended.
		internal bool Step()
		{
			while (true) {
				if (waiting != null) {
					if (!waiting())
						return false;
					waiting = null;
				}
				if (stack.Count == 0)
					return done = true;
				IEnumerator top = stack.Peek();
				if (!top.MoveNext()) {
					stack.Pop();
					continue;
				}
				object y = top.Current;
				int frame = Host.frameCount;
				if (y is WaitForSeconds) {
					double until = Time.clock + ((WaitForSeconds)y).seconds - 1e-4;
					waiting = () => Time.clock >= until;
				} else if (y is AsyncOperation) {
					AsyncOperation op = (AsyncOperation)y;
					waiting = () => op.isDone;
				} else if (y is Coroutine) {
					Coroutine co = (Coroutine)y;
					waiting = () => co.done;
				} else if (y is IEnumerator) {
					stack.Push((IEnumerator)y);
					continue;
				} else {
					waiting = () => Host.frameCount > frame;
				}
				return false;
			}
		}
	}
}
