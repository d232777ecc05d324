/*
 * Keeps one process-wide cache of key/value preferences as a JSON object, first loaded from
 * persisted settings and later replaced from the server. refresh fetches the server copy
 * synchronously, persists it and swaps it in. refreshInBackground and refreshCoroutine wrap
 * refresh so it runs on a background dispatcher and reports back on the caller's dispatcher. The
 * typed getters read the cache through check and return a default when the key is missing or the
 * value won't convert, filling an optional error object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJson;

namespace FenriRix {
	public class TaltatroPreference {

		public delegate void TaltatroPreferenceDelegate<T> (T result, TaltatroError retError);

		private static TaltatroPreference mInstance = null;

		/// <summary>
		/// Creates the single instance on the first call, so persisted preferences are loaded at
		/// that moment and not before.
		/// </summary>
		public static TaltatroPreference instance ()
		{
			if (mInstance == null)
				mInstance = new TaltatroPreference ();
			return mInstance;
		}

		private JsonObject mPreference = null;

		/// <summary>
		/// Starts from an empty object so the cache is non-null even when nothing was persisted
		/// under KEY_PREFERENCE.
		/// </summary>
		private TaltatroPreference ()
		{
			mPreference = new JsonObject ();
			JsonObject preference = TaltatroPersistSettings.instance ().getJsonObject (TaltatroPersistSettings.KEY_PREFERENCE);
			if (preference != null)
				mPreference = preference;
		}

		/// <summary>
		/// Blocks on a GET with a timeout value of 15 * 1000. A transport error, an empty reply or
		/// non-JSON text returns early and leaves the cache untouched. A reply whose Code is not OK
		/// is returned as the error and also leaves the cache as it was.
		/// </summary>
		public TaltatroError refresh ()
		{
			TaltatroError error = new TaltatroError ();
			try {
				string ret = RemoteServiceHelper.callServer (TaltatroRESTfulAPIDefinition.APP_GET_PREFERNCE, TaltatroRESTfulAPIDefinition.GET, null, error, 15 * 1000);
				if (!error.isOk ()) {
					return error;
				}
				if (ret == null) {
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = "There is no return value";
					return error;
				}

				object o = null;
				if (!SimpleJson.SimpleJson.TryDeserializeObject (ret, out o) || !(o is JsonObject)) {
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = "string to json object failed";
					return error;
				}
				JsonObject jobj = (JsonObject)o;
				error.Code = jobj.getInt ("Code");
				// Only an OK reply replaces the cache. A missing Result becomes an empty object,
				// which clears every key both in memory and in the persisted settings.
				if (error.Code == TaltatroError.OK) {
					JsonObject taltatroPreference = jobj.getJsonObject ("Result");
					if (taltatroPreference == null) {
						taltatroPreference = new JsonObject ();
					}
					TaltatroPersistSettings.instance ().setJsonObject (TaltatroPersistSettings.KEY_PREFERENCE, taltatroPreference);
					mPreference = taltatroPreference;
				}
			} catch (Exception e) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = e.ToString ();
			}
			return error;
		}

		/// <summary>
		/// Runs refresh on the named background dispatcher and posts the callback to the dispatcher
		/// that was current at call time, passing true when the error is OK. Returns whether the
		/// task was queued.
		/// </summary>
		public bool refreshInBackground (TaltatroPreferenceDelegate<bool> callback)
		{
			string taskName = Guid.NewGuid ().ToString ();
			TaltatroTaskDispatcher backgroundDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher ("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			return backgroundDispatcher.enqueueTask (() => {
				TaltatroError error = refresh();
				if ( callback != null) {
					currentDispatcher.enqueueTask(()=>{
						callback(error.isOk(), error);
					});
				}
			}, 0, taskName);
		}

		/// <summary>
		/// The internal callback fills a status object, and WaitForEnd holds the coroutine until it
		/// is done. The user callback then runs after the coroutine resumes, with the same result
		/// and error.
		/// </summary>
		public IEnumerator refreshCoroutine (TaltatroPreferenceDelegate<bool> userCallback)
		{
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool> ();
			TaltatroPreferenceDelegate<bool> callback = (bool res, TaltatroError err) => {
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			refreshInBackground (callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool> (status);
			if (userCallback != null)
				userCallback (status.res, status.error);
		}

		/// <summary>
		/// Returns OK when the key exists, ERROR with a message when the cache is null, and
		/// INVALID_PARAMETER with no message when the key is absent.
		/// </summary>
		private TaltatroError check (string key)
		{
			TaltatroError error = new TaltatroError ();
			if (mPreference == null) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = "local preference is empty, refresh first";
				return error;
			}

			if (!mPreference.ContainsKey (key)) {
				error.Code = TaltatroError.INVALID_PARAMETER;
				return error;
			}
			return error;
		}

		/// <summary>
		/// Returns defaultValue both when check fails and when the stored value can't be read as an
		/// int; in the second case the error carries ERROR and the exception text. The error
		/// argument may be null, and then failures go unreported.
		/// </summary>
		public int getInt (string key, int defaultValue, TaltatroError error)
		{
			TaltatroError tmpError = check (key);
			if (!tmpError.isOk ()) {
				if (error != null)
					error.copy (tmpError);
				return defaultValue;
			}

			try {
				return mPreference.getInt (key);
			} catch (Exception e) {
				tmpError.Code = TaltatroError.ERROR;
				tmpError.AppendedMessage = e.ToString ();
				if (error != null)
					error.copy (tmpError);
				return defaultValue;
			}
		}

		public double getDouble (string key, double defaultValue, TaltatroError error)
		{
			TaltatroError tmpError = check (key);
			if (!tmpError.isOk ()) {
				if (error != null)
					error.copy (tmpError);
				return defaultValue;
			}

			try {
				return mPreference.getDouble (key);
			} catch (Exception e) {
				tmpError.Code = TaltatroError.ERROR;
				tmpError.AppendedMessage = e.ToString ();
				if (error != null)
					error.copy (tmpError);
				return defaultValue;
			}
		}

		public bool getBoolean (string key, bool defaultValue, TaltatroError error)
		{
			TaltatroError tmpError = check (key);
			if (!tmpError.isOk ()) {
				if (error != null)
					error.copy (tmpError);
				return defaultValue;
			}

			try {
				return mPreference.getBool (key);
			} catch (Exception e) {
				tmpError.Code = TaltatroError.ERROR;
				tmpError.AppendedMessage = e.ToString ();
				if (error != null)
					error.copy (tmpError);
				return defaultValue;
			}
		}

		/// <summary>
		/// There is no default here: null comes back on any failure, so only the error object tells
		/// a missing key from a failed conversion.
		/// </summary>
		public string getString (string key, TaltatroError error)
		{
			TaltatroError tmpError = check (key);
			if (!tmpError.isOk ()) {
				if (error != null)
					error.copy (tmpError);
				return null;
			}

			try {
				return mPreference.getString (key);
			} catch (Exception e) {
				tmpError.Code = TaltatroError.ERROR;
				tmpError.AppendedMessage = e.ToString ();
				if (error != null)
					error.copy (tmpError);
				return null;
			}
		}
	}
}
