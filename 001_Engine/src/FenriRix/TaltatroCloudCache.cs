/*
 * Reads, writes and deletes string values in a remote key-value cache over REST, using one URL per
 * URL-encoded key. Each operation comes in three forms. A blocking call sends the request and
 * parses the JSON reply. An InBackground variant runs that call on the background dispatcher and
 * posts the callback to the caller's dispatcher. A Coroutine variant waits for that callback.
 * Failures come back as TaltatroError codes, not exceptions.
 */
using System.Collections;
using System.Text;
using SimpleJson;

namespace FenriRix
{
	/// <summary>
	/// API class of TaltatroCloudCache.
	/// </summary>
	public class TaltatroCloudCache
	{
		private TaltatroCloudCache()
		{
		}

		/// <summary>
		/// Callback shape for the asynchronous variants: get passes the cached string, while set
		/// and remove pass whether the final error is OK; each also passes that error.
		/// </summary>
		public delegate void TaltatroCloudCacheDelegate<T> (T res, TaltatroError error);

		public static string get(string key, TaltatroError error)
		{
			// Transport errors go into this private object so the request still works when the
			// caller passes a null error; its state is copied out only on failure.
			TaltatroError innerError = new TaltatroError (TaltatroError.OK, null);
			if (key == null || key.Length == 0) {
				if (error != null)
					error.Code = TaltatroError.INVALID_PARAMETER;
				return "";
			}

			StringBuilder url = new StringBuilder();
			url.AppendFormat ("{0}/{1}", TaltatroRESTfulAPIDefinition.DROICLOUDCACHE, Utils.URLEncode (key));

			// This is a GET with no body; callServer records transport failures in innerError and
			// returns the reply text.
			string ret = RemoteServiceHelper.callServer (url.ToString (), TaltatroRESTfulAPIDefinition.GET, null, innerError, TaltatroDefinition.DEFAULT_TIMEOUT);
			if (innerError != null && !innerError.isOk ()) {
				TaltatroLog.e(innerError.ToString());
				if (error != null)
					error.copy(innerError);
				return "";
			}
			if (ret == null) {
				TaltatroLog.e("There is no return value");
				return "";
			}

			// The reply must be a JSON object whose Code field holds the result code. The caller's
			// error receives that code even when it is OK, and on any other code a further reply
			// field is appended to AppendedMessage.
			int code = TaltatroError.OK;
			string result = "";
			object obj = null;
			if (!SimpleJson.SimpleJson.TryDeserializeObject(ret, out obj)
				|| !(obj is JsonObject)) {
				if(error!=null){
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = "string to json object failed";
				}
				return "";
			}
			JsonObject retObject = (JsonObject)obj;
			code = retObject.getInt ("Code");
			if(error!=null){
				error.Code = code;
				if(code != TaltatroError.OK)
					error.AppendedMessage = "Ticket:" + retObject.getString ("Ticket");
			}

			// Result is read only when Code equals TaltatroError.OK: a reply with that code and a
			// Result of "abc" returns "abc", while any other code returns the empty string.
			if (code == TaltatroError.OK) {
				result = retObject.getString ("Result");
			}

			return result;
		}
		
		public static TaltatroError getInBackground(string key, TaltatroCloudCacheDelegate<string> callback)
		{
			TaltatroError error = new TaltatroError (TaltatroError.OK, "");
			
			// Keys must be 1 to 32 characters long. A 33-character key returns INVALID_PARAMETER
			// at once, no work is queued and the callback is never called.
			if (key == null || key.Length == 0 || key.Length > 32) {
				error = new TaltatroError(TaltatroError.INVALID_PARAMETER, null);
				return error;
			}
			
			// The caller's dispatcher is captured here, before queuing, so the callback is posted
			// back to the thread that called this method rather than run on the background thread.
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			TaltatroTaskDispatcher threadDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher ("TaltatroBackgroundThreadName");

			threadDispatcher.enqueueTask (delegate() {
				//run in background thread
				TaltatroError e = new TaltatroError(TaltatroError.OK, "");
				// Runs the blocking get with a fresh error so its outcome reaches the callback;
				// the value returned by getInBackground itself reflects only the key check.
				string res = get(key, e);
				
				currentDispatcher.enqueueTask(delegate() {
					//run in target dispatcher thread
					if (callback != null) {
						callback(res, e);
					}
				});

			});

			return error;
		}
		
		public static IEnumerator getCoroutine(string key, TaltatroCloudCacheDelegate<string> userCallback)
		{
			TaltatroCoroutine.Status<string> status = new TaltatroCoroutine.Status<string>();
			// Records the outcome in status; the WaitForEnd yielded below is given this same
			// status object to wait on.
			TaltatroCloudCacheDelegate<string> callback = delegate(string dRes, TaltatroError err) {
				status.isDone = true;
				status.res = dRes;
				status.error = err;
			};
			
			TaltatroError error = getInBackground (key, callback);
			// When validation fails, getInBackground queues nothing, so the callback is invoked
			// here directly; otherwise status would never be marked done.
			if (!error.isOk ())
				callback ("", error);
			
			yield return new TaltatroCoroutine.WaitForEnd<string> (status);
			
			// userCallback runs only after the wait, with the result and error stored by the local
			// callback.
			if (userCallback != null)
				userCallback (status.res, status.error);
		}

