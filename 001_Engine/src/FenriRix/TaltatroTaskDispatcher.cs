using UnityEngine;
using System;
using System.Threading;
using System.Collections.Generic;

namespace FenriRix
{
/// <summary>
/// Provides a set of run the task in specific task thread qe.  and also support delay task  
/// The feature is same as Parse TaskQueue 
/// 2014-11-26
/// </summary>
public class TaltatroTaskDispatcher //thread controller and task center
{
	public const string MainThreadName = "MainThread";
	public const string BackgroundThreadName = "BackgroundThreadName";
	internal const string TaltatroBackgroundThreadName = "TaltatroBackgroundThreadName";

	private class TaltatroTaskData//Task data for queue
	{
		public TaltatroTaskData(int taskId, TimeSpan interval, TaltatroTaskDelegate func, bool runOnce){
			TaskId = taskId;
			Interval = interval;
			mDelegate = func;
			RunOnce = runOnce;
			Cancelled = false;
			NextTriggerTime = DateTime.UtcNow + interval;
		}
		public void run(){
			if(mDelegate != null)
			{
				mDelegate();
				if(!RunOnce)
				{
					NextTriggerTime = DateTime.UtcNow + Interval;
				}
			}
		}
		public int TaskId{
			get; set;
		}
		public bool RunOnce{
			get; set;
		}
		public bool Cancelled{
			get; set;
		}
		public System.DateTime NextTriggerTime{
			get; set;
		}
		public TimeSpan Interval{
			get; set;
		}
		private TaltatroTaskDelegate mDelegate; 
	}


	private class TaskQueue//a queue to store the task data
	{
		/// <summary>
		/// The comparer never returns 0, so tasks due at the same instant can share a key, and each
		/// new one sorts after those already there. For the same reason no key lookup can ever
		/// match, which is why removal always goes through IndexOfValue.
		/// </summary>
		private SortedList<DateTime, TaltatroTaskData> mmTaskQueue = new SortedList<DateTime, TaltatroTaskData>(Comparer<DateTime>.Create((a, b) => a <= b ? -1 : 1));//mmTask used for calling; equal trigger times keep their order
		private Dictionary<int, TaltatroTaskData> mmIdTaskmappingTable = new Dictionary<int, TaltatroTaskData>();//Because sort list is sorted by key(trigger time), mmTaskid(each task) used for search

		public bool isEmpty(){return mmTaskQueue.Count == 0 ? true : false;}
		public bool hasTask(string taskName)
		{
			int id = taskName.GetHashCode();
			return mmIdTaskmappingTable.ContainsKey(id) ? true : false;
		}
		public bool enqueueTask(TaltatroTaskData task){
			if(mmIdTaskmappingTable.ContainsKey(task.TaskId))//so you can not put two of your task with the same taskid in a queue
			{
				return false;
			}
			mmIdTaskmappingTable.Add(task.TaskId,task);
			mmTaskQueue.Add(task.NextTriggerTime,task);//key trigger time
			return true;
		}
		public int taskCount(){
			return mmTaskQueue.Count;
		}
		public TaltatroTaskData getTask(){
			if(mmIdTaskmappingTable.Count == 0) return null;
			return mmTaskQueue.Values[0];
		}
		public void removeOrRevokeTask(TaltatroTaskData task){
			int i = mmTaskQueue.IndexOfValue(task);
			if(i>=0)
			mmTaskQueue.RemoveAt(i);
			// A repeating task is re-keyed from the moment its run ended. With a 1000 ms interval
			// and a 200 ms run, starts fall about 1200 ms apart. A run-once or cancelled task also
			// leaves the id table, which lets its name be queued again.
			if(! task.RunOnce && !task.Cancelled)
			{
				task.NextTriggerTime = DateTime.UtcNow + task.Interval;
				mmTaskQueue.Add(task.NextTriggerTime,task);
			}else{
				mmIdTaskmappingTable.Remove(task.TaskId);
			}
		}
		public bool killTask(int taskId){
			// Unknown ids count as success. False comes only when the id was registered but its
			// task was no longer in the time-ordered list.
			if(!mmIdTaskmappingTable.ContainsKey(taskId)) return true;
			
			TaltatroTaskData task = mmIdTaskmappingTable[taskId];
			if(task == null) return true;
			task.Cancelled = true;
			mmIdTaskmappingTable.Remove(taskId);
			bool ret = true;
			int i = mmTaskQueue.IndexOfValue(task);
			if(i>=0)
				mmTaskQueue.RemoveAt(i);
			else ret = false;
			return ret;
		}
	}

