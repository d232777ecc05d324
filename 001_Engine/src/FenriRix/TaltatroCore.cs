/*
 * Sets up the SDK once per application id and tears it down again. initializeCore checks the id,
 * starts persistent settings, the task dispatchers and the file cache, registers the built-in
 * object classes, and queues a device-id fetch on the background dispatcher. deinitCore stops the
 * dispatchers and the local database, then clears the initialized flag so setup can run again.
 * getDeviceId blocks a caller that is not on the main thread until a main-thread coroutine has
 * requested the id.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

namespace FenriRix
{
	public class TaltatroCore
	{
		internal static object deviceIdLocker = new object();

		public static bool initializeCore (string applicationId)
		{
            
			// The id must be exactly 40 characters long. This check runs before the initialized
			// test, so a wrong-length id returns false even after a successful setup.
			if (applicationId.Length != 40) {
				TaltatroLog.e ("wrong applicationId");
				return false;
			}

			if(mInitialized)
				return true;

#pragma warning disable 0168
			_unusedMethod ();
#pragma warning restore 0168

			// checkAppId takes no argument, so the id is stored first and set back to null if the
			// check fails, leaving the core uninitialized.
			TaltatroCore.applicationId = applicationId;
			if (!Utils.checkAppId ()) {
				TaltatroCore.applicationId = null;
				return false;
			}
			mInitialized = true;

			ApplicationPath = UnityEngine.Application.persistentDataPath;

			TaltatroPersistSettings.instance ();
            
			TaltatroTaskDispatcher.init ();

			TaltatroFileCacheManager.sharedInstance ();

			TaltatroObject.registerCustomClass (typeof(TaltatroUser));
			TaltatroObject.registerCustomClass (typeof(TaltatroGroup));
			TaltatroObject.registerCustomClass (typeof(TaltatroResultObject));
			TaltatroObject.registerCustomClass (typeof(TaltatroRestfulObject));
			TaltatroObject.registerCustomClass (typeof(TaltatroFile));

			// Only in the editor, a game object that survives scene loads is created; its
			// OnDestroy calls deinitCore, so destroying it releases the dispatchers and the
			// database.
			if (UnityEngine.Application.isEditor) {
				UnityEngine.GameObject gameObj = new UnityEngine.GameObject ("FenriRixReleaser");
				gameObj.AddComponent<FenriRixReleaser> ();
				UnityEngine.Object.DontDestroyOnLoad (gameObj);
			}

			TaltatroTaskDispatcher.TaltatroTaskDelegate task = delegate() {
				getDeviceId ();
			};
			TaltatroTaskDispatcher.GetTaskDispatcher ("TaltatroBackgroundThreadName").enqueueTask (task);

			TaltatroLog.d ("TaltatroBaaS Unity3D SDK initializing. Version:" + getVersion());

			return true;
		}

		public static void deinitCore ()
		{
			TaltatroLog.d ("deinitCore begin >>>");
            
			TaltatroTaskDispatcher.deinit ();

			LocalStorageDBHelper.destroy();

			TaltatroLog.d ("<<< deinitCore end");

			mInitialized = false;
		}

		public static string getVersion ()
		{
			return typeof(TaltatroCore).Assembly.GetName ().Version.ToString ();
		}

		public static string applicationId{
			get;
			internal set;
		}

		internal static string getDeviceId ()
		{
			if (ApplicationPath == null)
				return null;
			string ret = TaltatroPersistSettings.instance ().getString (TaltatroPersistSettings.KEY_DEVICE_ID);
			if (ret == null || ret.Length == 0) {
				//device id may not be ready
				TaltatroTaskDispatcher mainDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher ("MainThread");
				TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();

				TaltatroTaskDispatcher.TaltatroTaskDelegate currentTask = delegate() {
					UnityEngine.MonoBehaviour mono = mainDispatcher.GetMainThreadPumper ();
					mono.StartCoroutine (getDevicId_internal ());
				};

				if (mainDispatcher != currentDispatcher) {
					// The task is queued while this thread holds the lock, and Wait releases the
					// lock. The coroutine's PulseAll needs the same lock, so it cannot run before
					// this thread is waiting. On the main thread nothing waits, and the stored
					// value is simply read again, possibly still empty.
					lock (deviceIdLocker) {
						mainDispatcher.enqueueTask (currentTask, 0, DEVICE_TASK_NAME);
						Monitor.Wait (deviceIdLocker);
					}
				}
                
				ret = TaltatroPersistSettings.instance ().getString (TaltatroPersistSettings.KEY_DEVICE_ID);
			}
			return ret;
		}

		private static IEnumerator getDevicId_internal ()
		{
			TaltatroError error = new TaltatroError ();
			// After updateUid finishes, any background callers waiting in getDeviceId are woken to
			// re-read the stored id.
			yield return TaltatroHttp.instance ().updateUid (error);
			lock (deviceIdLocker) {
				Monitor.PulseAll(deviceIdLocker);
			}
		}

		private static readonly string DEVICE_TASK_NAME = "device_task";

		private const string KEY_INSTALLATION_ID = "KEY_INSTALLATION_ID";
		private static string mInstallationId;
		/// <summary>
		/// The id is loaded once from persistent settings and cached. When none is stored, a new
		/// GUID is generated and saved so later runs reuse it.
		/// </summary>
		public static string InstallationId {
			get {
				if (mInstallationId != null)
					return mInstallationId;
				TaltatroPersistSettings persist = TaltatroPersistSettings.instance ();
				mInstallationId = persist.getString (TaltatroPersistSettings.KEY_INSTALLATION_ID);
				if (mInstallationId == null) {
					mInstallationId = Guid.NewGuid ().ToString ();
					persist.setString (TaltatroPersistSettings.KEY_INSTALLATION_ID, mInstallationId);
				}
				return mInstallationId;
			}
		}

		/// <summary>
		/// True when the current dispatcher is the same instance as the one named MainThread.
		/// </summary>
		public static bool isInMainThread ()
		{
			bool ret = false;
			TaltatroTaskDispatcher mainDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher ("MainThread");
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			if (mainDispatcher == currentDispatcher)
				ret = true;
			return ret;
		}

		public static string ApplicationPath{
			get;
			internal set;
		}

		public static string ChannelName {
			get;
			set;
		}

		private class FenriRixReleaser : UnityEngine.MonoBehaviour
		{
			private void OnDestroy ()
			{
				TaltatroCore.deinitCore ();
			}
		}
        
		private static bool mInitialized = false;

		private TaltatroCore ()
		{
		}
        
		private static void readPresistentData ()
		{
		}
        
		private static void _unusedMethod ()
		{
			KeyValuePair<string,System.Object> pair = new KeyValuePair<string,System.Object> ();
			LinkedList<KeyValuePair<string,System.Object>> linkedList = new LinkedList<KeyValuePair<string,System.Object>> ();
			TaltatroLog.d (pair.ToString ());
			TaltatroLog.d (linkedList.ToString ());
		}

		private static void writePresistentData ()
		{
		}
	}
}
