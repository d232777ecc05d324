/*
 * Exercises the SDK's startup, its task dispatchers and task chains, the query builder, multimap
 * cloning and the byte round trip, all through the UnityMain host thread. The constructor makes
 * sure the SDK has been started once on that thread. Tests that need a main-thread callback do
 * their setup inside UnityMain.OnMain, which keeps the main thread running frames until the test's
 * done flag turns true. Purely background tests wait on the test thread with SpinWait, and
 * counters bumped from several threads go through Interlocked and Volatile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using FenriRix;
using Xunit;

public class SdkTests
{
	/// <summary>
	/// Init is guarded, so only the first test instance starts the host thread and initializes the
	/// SDK; every later instance reuses that state.
	/// </summary>
	public SdkTests()
	{
		UnityMain.Init();
	}

	[Fact]
	public void InitializeCoreRefusesBadIdsAndPersistsTheDeviceAndInstallationIds()
	{
		// During Init, an id one character short (39 of AppId's 40) and one with a leading dash
		// must both have been refused before the full id was accepted.
		Assert.True(UnityMain.Refused39);
		Assert.True(UnityMain.RefusedDash);
		Assert.True(UnityMain.Started);
		Assert.Equal(UnityMain.AppId, TaltatroCore.applicationId);
		// Sync makes the call here on the test thread while the main thread keeps running frames
		// alongside it.
		string deviceId = UnityMain.Sync(() => TaltatroCore.getDeviceId());
		string installationId = TaltatroCore.InstallationId;
		Assert.Equal(UnityEngine.SystemInfo.deviceUniqueIdentifier, deviceId);
		// Both ids must have been written into the settings file under the host's data path.
		string settings = File.ReadAllText(Path.Combine(UnityMain.DataPath, "taltatro", "dcSDK.dat"));
		Assert.Contains(deviceId, settings);
		Assert.Contains(installationId, settings);
	}

	[Fact]
	public void ADelayedTaskRunsAfterItsDelayAndItsCallbackComesBackOnTheMainThread()
	{
		// enqueued is read before the job is even posted, so the measured gap can only overstate
		// the delay, never understate it.
		DateTime enqueued = DateTime.UtcNow, ran = DateTime.MinValue;
		bool callbackOnMain = false, done = false;
		UnityMain.OnMain(() => {
			// Captured while still on the main thread, so the background task has a handle for
			// posting its callback back there.
			TaltatroTaskDispatcher main = TaltatroTaskDispatcher.currentTaskDispatcher();
			TaltatroTaskDispatcher.GetTaskDispatcher(TaltatroTaskDispatcher.BackgroundThreadName).enqueueTask(() => {
				ran = DateTime.UtcNow;
				main.enqueueTask(() => {
					callbackOnMain = TaltatroCore.isInMainThread();
					done = true;
				});
			}, 200);
		}, () => done);
		Assert.True((ran - enqueued).TotalMilliseconds >= 200);
		Assert.True(callbackOnMain);
	}

	[Fact]
	public void ATimerTaskRepeatsUntilKillTaskStopsIt()
	{
		int count = 0;
		TaltatroTaskDispatcher background = TaltatroTaskDispatcher.GetTaskDispatcher(TaltatroTaskDispatcher.BackgroundThreadName);
		// A second timer under the same name must be refused while the first one is live.
		Assert.True(background.enqueueTimerTask(() => Interlocked.Increment(ref count), 20, "timer"));
		Assert.False(background.enqueueTimerTask(() => { }, 20, "timer"));
		// With a 20 ms period, three ticks take roughly 60 ms; the 5000 ms is only a ceiling.
		SpinWait.SpinUntil(() => Volatile.Read(ref count) >= 3, 5000);
		background.killTask("timer");
		// The pause lets any tick already under way finish before the count is sampled. The later
		// 200 ms, about ten periods, must add no further ticks.
		Thread.Sleep(100);
		int stopped = Volatile.Read(ref count);
		Thread.Sleep(200);
		Assert.True(stopped >= 3);
		Assert.Equal(stopped, Volatile.Read(ref count));
		Assert.False(background.hasTask("timer"));
	}

	[Fact]
	public void ATaskChainRunsInOrderWithItsDelayThenCallsBackOnTheMainThread()
	{
		List<string> steps = new List<string>();
		DateTime first = DateTime.MinValue, last = DateTime.MinValue;
		bool done = false;
		TaltatroTask task = null;
		UnityMain.OnMain(() => {
			// The callback must come after all three steps and on the main thread, even though the
			// chain runs on the background dispatcher; that is why the setup sits inside OnMain.
			task = TaltatroTask.create(() => { steps.Add("one"); first = DateTime.UtcNow; })
				.then(() => steps.Add("two"))
				.delay(250)
				.then(() => { steps.Add("three"); last = DateTime.UtcNow; })
				.callback(() => { steps.Add(TaltatroCore.isInMainThread() ? "callback on main" : "callback elsewhere"); done = true; });
			Assert.True(task.runInBackground(TaltatroTaskDispatcher.BackgroundThreadName));
		}, () => done);
		Assert.Equal(new[] { "one", "two", "three", "callback on main" }, steps);
		// The gap from step one to step three, divided by the 250 ms delay, must lie between 1 and
		// 1.5, that is 250 to 375 ms.
		Assert.InRange((last - first).TotalMilliseconds / 250, 1, 1.5);
		Assert.True(task.isCompleted);
	}

	[Fact]
	public void ManyTasksEnqueuedAtOnceAllRun()
	{
		int ran = 0, taken = 0;
		TaltatroTaskDispatcher background = TaltatroTaskDispatcher.GetTaskDispatcher(TaltatroTaskDispatcher.BackgroundThreadName);
		// Four parallel producers of 5000 enqueues each make 20000 attempts, and taken counts only
		// the accepted ones.
		System.Threading.Tasks.Parallel.For(0, 4, t => {
			for (int i = 0; i < 5000; i++)
				if (background.enqueueTask(() => Interlocked.Increment(ref ran)))
					Interlocked.Increment(ref taken);
		});
		Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref ran) == taken, 10000));
		// Up to ten enqueues may be refused under this load, but every accepted one must run.
		Assert.InRange(taken, 19990, 20000);
	}

	[Fact]
	public void ATaskChainMayRepeatAStepAndAStepThatThrowsEndsIt()
	{
		List<string> steps = new List<string>();
		TaltatroTaskDispatcher.TaltatroTaskDelegate step = () => steps.Add("step");
		// The same delegate appears twice to show that a step can repeat. The throwing third step
		// must end the chain, so the fourth never runs, and the chain still counts as completed.
		TaltatroTask task = TaltatroTask.create(step).then(step).then(() => { throw new InvalidOperationException("fault"); }).then(() => steps.Add("after"));
		Assert.True(task.runInBackground(TaltatroTaskDispatcher.BackgroundThreadName));
		Assert.True(SpinWait.SpinUntil(() => task.isCompleted, 5000));
		Assert.Equal(new[] { "step", "step" }, steps);
	}

	[Fact]
	public void AnInvalidQueryIsRefusedWhenBuiltAndACloneOfItsCommandsStandsAlone()
	{
		// Asking for both local and cloud storage, or an update with nothing else set, must fail
		// when built.
		Assert.Throws<InvalidOperationException>(() => TaltatroQuery.Builder.createBuilder().query("Hand").localStorage().cloudStorage().build());
		Assert.Throws<InvalidOperationException>(() => TaltatroQuery.Builder.createBuilder().update<Hand>().build());
		LinkedListMultimap<string, object> commands = LinkedListMultimap<string, object>.create();
		commands.put("where", 1);
		// Adding to the clone must leave the original with its single entry.
		LinkedListMultimap<string, object>.clone(commands).put("where", 2);
		Assert.Single(commands.get("where"));
	}

	[Fact]
	public void ACancelledTaskChainStopsBeforeItsNextStep()
	{
		List<string> steps = new List<string>();
		TaltatroTask task = TaltatroTask.create(() => steps.Add("one")).delay(300).then(() => steps.Add("two"));
		Assert.True(task.runInBackground(TaltatroTaskDispatcher.BackgroundThreadName));
		// The cancel lands during the 300 ms delay after step one. Sleeping 400 ms afterwards is
		// long enough that step two would have run had the cancel not stopped it.
		SpinWait.SpinUntil(() => steps.Count == 1, 5000);
		Assert.True(task.cancel());
		Assert.True(task.waitTask());
		Thread.Sleep(400);
		Assert.Equal(new[] { "one" }, steps);
		Assert.True(task.isCancelled);
	}

	[Fact]
	public void TheEngineBridgeGivesTheBytesBack()
	{
		byte[] data = Encoding.UTF8.GetBytes("{\"Code\":0}");
		byte[] sealedBytes = Tutil_Unity.aesEncrypt(data);
		Assert.Equal(data, Tutil_Unity.aesDecrypt(sealedBytes));
	}
}