	private TaskQueue mQueue = new TaskQueue();
	private object mLocker = new object();


	private class MainThreadPumper:MonoBehaviour//This is for the Main thread in the game.  only support Unity now
	{
		public TaltatroTaskDelegate mTaskDispatcher;
		void Update(){
			if(mTaskDispatcher!=null)
				mTaskDispatcher();
		}
		void OnDisable()
		{
		
		}
		void OnEnable() 
		{
		
		}
		void OnDestroy()
		{
			mTaskDispatcher = null;
		}
		
	}

	private static object mTDCSLock = new object();//for TaltatroTaskDispatcher list
	private static Dictionary<int, TaltatroTaskDispatcher> mTDList;//Protect by mTDCSLock.  queue for more than one TaltatroTaskDispatcher
	private static bool mExitThreads = false;
	private Thread mThread = null;
	private MainThreadPumper mMainThreadPumper = null;
	private string mTaskDispatcherName = null;
	private volatile bool mExitThread = false;

	//Called when the application starts.   
	public static void init()
	{
		// Creates the three standard dispatchers. A second call does nothing until deinit() clears
		// the table.
		if(mTDList != null) return;//initialize only once
		mTDList  = new Dictionary<int,TaltatroTaskDispatcher>();
		GetTaskDispatcher(MainThreadName);//for start main thread's TaltatroTaskDispatcher
		GetTaskDispatcher(BackgroundThreadName);
		GetTaskDispatcher(TaltatroBackgroundThreadName);
	}

	public static void deinit()//must be thread safe
	{
		if(mTDList == null) return;
		TaltatroLog.d("Remove all TaltatroTaskDispatcher");
		lock(mTDCSLock)
		{
			foreach(KeyValuePair<int,TaltatroTaskDispatcher> kvp in mTDList)
			{
				TaltatroTaskDispatcher td = kvp.Value;
				td.Dispose();
			}
			mTDList = null;
		}
	}

	public string TaskDispatcherName{
		get{return mTaskDispatcherName;}
	}
	/// <summary>
	/// Run task immediately in this task dispatcher.
	/// <param name="task">The task to be executed.</param>
	/// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
	public bool enqueueTask(TaltatroTaskDelegate task)
	{
		return enqueueTask(task, 0);
	}

	/// <summary>
	/// Run task after delayTimeInMillisecond passed.
	/// <param name="task">The task to be executed.</param>
	/// <param name="delayTimeInMillisecond">The time to delay (milliseconds).</param>
	/// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
	public bool enqueueTask(TaltatroTaskDelegate task, int delayTimeInMillisecond){
		return enqueueTask(task, delayTimeInMillisecond, Guid.NewGuid().ToString());
	}
	/// <summary>
	/// Run task after delayTimeInMillisecond passed.  
	/// (Duplicated task by the same name in the same dispatcher will be ignored.)
	/// <param name="task">The task to be executed.</param>
	/// <param name="delayTimeInMillisecond">The time to delay (milliseconds).</param>	
	/// <param name="taskName">The name of this task.</param>
	/// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
	public bool enqueueTask(TaltatroTaskDelegate task, int delayTimeInMillisecond, string taskName){
		
		// Tasks are identified by the hash code of their name. The overloads without a name pass a
		// fresh GUID string, so each of their calls is distinct.
		int taskid = taskName.GetHashCode();
		TaltatroTaskData taskData = new TaltatroTaskData(
			taskid,
			TimeSpan.FromMilliseconds(delayTimeInMillisecond),
			task,
			true);
		
		
		return enqueueTask(taskName,taskData);
	}

