/*
 * Tracks cached files by object id and md5, keeps the index as JSON in files/fcm.dat under the
 * application path, and evicts entries on a background dispatcher. The singleton's constructor
 * loads the saved index in the background and merges in anything refresh added while the file was
 * being read. refresh and remove update the in-memory list and key map, then queue a delayed save.
 * A repeating checkCacheData timer removes entries idle longer than ExpiredTime days. It then
 * removes the least recently accessed entries until the summed sizes drop below StorageSizeLimit,
 * deleting each file from disk as it goes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace FenriRix
{
	/// <summary>
	/// One cache entry; these exposed fields become the JSON records in the saved index, and size
	/// is what gets summed against StorageSizeLimit.
	/// </summary>
	internal class FCMItemData : TaltatroObject
	{
		[TaltatroExpose] public string md5;
		[TaltatroExpose] public string objId;
		[TaltatroExpose] public string name;
		[TaltatroExpose] public System.DateTime lastAccess;
		[TaltatroExpose] public int size;
		

		public FCMItemData ()
		{
		}
	}


	/// <summary>
	/// Root object written to fcm.dat; cacheData holds the FCMItemData entries that the eviction
	/// pass copies and sorts.
	/// </summary>
	internal class FCItems : TaltatroObject
	{
		[TaltatroExpose] public ArrayList cacheData;

		public FCItems ()
		{
			cacheData = new ArrayList ();
		}
	}
	public class TaltatroFileCacheManager
	{
		#region Const for file cache manager
		/// <summary>
		/// Days without access before an entry expires; isFileLATExpired truncates to whole days
		/// before comparing.
		/// </summary>
		private static int ExpiredTime = 14;
		/// <summary>
		/// 100 * 1024 * 1024 = 104,857,600; size eviction runs when the summed item sizes reach or
		/// exceed this value.
		/// </summary>
		private static int StorageSizeLimit = 100*1024*1024; // refer to Android, init value = 1024*1024*100
		private static string BackgroundThreadName = "FCM_BackgroundThrad";
		#endregion

		/// <summary>
		/// Maps the key "objId-md5" to the same FCMItemData instances held in mCacheData.cacheData,
		/// so the list and the map must always change together.
		/// </summary>
		private Dictionary<string, FCMItemData> mHashMap = new Dictionary<string, FCMItemData> ();
		private FCItems mCacheData;
		private static TaltatroFileCacheManager _sharedInstance = null;

		private TaltatroFileCacheManager ()
		{
			// init with data in disk if any
			TaltatroObject.registerCustomClass (typeof(FCMItemData));
			TaltatroObject.registerCustomClass (typeof(FCItems));

			mCacheData = new FCItems ();
	
			TaltatroTaskDispatcher dispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(BackgroundThreadName);
			// Loading runs on the background dispatcher, so the constructor returns with an empty
			// index and refresh can add entries before the file has been read.
			dispatcher.enqueueTask (delegate() {
				// Use application path to keep consistent with other data files.
				string filePath = Path.Combine(TaltatroCore.ApplicationPath, "files/fcm.dat");
				Directory.CreateDirectory (Path.GetDirectoryName (filePath));
				if (File.Exists (filePath)) {
					string jsonStr = File.ReadAllText (filePath);
					if (jsonStr == null) {
						return;
					}
					FCItems data = TaltatroObject.fromJson<FCItems>(jsonStr);
					if (data != null) {
						// update in memory data
						Dictionary<string, FCMItemData> hashMap = new Dictionary<string, FCMItemData>();
						foreach (FCMItemData item in data.cacheData) {
							// Uses the same key format as refresh: objId "a1" and md5 "ff" give
							// "a1-ff". A file holding two entries with the same key makes Add
							// throw inside the task.
							string key = string.Format("{0}-{1}", item.objId, item.md5);
							hashMap.Add(key, item);
						}
						lock (this)
						{
							// keep what refresh added while the file was read
							foreach (FCMItemData item in mCacheData.cacheData) {
								string key = string.Format("{0}-{1}", item.objId, item.md5);
								// On a key clash the file's entry wins; items that only refresh
								// added are appended after the file's entries.
								if (!hashMap.ContainsKey(key)) {
									hashMap.Add(key, item);
									data.cacheData.Add(item);
								}
							}
							// The list and the map are swapped together under the lock, so readers
							// never see a list from one source and a map from the other.
							mCacheData = data;
							mHashMap = hashMap;
						}
						// check file status
						if (mCacheData.cacheData.Count>0)
							triggerFileState();
					}
				}
			});
		}

		/// <summary>
		/// Synchronized on a static method serializes the calls, so two threads cannot each
		/// construct an instance.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public static TaltatroFileCacheManager sharedInstance()
		{
			if (_sharedInstance == null)
				_sharedInstance = new TaltatroFileCacheManager();
			return _sharedInstance;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void refresh(string md5, string objectId, string name, int size)
		{
			string key = string.Format ("{0}-{1}", objectId, md5);
			// A known key only gets its lastAccess bumped; the size and name recorded the first
			// time are kept.
			if (!mHashMap.ContainsKey (key)) {
				// new item
				FCMItemData item = new FCMItemData ();
				item.lastAccess = System.DateTime.UtcNow;
				item.md5 = md5;
				item.objId = objectId;
				item.size = size;
				item.name = name;

				lock (this)
				{
					mHashMap.Add(key, item);
					mCacheData.cacheData.Add(item);
				}

			} else {
				// update lat
				FCMItemData item = mHashMap [key];
				item.lastAccess = System.DateTime.UtcNow;
			}
			// Every call, whether the key is new or known, queues a save and enqueues the
			// checkCacheData timer again.
			saveCacheData ();
			triggerFileState ();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void remove(string md5, string objectId, string name)
		{
			string key = string.Format ("{0}-{1}", objectId, md5);
			// An unknown key returns before touching the disk, so no file is deleted for it.
			if (!mHashMap.ContainsKey (key))
				return;
			FCMItemData item = mHashMap [key];
			mCacheData.cacheData.Remove (item);
			mHashMap.Remove (key);
			// remove cached file
			string appPath = TaltatroCore.ApplicationPath;
			// The path is rebuilt from the caller's name argument, not from the stored item.name.
			string path = TaltatroFile.generateCachedFileName (name, md5, objectId, false);
			File.Delete (path);
			
			saveCacheData ();
		}

		private void saveCacheData()
		{
			TaltatroTaskDispatcher dispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(BackgroundThreadName);
			// Killing the pending task named saveCacheData and queuing a new one under that name
			// lets each call replace a save still waiting out its 2000 delay.
			dispatcher.killTask ("saveCacheData");
			dispatcher.enqueueTask (delegate() {
				FCItems cacheData = new FCItems();
				lock (this)
				{
					// The snapshot is copied under the lock; serialization and the file write then
					// run without holding it.
					cacheData.cacheData = new ArrayList(mCacheData.cacheData);
				}
				// get json str 
				string jsonStr = cacheData.ToJsonString();
				if (jsonStr == null)
					return;
				// write to file
				// Use application path to keep consistent with other data files.
				string filePath = Path.Combine(TaltatroCore.ApplicationPath, "files/fcm.dat");
				Directory.CreateDirectory (Path.GetDirectoryName (filePath));
				File.WriteAllText (filePath, jsonStr);
			}, 2000, "saveCacheData");
		}

		private void triggerFileState()
		{
			// An empty cache has nothing to check, so no timer is started.
			if (mCacheData == null  || mCacheData.cacheData.Count == 0)
				return;

			TaltatroTaskDispatcher dispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(BackgroundThreadName);
			// Runs checkCacheData on a 60000 interval and kills its own timer once eviction leaves
			// the cache empty.
			dispatcher.enqueueTimerTask (delegate() {
				checkCacheData();
				if (mCacheData == null || mCacheData.cacheData.Count == 0)
					dispatcher.killTask("checkCacheData");
			}, 60000, "checkCacheData");
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void checkCacheData()
		{

			// check expired
			ArrayList itemsNeedRemove = new ArrayList ();
			long totalSize = 0;
		
			// Iterates a copy because removeItems changes mCacheData.cacheData.
			ArrayList items = new ArrayList (mCacheData.cacheData);
			foreach (FCMItemData item in items) {
				if (isFileLATExpired (item)) {
					itemsNeedRemove.Add (item);
				}
				else
					totalSize += item.size;
			}

			removeItems (itemsNeedRemove);

			// totalSize already leaves out the expired items; a total strictly below the limit
			// means no size eviction is needed.
			if (totalSize < StorageSizeLimit)
				return;
		
			// still exceed, sort by date
			itemsNeedRemove.Clear();
			ArrayList itemsForRemove = new ArrayList (mCacheData.cacheData);
			// Sorts oldest lastAccess first. For example, with a 100 MiB limit and a 110 MiB
			// total, dropping a 6 MiB oldest entry leaves 104 MiB, dropping a 5 MiB next entry
			// leaves 99 MiB, and the loop stops.
			itemsForRemove.Sort (new DateTimeComparer ());
			foreach (FCMItemData item in itemsForRemove) {
				if (totalSize < StorageSizeLimit)
				{
					break;
				}
				itemsNeedRemove.Add (item);
				totalSize -= item.size;
			
			}

			if (itemsNeedRemove.Count > 0)
				removeItems (itemsNeedRemove);

		}
		
		private bool  isFileLATExpired(FCMItemData item)
		{	
			// TotalDays is truncated: 14.9 days gives 14 and the entry is kept, while 15.2 days
			// gives 15 > 14 and the entry expires.
			int interval = (int)(System.DateTime.UtcNow - item.lastAccess).TotalDays;
			if (interval > ExpiredTime)
				return true;
			return false;
		}


		private void removeItems(ArrayList items)
		{
			if (items.Count == 0)
				return;
			foreach (FCMItemData item in items) {
				string key = string.Format ("{0}-{1}", item.objId, item.md5);
				lock(this)
				{
					mCacheData.cacheData.Remove(item);
					mHashMap.Remove (key);
				}
				
				// remove file
				string path = TaltatroFile.generateCachedFileName (item.name, item.md5, item.objId, false);
				File.Delete (path);
			}
			// Saves once after the whole batch rather than once per item.
			saveCacheData ();
		}

		public class DateTimeComparer : IComparer
		{
			/// <summary>
			/// Orders ascending by lastAccess; both arguments must be FCMItemData.
			/// </summary>
			int IComparer.Compare(object i1, object i2)
		    {
		        FCMItemData c1 = i1 as FCMItemData;
		        FCMItemData c2 = i2 as FCMItemData;
		        return c1.lastAccess.CompareTo(c2.lastAccess);
		    }
		}

	}
}