		public static TaltatroError set(string key, string value)
		{
			TaltatroError error = new TaltatroError (TaltatroError.OK, "");
			if (key == null || key.Length == 0 || key.Length > 32) {
				error.Code = TaltatroError.INVALID_PARAMETER;
				return error;
			}
			// The value may be empty but not null or longer than 1024 characters; the key is
			// checked first, and both checks give INVALID_PARAMETER.
			if (value == null || value.Length > 1024) {
				error.Code = TaltatroError.INVALID_PARAMETER;
				return error;
			}

			StringBuilder url = new StringBuilder();
			url.AppendFormat("{0}/{1}", TaltatroRESTfulAPIDefinition.DROICLOUDCACHE, Utils.URLEncode(key));

			// A PUT sends value as the body. The same error object is filled by callServer and
			// returned, so a transport failure comes back as callServer left it.
			string ret = RemoteServiceHelper.callServer (url.ToString (), TaltatroRESTfulAPIDefinition.PUT, value, error, TaltatroDefinition.DEFAULT_TIMEOUT);
			if (error != null && !error.isOk ()) {
				TaltatroLog.e(error.ToString());
				return error;
			}
			if (ret == null) {
				TaltatroLog.e("There is no return value");
				return error;
			}
			
			int code = TaltatroError.OK;
			object obj = null;
			if (!SimpleJson.SimpleJson.TryDeserializeObject(ret, out obj)
			    || !(obj is JsonObject)) {
				error = new TaltatroError(TaltatroError.ERROR, "string to json object failed");
				return error;	
			}
			JsonObject retObject = (JsonObject)obj;
			code = retObject.getInt ("Code");

			error.Code = code;
			if (code != TaltatroError.OK)
				error.AppendedMessage = "Ticket:" + retObject.getString ("Ticket");
			
			return error;
		}


		public static TaltatroError setInBackground(string key, string value, TaltatroCloudCacheDelegate<bool> callback)
		{
			TaltatroError error = new TaltatroError (TaltatroError.OK, "");

			// Only the key is checked before queuing; the value limits are enforced when set runs
			// on the background thread, and any rejection reaches the callback as its error.
			if (key == null || key.Length == 0 || key.Length > 32) {
				error = new TaltatroError(TaltatroError.INVALID_PARAMETER, null);
				return error;
			}

			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			TaltatroTaskDispatcher threadDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher ("TaltatroBackgroundThreadName");
            
			threadDispatcher.enqueueTask (delegate() {
				//run in background thread
                TaltatroError e = set(key, value);

				currentDispatcher.enqueueTask(delegate() {
					//run in target dispatcher thread
					if (callback != null) {
						// The bool result is just e.isOk(), so a false value always arrives
						// together with the error that explains it.
						callback(e.isOk(), e);
					}
				});
            	
			});
            
			return error;
		}
		
		public static IEnumerator setCoroutine(string key, string val, TaltatroCloudCacheDelegate<bool> userCallback)
		{
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroCloudCacheDelegate<bool> callback = delegate(bool dRes, TaltatroError err) {
				status.isDone = true;
				status.res = dRes;
				status.error = err;
			};

			TaltatroError error = setInBackground(key, val, callback);
			if (!error.isOk ())
				callback (false, error);

			yield return new TaltatroCoroutine.WaitForEnd<bool> (status);

			if (userCallback != null)
				userCallback(status.res, status.error);
		}
		
		
		public static TaltatroError remove(string key)
		{
			TaltatroError error = new TaltatroError (TaltatroError.OK, "");
			
			if (key == null || key.Length == 0 || key.Length > 32) {
				error.Code = TaltatroError.INVALID_PARAMETER;
				return error;
			}
			
			StringBuilder url = new StringBuilder();
			url.AppendFormat("{0}/{1}", TaltatroRESTfulAPIDefinition.DROICLOUDCACHE, Utils.URLEncode(key));
			
			string ret = RemoteServiceHelper.callServer (url.ToString (), TaltatroRESTfulAPIDefinition.DELETE, null, error, TaltatroDefinition.DEFAULT_TIMEOUT);
			if (error != null && !error.isOk ()) {
				TaltatroLog.e(error.ToString());
				return error;
			}
			if (ret == null) {
				TaltatroLog.e("There is no return value");
				return error;
			}
			
			int code = TaltatroError.OK;
			object obj = null;
			if (!SimpleJson.SimpleJson.TryDeserializeObject(ret, out obj)
			    || !(obj is JsonObject)) {
				error = new TaltatroError(TaltatroError.ERROR, "string to json object failed");
				return error;	
			}
			JsonObject retObject = (JsonObject)obj;
			code = retObject.getInt ("Code");
			
			error.Code = code;
			if (code != TaltatroError.OK)
				error.AppendedMessage = "Ticket:" + retObject.getString ("Ticket");
			
			return error;
		}
		
		
		public static TaltatroError removeInBackground(string key, TaltatroCloudCacheDelegate<bool> callback)
		{
			TaltatroError error = new TaltatroError (TaltatroError.OK, "");
			
			if (key == null || key.Length == 0 || key.Length > 32) {
				error.Code = TaltatroError.INVALID_PARAMETER;
				return error;
			}
			
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			TaltatroTaskDispatcher threadDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher ("TaltatroBackgroundThreadName");
			
			threadDispatcher.enqueueTask (delegate() {
				//run in background thread
				TaltatroError e = remove(key);
				
				currentDispatcher.enqueueTask(delegate() {
					//run in target dispatcher thread
					if (callback != null) {
						callback(e.isOk(), e);
					}
				});
				
			});
			
			return error;
		}
		
		public static IEnumerator removeCoroutine(string key, TaltatroCloudCacheDelegate<bool> userCallback)
		{
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroCloudCacheDelegate<bool> callback = delegate(bool dRes, TaltatroError err) {
				status.isDone = true;
				status.res = dRes;
				status.error = err;
			};
			
			TaltatroError error = removeInBackground (key, callback);
			if (!error.isOk ())
				callback (false, error);
			
			yield return new TaltatroCoroutine.WaitForEnd<bool> (status);
			
			if (userCallback != null)
				userCallback(status.res, status.error);
		}

		
	}
}