	/// <summary>
	/// Run task after intervalInMillisecond passed every time.
	/// <param name="task">The task to be executed.</param>
	/// <param name="intervalInMillisecond">The time between invocations (milliseconds).</param>
	/// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
	public bool enqueueTimerTask(TaltatroTaskDelegate task, int intervalInMillisecond)
	{
		return enqueueTimerTask(task, intervalInMillisecond, Guid.NewGuid().ToString());
	}

	/// <summary>
	/// Run task after intervalInMillisecond passed every time.
	/// <param name="task">The task to be executed.</param>
	/// <param name="intervalInMillisecond">The time between invocations (milliseconds).</param>
	/// <param name="taskName">The name of this task.</param>
	/// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
	public bool enqueueTimerTask(TaltatroTaskDelegate task, int intervalInMillisecond, string taskName){
		
		// The first run comes one full interval after enqueueing, not immediately.
		int taskid = taskName.GetHashCode();
		TaltatroTaskData taskData = new TaltatroTaskData(
			taskid,
			TimeSpan.FromMilliseconds(intervalInMillisecond),
			task,
			false);
		return enqueueTask(taskName,taskData);
	}

	/// <summary>
	/// Remove the task by taskName in this dispatcher
	/// <param name="taskName">The name of the task.</param>
	/// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
	public bool killTask(string taskName){
		int taskid = taskName.GetHashCode();
		bool ret = false;
		lock(mQueue){
			ret = mQueue.killTask(taskid);
		}
		lock(mLocker){
			Monitor.PulseAll(mLocker);
		}
		return ret;
	}

	/// <summary>
	/// check the task queue to see if the task exists or not
	/// <param name="taskName">The name of the task</param>
	/// <returns></returns>
	public bool hasTask(string taskName){
		lock(mQueue){
			return mQueue.hasTask(taskName);
		}
	}



	private bool enqueueTask(string taskName, TaltatroTaskData task)
	{
		if (hasTask(taskName)) 
		{
			return false;
		}

		bool ret = false;
		lock(mQueue)
		{
			// The queue also rejects an id that is already present, so a name queued by another
			// thread after the hasTask check still yields false.
			ret = mQueue.enqueueTask(task);//insert into queue
		}
		lock(mLocker)
		{
			Monitor.PulseAll(mLocker);//wake up threadLoop
		}
		return ret;
	}

	public static TaltatroTaskDispatcher GetTaskDispatcher(string name){
		if(mTDList == null) return null;
		TaltatroTaskDispatcher td = null;
		lock(mTDCSLock)
		{
			// Dispatchers are keyed by the hash code of their name, and a name seen for the first
			// time creates and starts a new dispatcher. Returns null before init() or after
			// deinit().
			if(!mTDList.ContainsKey(name.GetHashCode()))
			{
				td = new TaltatroTaskDispatcher(name);
				mTDList.Add(name.GetHashCode(), td);
			}else
				mTDList.TryGetValue(name.GetHashCode(), out td);
		}
		return td;
	}

	//Return the TaltatroTaskDispatcher instance where the method is called from.
	public static TaltatroTaskDispatcher currentTaskDispatcher()
	{
		return mCurrentDispatcher;
	}
	//current TaltatroTaskDispatcher in the thread
	[ThreadStatic]
	private static TaltatroTaskDispatcher mCurrentDispatcher = null;

	//Created by TaltatroSDK GetTaskDispatcher
	private TaltatroTaskDispatcher(){}
	
