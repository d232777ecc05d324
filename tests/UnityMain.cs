using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FenriRix;
using UnityEngine;

/// <summary>
/// The host's main thread for the SDK tests: the SDK is initialized on it, and it runs frames while a test waits,
/// as Unity's main thread does.
/// </summary>
static class UnityMain
{
	/// <summary>
	/// The id is 40 characters. Init derives the refused variants from it.
	/// </summary>
	public const string AppId = "0123456789abcdefghijABCDEFGHIJ0123456789";
	/// <summary>
	/// A fresh directory per run keeps settings persisted by earlier runs from being read.
	/// </summary>
	public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
	public static bool Refused39, RefusedDash, Started;
	static readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
	static Thread thread;

	/// <summary>Starts the main thread and initializes the SDK on it, once.</summary>
	public static void Init()
	{
		// Several test classes call Init, so the lock ensures the thread is started and the SDK
		// initialized only once.
		lock (jobs) {
			if (thread != null)
				return;
			// This is set before initializeCore so the SDK writes under DataPath.
			Application.persistentDataPath = DataPath;
			thread = new Thread(() => {
				foreach (Action job in jobs.GetConsumingEnumerable())
					job();
			}) { IsBackground = true, Name = "Unity main" };
			thread.Start();
			OnMain(() => {
				Refused39 = !TaltatroCore.initializeCore(AppId.Substring(1));
				RefusedDash = !TaltatroCore.initializeCore("-" + AppId.Substring(1));
				Started = TaltatroCore.initializeCore(AppId);
			});
		}
	}

	static ManualResetEventSlim post(Action action, Func<bool> done, int timeoutMs, Action<Exception> failed)
	{
		ManualResetEventSlim finished = new ManualResetEventSlim();
		jobs.Add(() => {
			try {
				action();
				Stopwatch watch = Stopwatch.StartNew();
				// Frames advance 0.02 s each until done() holds or the timeout passes.
				while (done != null && !done()) {
					if (watch.ElapsedMilliseconds > timeoutMs)
						throw new TimeoutException("the main thread waited in vain");
					Host.RunFrame(0.02f);
					Thread.Sleep(1);
				}
			} catch (Exception e) {
				// The exception goes back to the caller, and finished is set in every case so the
				// caller never blocks.
				failed(e);
			}
			finished.Set();
		});
		return finished;
	}

	/// <summary>Runs the action on the main thread, then runs frames until done() holds.</summary>
	public static void OnMain(Action action, Func<bool> done = null, int timeoutMs = 30000)
	{
		Exception error = null;
		post(action, done, timeoutMs, e => error = e).Wait();
		if (error != null)
			throw new Exception("on the main thread: " + error.Message, error);
	}

	/// <summary>Runs a synchronous SDK call on this thread while the main thread runs frames.</summary>
	public static T Sync<T>(Func<T> call)
	{
		int over = 0;
		// The posted job does nothing itself. Its wait loop runs frames while the call runs on the
		// test thread.
		ManualResetEventSlim finished = post(() => { }, () => Volatile.Read(ref over) == 1, 60000, e => { });
		try {
			return call();
		} finally {
			// over is set in finally so the frames stop even when the call throws. The wait keeps
			// the next job from starting while this loop runs.
			Volatile.Write(ref over, 1);
			finished.Wait();
		}
	}

	/// <summary>Runs the query from this thread and returns what it found; its error fails the test.</summary>
	public static List<T> Query<T>(FenriRix.TaltatroQuery.Builder builder)
	{
		TaltatroError error = new TaltatroError();
		IList found = Sync(() => builder.build().runQuery(error));
		Xunit.Assert.True(error.isOk(), error.ToString());
		return found.Cast<T>().ToList();
	}

	/// <summary>Starts the coroutine from a script on the main thread and runs frames until it ends.</summary>
	public static void RunCoroutine(IEnumerator routine)
	{
		bool ended = false;
		GameObject go = null;
		OnMain(() => {
			go = new GameObject("test script");
			// A coroutine needs a MonoBehaviour to run it. runToEnd raises the flag once the
			// routine has finished.
			go.AddComponent<Script>().StartCoroutine(runToEnd(routine, () => ended = true));
		}, () => ended);
		OnMain(() => UnityEngine.Object.Destroy(go));
	}

	static IEnumerator runToEnd(IEnumerator routine, Action ended)
	{
		yield return routine;
		ended();
	}

	class Script : MonoBehaviour
	{
	}
}
