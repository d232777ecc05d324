/*
 * Models a group with a name, member user ids and child group ids; list edits mark the object
 * dirty only when they actually change something. fetchRelation does a blocking GET by group name
 * and overwrites this object with the first group returned. fetchRelationInBackground runs
 * fetchRelation on a named dispatcher and posts the result back to the caller's dispatcher.
 * fetchRelationCoroutine wraps that in a status object a coroutine can wait on. Static helpers
 * fetch the ids of the groups that contain a given user or group.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace FenriRix
{
	// 群组权限
	[TaltatroObjectName("_Group")]
	public sealed class TaltatroGroup : TaltatroObject
	{
		/// <summary>
		/// Becomes true only after fetchRelation succeeds; nothing resets it.
		/// </summary>
		private bool mIsReady = false;

		[TaltatroExpose]
		public string Name;

		/// <summary>
		/// Child group ids stored as strings; getGroupIdList casts every element to string.
		/// </summary>
		[TaltatroExpose]
		public ArrayList Groups;

		[TaltatroExpose]
		public ArrayList Users;

		// 初始化群组名称
		public TaltatroGroup(string name) 
		{
			// Assigns through GroupName, which stores the value into the exposed Name field that
			// is serialized and used in fetch URLs.
			GroupName = name;
			Users = new ArrayList();
			Groups = new ArrayList();

		}

		public TaltatroGroup()
		{
            GroupName = null;
			Users = new ArrayList();
			Groups = new ArrayList();
        }

		// 获得当前群组名称
		public string GroupName
		{
			set{
				Name = value;
			}
			get{
				return Name;
			}
		}

		public string[] getUserIdList()
		{
			// ToArray(typeof(string)) throws InvalidCastException if any element is not a string.
			return (string[])Users.ToArray (typeof(string));		
		}

		public string[] getGroupIdList()
		{
			return (string[])Groups.ToArray (typeof(string));		
		}

		// 群组中新增用户
		public bool addUser(string userId)
		{
			// A duplicate id returns false and leaves the dirty flag alone, so only a real change
			// marks the body dirty.
			if (Users.Contains (userId)) {
				return false;
			} else {
				Users.Add (userId);
				setBodyDirtyFlag (true);
				return true;
			}
		}

		// 群组中移除用户
		public void removeUser(string userId)
		{
			// An absent id returns quietly without setting the dirty flag.
			if(!Users.Contains(userId)){
				return;
			}
			Users.Remove(userId);
			setBodyDirtyFlag (true);
		}

		// 群组中新增子群组
		public bool addGroup(string groupId)
		{
			if (Groups.Contains (groupId)) {
				return false;		
			} else {
				Groups.Add (groupId);
				setBodyDirtyFlag (true);
				return true;
			}		
		}

		public void removeGroup(string groupId)
		{
			if(!Groups.Contains(groupId)){
				return;
			}
			Groups.Remove(groupId);
			setBodyDirtyFlag (true);
		}

		public bool isReady()
		{
			return mIsReady;
		}

		public TaltatroError fetchRelation()
		{
			// This is a blocking network call, so it is refused on the main thread with
			// OPERATION_NOT_ALLOWED_IN_MAINTHREAD.
			if (TaltatroCore.isInMainThread ()) {
				return new TaltatroError (TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);
			}
			TaltatroError error = new TaltatroError ();

			// Looks the group up by name: a group named "g1" gives "{GROUPS}/g1?name=true".
			string url = string.Format ("{0}/{1}?name=true", TaltatroRESTfulAPIDefinition.GROUPS, GroupName);
			string retStr = RemoteServiceHelper.callServer (url, "GET", null, error, TaltatroDefinition.DEFAULT_TIMEOUT);
			if (!error.isOk ()) {
				return error;	
			}

			try {
				// A bad cast or a malformed reply throws here and is caught below, which turns it
				// into an ERROR carrying the exception text.
				SimpleJson.JsonObject retJson = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject (retStr);

				int code = retJson.getInt ("Code");
				if (code != TaltatroError.OK) {
					return new TaltatroError (code, "Fetch relation fail.");
				}
		
				// 服务器返回的是一个group数组
				SimpleJson.JsonArray retArray = (SimpleJson.JsonArray)retJson ["Result"];
				if (retArray.Count == 0) {
					return new TaltatroError(TaltatroError.ERROR, "group "+Name+" not found");

				}
		
				// Only the first group in the result array is used.
				SimpleJson.JsonObject result = (SimpleJson.JsonObject)retArray [0];

				// 转换成对象
				TaltatroGroup retObj = TaltatroObject.fromJson<TaltatroGroup> (result);
				if (retObj == null) {
					return new TaltatroError (TaltatroError.ERROR, "Covert json to obj fail.");
				}

				// Overwrites this object, lists included, with the fetched group before marking it
				// ready.
				copyFrom (retObj);		

				mIsReady = true;
			} catch (Exception ex) {
				TaltatroLog.log ("Exception in fetch relation " + ex.ToString ());
				return new TaltatroError (TaltatroError.ERROR, ex.ToString ());
			}
			return new TaltatroError ();		
		}

		public string fetchRelationInBackground(TaltatroObject.TaltatroObjectDelegate<bool> callback)
		{
			// generate taskId for this request, just use guid
			string taskId = Guid.NewGuid ().ToString ();
			
			// userCallback will be call in main thread.
			TaltatroTaskDispatcher dispatcher = TaltatroTaskDispatcher.GetTaskDispatcher ("TaltatroBackgroundThreadName");
			// Captured on the calling thread so the callback later runs on the caller's dispatcher
			// rather than the background one.
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			dispatcher.enqueueTask (delegate() {
				TaltatroError err = fetchRelation();
				
				
				// Although callback can be null, user may still get OK/error via the status of task.
				if (callback != null) {
					// Need to invoke callback in main thread.
					currentDispatcher.enqueueTask (delegate() {
						callback.Invoke(err.isOk(), err);
					});
				}			
			}, 0, taskId);
			
			// Returned at once; it is also the name the background task was queued under.
			return taskId;
		}

		// Run fetch in a coroutine.
		public System.Collections.IEnumerator fetchRelationCoroutine(TaltatroObject.TaltatroObjectDelegate<bool> userCallback)
		{
			// Create a status object.
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			// Create our own callback
			TaltatroObject.TaltatroObjectDelegate<bool> callback = delegate(bool res, TaltatroError err) {
				// Runs on the dispatcher captured in fetchRelationInBackground and fills in the
				// status object that WaitForEnd is given.
				status.isDone = true;
				status.res = res;
				status.error = err;
			};

			// Run request in background thread.
			fetchRelationInBackground(callback);
			// Wait for the end of background request.
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			// Check the error code and pass it back to user.
			if (userCallback != null)
				userCallback(status.res, status.error);
		}

		/// <summary>
		/// The error argument may be null; when it is given, it receives
		/// OPERATION_NOT_ALLOWED_IN_MAINTHREAD, the call's error, the server code, or OK on
		/// success. The method returns null on every failure.
		/// </summary>
		private static List<string> getGroupIdsByObjectId(int type, string objectId, TaltatroError error)
		{			
			if (TaltatroCore.isInMainThread ()) {
				if (error!=null)
					error.Code = TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD;
				return null;
			}
			
			// type 0 selects the users endpoint and any other value the groups endpoint: user "u1"
			// gives "{USERS}/u1/parent".
			string url = string.Format("{0}/{1}/parent", (type == 0)?TaltatroRESTfulAPIDefinition.USERS : TaltatroRESTfulAPIDefinition.GROUPS, objectId);
			TaltatroError e = new TaltatroError ();
			string retStr = RemoteServiceHelper.callServer (url, "GET", null, e, TaltatroDefinition.DEFAULT_TIMEOUT);
			if (!e.isOk ()) {
				if (error != null)
					error.copy(e);
				return null;
			}

			SimpleJson.JsonObject retJson = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject (retStr);

			int code = retJson.getInt ("Code");
			if (code != TaltatroError.OK) {
				if (error != null)
				{
					error.Code = code;
					error.AppendedMessage = "get parent groups fail.";
				}
				return null;
			}

			SimpleJson.JsonArray groupArray = (SimpleJson.JsonArray)retJson ["Result"];
			List<string> retArray = new List<string>(groupArray.Count);
			foreach (object one in groupArray) {
				// Each Result entry is cast to string as one group id.
				retArray.Add((string)one);
			}
			
			if (error != null)
			{
				error.Code = TaltatroError.OK;
			}

			return retArray;
		}

		public static List<string> getGroupIdsByUserObjectId(string objectId, TaltatroError error)
		{
			return getGroupIdsByObjectId(0, objectId, error);
		}

		public static List<string> getGroupIdsByGroupObjectId(string objectId, TaltatroError error)
		{
			return getGroupIdsByObjectId(1, objectId, error);
		}

		protected override void copyFrom(TaltatroObject obj)
		{
			// A non-group object is logged and ignored, so its base fields are not copied either.
			if (!(obj is TaltatroGroup)) {
				TaltatroLog.log ("copy fail. the obj is not group.");
				return;
			}

			base.copyFrom (obj);

			TaltatroGroup group = (TaltatroGroup)obj;
			Name = group.Name;
			// Takes the other group's lists by reference, not as copies.
			Users = group.Users;
			Groups = group.Groups;
		}

		public TaltatroError saveEventually(){
			// Always returns an error because groups have no deferred save.
			return new TaltatroError(TaltatroError.ERROR, "Do not support saveEventually for TaltatroGroup");
		}
	}
}