	private TaltatroTaskDispatcher(string threadName){
		mTaskDispatcherName = threadName;
		mExitThread = false;
		if(mTaskDispatcherName == MainThreadName)
		{
			GameObject mainThreadGO = new GameObject("TaltatroMainTaskDispatcher");
			// The thread-static current dispatcher is set on whichever thread runs this
			// constructor. The main dispatcher, and with it init(), therefore has to be created on
			// the Unity main thread.
			mCurrentDispatcher = this;
			mMainThreadPumper = mainThreadGO.AddComponent<MainThreadPumper>();
			GameObject.DontDestroyOnLoad(mainThreadGO);					  
			mMainThreadPumper.mTaskDispatcher =()=>{threadLoopForMainThread(mMainThreadPumper);};//call in update

		}else{

			lock(mLocker){
				mThread = new Thread(() => 
	                 {
						Thread.CurrentThread.Name = threadName;
						lock(mLocker){
							Monitor.PulseAll(mLocker);
						}
						bool continueLoop = true;
						do{
							try {
								threadLoop();
							}catch (Exception e) {
								Debug.Log("The exception is " + e.ToString());
							}
							// If an exception escapes threadLoop, the loop is started again unless
							// this dispatcher or all dispatchers are exiting.
							continueLoop = !mExitThread && !mExitThreads;
							
						}while(continueLoop);
					} );
				mThread.Start();
				// Waiting inside the lock keeps the constructor from returning until the new
				// thread has named itself. The thread's PulseAll needs this lock, which Wait
				// releases, so the pulse cannot come before the wait.
				Monitor.Wait(mLocker);
			}
		}
	}
	

	public delegate void TaltatroTaskDelegate();

	//For Main Thread.  Called in Update function in Unity MonoBehavior
	private void threadLoopForMainThread(MainThreadPumper pumper){
		if(mExitThread||mExitThreads) return;
		TaltatroTaskData task = null;
		// At most one due task runs per Update frame; any other task that is already due waits for
		// later frames.
		if(mQueue.isEmpty()) //pop the tasks which are scheduled to be executed next
		{
		
		}else {
			lock(mQueue){
				task = mQueue.getTask();
			}
			TimeSpan waitTime = task.NextTriggerTime - DateTime.UtcNow;
			if(waitTime.TotalMilliseconds>0)
			{
				return;//for main thread, don't delay the update calling
			}
			if(!task.Cancelled){
				try{
					task.run();
				}catch (Exception e) {
					TaltatroLog.log(e.ToString());
				}
			}
			lock(mQueue){
				mQueue.removeOrRevokeTask(task);//put back to task queue if needed
			}
			
		}
	}
	
	//For Background threads.
	private void threadLoop()
	{
		mCurrentDispatcher = this;// indicates The task dispatcher own this thread
		try{
			while(!mExitThread && !mExitThreads){
				
				TaltatroTaskData task = null;
				do{

					lock(mLocker) {
						if (mQueue.isEmpty()) {
							Monitor.Wait(mLocker);
						}else {
							lock(mQueue){
								task = mQueue.getTask();
							}
							if(task == null) continue;
							TimeSpan waitTime = task.NextTriggerTime - DateTime.UtcNow;//milliseconds, total milliseconds should not less than 0
							if(waitTime.TotalMilliseconds < 0)//break as soon as the task is waiting for the waitime time
							{
								break;
							}
							// Sleeps until the head task is due. enqueueTask and killTask pulse
							// this lock, so a new or removed head task is re-examined at once.
							Monitor.Wait(mLocker, waitTime);
						}
					}
				}while(!mExitThread && !mExitThreads);


				// Once exit is requested, the task just fetched is not run.
				if(mExitThread || mExitThreads)
				{
					break;
				}
				if(!task.Cancelled){
					try{
						task.run();
					}catch (Exception e) {
						TaltatroLog.log(e.ToString());
					}
				}
				lock(mQueue){
					mQueue.removeOrRevokeTask(task);//put back to task queue if needed
				}

			}

		}catch(Exception e)
		{
			TaltatroLog.log(e.ToString());
		}
	}
	
	//As destructor of this dispatcher
	private void Dispose(){
		mExitThread = true;
		if(mThread!=null){
			lock(mLocker){
				Monitor.PulseAll(mLocker);
			}
			// Gives the thread five seconds to leave its loop before aborting it.
			if(!mThread.Join(5000))
			{
				TaltatroLog.d("Wait timeout. Name is "+mTaskDispatcherName+", Prepare to abort thread");
				mThread.Abort();
			}
			mThread = null;
		}
		if(mMainThreadPumper!=null){
			mMainThreadPumper.mTaskDispatcher = null;
			GameObject.Destroy(mMainThreadPumper.gameObject);
			mMainThreadPumper = null;
		}
	}

	internal MonoBehaviour GetMainThreadPumper(){
		return mMainThreadPumper;
	}
}

}
