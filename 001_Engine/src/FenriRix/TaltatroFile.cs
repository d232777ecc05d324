/*
 * Represents a binary file stored as a remote object and keeps a local disk copy named after its
 * owner id and content MD5. The constructors and the update methods hash the bytes, write the disk
 * copy and mark the content dirty. Saving then PUTs the metadata to the file service and uploads a
 * multipart body to the returned URL, then saves the object fields. Reading checks a weakly held
 * byte array, then the disk copy, then downloads from the first CDN link and checks its MD5.
 * Network calls run as coroutines on the main thread while the calling worker thread blocks on a
 * monitor. Each blocking operation also has a background and a coroutine wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text;
using System.Security.Cryptography;
using SimpleJson;

using UnityEngine;
using UnityEngine.Networking;


namespace FenriRix
{
	/// <summary>
	/// The file body is never an exposed field; only Name, MD5, Size, Fid and the CDN dictionary
	/// travel with the object, and the bytes live on disk or in the weak reference.
	/// </summary>
	[TaltatroObjectName("_File")]
	public class TaltatroFile : TaltatroObject
	{
		//
		// Needed fields
		//
		[TaltatroExpose]
		public string Name { get; internal set; }

		[TaltatroExpose]
		public string MD5 { get; internal set; }

		[TaltatroExpose]
		public int Size { get; internal set; }

		[TaltatroExpose]
		public string Fid { get; internal set; }

		/// <summary>
		/// Switching storage mode marks the content dirty, so the next save handles the bytes again
		/// under the new mode. Setting the same value leaves the flag alone.
		/// </summary>
		public override bool LocalStorage { 
			get { 
				return base.LocalStorage; 
			} 
			set { 
				bool oldValue = base.LocalStorage;
				// The comparison runs before the base setter so that the old value can be read.
				if (oldValue != value)
					mIsContentDirty = true;
				base.LocalStorage = value;
			}
		}
		
		// holds the CDN link, serialized in JSON data
		[TaltatroExpose]
		private Dictionary<string, object> _MongoDmd;
		
		/// <summary>
		/// True when the bytes differ from what was last saved. It makes save upload, makes hasUrl
		/// return false and makes getUrl report "Content dirty".
		/// </summary>
		private bool mIsContentDirty = false;
		/// <summary>
		/// The bytes are held weakly so the collector can free large contents; every reader falls
		/// back to the disk copy when the target is gone.
		/// </summary>
		private WeakReference mWeaklyData = new WeakReference (null);
		/// <summary>
		/// Sent as the upload part's Content-Type and as "Type" in the metadata PUT. It is not an
		/// exposed field, so a loaded object has only the empty value set by the internal
		/// constructor.
		/// </summary>
		private string mMimeType = null;

		//
		// Constructors
		//

		public TaltatroFile (FileStream file)
		{
			// When the stream cannot be read, the object keeps default fields and no cache file is
			// written.
			byte[] data = readDataFromFile (file);
			if (data == null) {
				TaltatroLog.e ("Read from file failed.");
				return;
			}
			put(file.Name, data, null);
		}

		public TaltatroFile (FileStream file, string mimeType)
		{
			byte[] data = readDataFromFile (file);
			if (data == null) {
				TaltatroLog.e ("Read from file failed.");
				return;
			}
			put(file.Name, data, mimeType);
		}

		public TaltatroFile(string name, byte[] data) {
			this.put(name, data, null);
		}

		public TaltatroFile(byte[] data) {
			this.put(null, data, null);
		}

		public TaltatroFile(byte[] data, string mimeType) {
			this.put(null, data, mimeType);
		}

		/// <summary>
		/// Shared by the constructors and update. On null or empty data it only logs and leaves
		/// every field unchanged.
		/// </summary>
		private void put(string name, byte[] data, string mimeType)
		{
			if (data == null || data.Length == 0) {
				TaltatroLog.e("Invalid parameter. data is null");
				return;
			}
			mMimeType = mimeType == null ? "application/octet-stream" : mimeType;

			// Only the last path segment is kept, so "dir/a.png" becomes "a.png". With no name, a
			// name is built from a new GUID.
			Name = name == null ? "TaltatroFile-" + Guid.NewGuid ().ToString () : Path.GetFileName (name);
			Size = data.Length;
			string newMD5 = computeMD5 (data);
			// The dirty flag is set for a first load or for changed content. Passing the same
			// bytes again leaves the flag as it was.
			if (string.IsNullOrEmpty (this.MD5) || newMD5 != this.MD5) {
				if (!string.IsNullOrEmpty (this.MD5)) {
					// Name has already been replaced by this point, so this path combines the
					// current Name with the previous MD5.
					string oldPath = generateCachedFileName (Name, MD5, ObjectId, LocalStorage);
					File.Delete (oldPath);
					if (!LocalStorage)
						TaltatroFileCacheManager.sharedInstance ().remove (MD5, ObjectId, Name);
				}
				mIsContentDirty = true;
			}
			MD5 = newMD5;
			// The weak target is set before the disk write, so get() can return these bytes even
			// if writing the cache file fails.
			mWeaklyData.Target = data;
			writeCachedFile (data);
		}

		//
		// Read file content
		//

		public byte[] get(TaltatroError err)
		{
			// A caller may pass null when it does not need the error details; the local object
			// then receives the result and is discarded.
			if (err == null)
				err = new TaltatroError ();
			err.Code = TaltatroError.OK;
			err.AppendedMessage = "";
			byte[] data = mWeaklyData.Target as byte[];
			if (data != null) {
				TaltatroLog.d ("Return cache value");
				return data;
			}

			// These empty values are what the internal constructor sets, so an object not yet
			// loaded fails here before any disk or network access.
			if (string.IsNullOrEmpty (MD5) || string.IsNullOrEmpty(Name) || Size == 0) {
				err.Code = TaltatroError.INVALID_PARAMETER;
				err.AppendedMessage = "TaltatroFile object field empty.";
				TaltatroLog.d("The error is {0}", err.AppendedMessage);
				return null;
			}

			// getInternal rejects the main thread, so calling get() from the main thread returns
			// null with OPERATION_NOT_ALLOWED_IN_MAINTHREAD unless the weak cache still holds the
			// bytes.
			data = getInternal(false, null, null, err);
			return data;
		}

		void getInBackground(TaltatroObjectDelegate<byte[]> callback)
		{
			getInBackground(callback, null);
		}

		/// <summary>
		/// When already on the background queue, the task runs inline, but the callback is still
		/// queued on the current dispatcher, so it runs later and not before this method returns.
		/// </summary>
		private void getInBackground(TaltatroObjectDelegate<byte[]> callback, TaltatroFileProgress progressCallback)
		{

			string taskId = Guid.NewGuid ().ToString ();
			TaltatroTaskDispatcher backgroundQueue = TaltatroTaskDispatcher.GetTaskDispatcher ("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentQueue = TaltatroTaskDispatcher.currentTaskDispatcher ();
			TaltatroTaskDispatcher.TaltatroTaskDelegate task = delegate () {
				TaltatroError error = new TaltatroError ();
				byte[] data = getInternal (false, null, progressCallback, error);
				if (callback != null) {
					currentQueue.enqueueTask (delegate () {
						callback (data, error);
					});
				}
			};
			
			// sanity check
			if (backgroundQueue == currentQueue) {
				task.Invoke ();
				return;
			}
			
			backgroundQueue.enqueueTask (task, 0, taskId);
		}

		// use for Unity co-routine
		public IEnumerator getCoroutine(TaltatroObjectDelegate<byte[]> userCallback)
		{
			return getCoroutine(userCallback, null);
		}

		public IEnumerator getCoroutine(TaltatroObjectDelegate<byte[]> userCallback, TaltatroFileProgress progressCallback)
		{
			// The status object is the only link between the background callback and this
			// coroutine. The callback fills it, and WaitForEnd is built on it so the coroutine can
			// resume with the result.
			TaltatroCoroutine.Status<byte[]> status = new TaltatroCoroutine.Status<byte[]>();
			
			TaltatroObjectDelegate<byte[]> callback = (byte[] res, TaltatroError err) =>
			{
				status.isDone = true;
				status.res = res;
				status.error = err;
			};

			getInBackground(callback, progressCallback);
			
			yield return new TaltatroCoroutine.WaitForEnd<byte[]>(status);
			
			if (userCallback != null)
				userCallback(status.res, status.error);
		}

		/// <summary>
		/// Returns the bytes from the disk copy or from a download. When needFilePathOnly is true
		/// and the copy is missing, only the CDN link is appended to filePath and null is returned.
		/// On a cache hit, filePath receives the local path instead.
		/// </summary>
		private byte[] getInternal(bool needFilePathOnly, StringBuilder filePath, TaltatroFileProgress progressCallback, TaltatroError error)
		{
			if (error == null)
				error = new TaltatroError ();
			error.Code = TaltatroError.OK;
			error.AppendedMessage = "";
			// Blocks on Monitor.Wait below while main-thread coroutines do the transfer, so
			// running this on the main thread would block the thread that has to pulse it.
			if (TaltatroCore.isInMainThread ()) {
				TaltatroLog.e("Current is in main thread");
				error.Code = TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD;
				return null;
			}

			byte[] data = readFromCachedFile (filePath);
			if (data == null) {
				// Local-storage files have no server copy, so a missing or corrupt cache file is
				// final.
				if (LocalStorage) {
					error.Code = TaltatroError.READ_CACHE_FILE_FAILED;
					error.AppendedMessage = "Read cache file failed.";
					return null;
				}
				ArrayList cdnUrls = getCDNLinks(error);
				// getCDNLinks sets an error and returns an empty list when the server gives no
				// links, so this check covers both a failed call and missing links.
				if (!error.isOk() || cdnUrls == null || cdnUrls.Count == 0) {
					return null;
				}

				string link = cdnUrls[0] as string;

				if (filePath != null)
					filePath.Append (link);

				if (!needFilePathOnly) {
					DataHolder holder= new DataHolder();
					long tickStart = -1;
					NetworkData hookData = new NetworkData();
					object locker = new object();

					// The lock is held while the download is queued and until Monitor.Wait
					// releases it. The coroutine's PulseAll needs the same lock, so it cannot fire
					// before this thread is waiting and the wakeup cannot be lost.
					lock (locker) {
						TaltatroTaskDispatcher mainTaskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("MainThread");
						mainTaskDispatcher.enqueueTask(delegate() {
							TaltatroLog.d("run Download");
							// UnityWebRequest and StartCoroutine must be used on the main thread,
							// so the request is created inside the main-dispatcher task rather
							// than on this worker.
							UnityWebRequest www = UnityWebRequest.Get(link);
							MonoBehaviour monoPumper = mainTaskDispatcher.GetMainThreadPumper();
							tickStart = Utils.GetUTCNowTimeStamp();
							monoPumper.StartCoroutine(downloadData(www, error, locker, holder, hookData));
							monoPumper.StartCoroutine(GetProgress(www, progressCallback, false));
						});

						// Waits up to 1500000 milliseconds. If that expires, execution continues
						// with whatever error and holder the coroutine has set so far.
						Monitor.Wait(locker, 1500000);
					}

					long tickStop = Utils.GetUTCNowTimeStamp();
					// If the main-thread task never ran, tickStart is still -1 and the difference
					// is large, so this is also recorded as a timeout.
					if (((tickStop - tickStart) >= TaltatroDefinition.DEFAULT_TIMEOUT)) {
						hookData.clientStatus = NetworkData.CLIENT_STATUS_TIMEOUT;
					}

					if (error.Code != TaltatroError.OK || holder.target == null)
						TaltatroLog.e(string.Format("Download file failed. Code is {0}, Message is {1}", error.Code, error.AppendedMessage));
					else
					{
						hookData.clientStatus = NetworkData.CLIENT_STATUS_OK;
						data = holder.target as byte[];
						string newMD5 = computeMD5(data);
						// The downloaded bytes must hash to the stored MD5. On a mismatch, data is
						// still returned to the caller, but the error is set and nothing is
						// cached.
						if (newMD5 != MD5)
						{
							hookData.clientStatus = NetworkData.CLIENT_STATUS_CHECKSUM_MISMATCH;
							error.Code = TaltatroError.ERROR;
							error.AppendedMessage = "MD5 doesn't match";
							TaltatroLog.e(error.AppendedMessage);
						}
						else
						{
							writeCachedFile(data);
							mWeaklyData.Target = data;
							TaltatroLog.d ("Download file OK");
							if (!LocalStorage)
								TaltatroFileCacheManager.sharedInstance().refresh(MD5, ObjectId, Name, Size);
						}
					}
					// Network metrics are pushed for every download attempt, whether it succeeded
					// or failed.
					APMHandler.instance().pushCDNData(hookData);
				}
			} else {
				// A cache hit reports completion at once, for example (2048, 2048) for a 2048-byte
				// file, so progress listeners always get a final call.
				if (progressCallback != null)
				{
					progressCallback(Size, Size);
				}
				if (mProgressCallback != null)
				{
					mProgressCallback(Size, Size);
				}
			}
			return data;
		}

		/// <summary>
		/// Runs on the main thread. It fills the metrics and either the holder or the error, then
		/// pulses the monitor that getInternal waits on.
		/// </summary>
		IEnumerator downloadData(UnityWebRequest www, TaltatroError error, object locker, DataHolder holder, NetworkData hookData) {
			hookData.url = www.url;
			hookData.method = www.method;
			long tickStart = Utils.GetUTCNowTimeStamp();
			hookData.issuedTime = tickStart;
			yield return www.Send();
			long tickStop = Utils.GetUTCNowTimeStamp();
			hookData.roundTripTime = tickStop - tickStart;
			hookData.httpStatus = (short)www.responseCode;
			// A download sends no body, so the outgoing size starts at zero and is later set to
			// the received length.
			hookData.outDataSize = 0;

			if (error == null)
				error = new TaltatroError();
			// Only transport failures count as errors. An HTTP error status with a body still
			// fills the holder, and the later MD5 check rejects it.
			if (www.isNetworkError) {
				hookData.httpStatus = -1;
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = www.error;
				holder.target = null;
			} else {
				byte[] data = www.downloadHandler.data;
				holder.target = data;
				error.Code = TaltatroError.OK;
				error.AppendedMessage = "";
				hookData.outDataSize = data.Length;
			}

			// The pulse is sent after every result field is written. The waiting thread therefore
			// reads a complete holder and error once it gets the lock back.
			lock (locker) {
				Monitor.PulseAll (locker);
			}
		}

		/// <summary>
		/// Asks the file service for this object's CDN links. An empty or missing "CDN" array sets
		/// ERROR but still returns an empty list instead of null. Entries that are not strings are
		/// added as null.
		/// </summary>
		ArrayList getCDNLinks(TaltatroError error)
		{
			if (error == null)
				error = new TaltatroError ();

			string path = string.Format("{0}/{1}", TaltatroRESTfulAPIDefinition.FILE_SERVICE, this.ObjectId);
			
			SimpleJson.JsonObject responseObject = RemoteServiceHelper.callServerWithJsonBack (path, TaltatroRESTfulAPIDefinition.GET, "", error, TaltatroDefinition.DEFAULT_TIMEOUT);

			if (!error.isOk ())
				return null;

			SimpleJson.JsonObject result = responseObject.getJsonObject ("Result");
			SimpleJson.JsonArray arr = result ["CDN"] as SimpleJson.JsonArray;
			if (arr == null || arr.Count == 0) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = "There is no CDN link";
				TaltatroLog.d(error.AppendedMessage);
			} else {
				error.Code = TaltatroError.OK;
				error.AppendedMessage = "";
			}

			ArrayList urls = new ArrayList ();
			for (int i = 0; arr != null && i < arr.Count; ++i) {
				string url = arr [i] as string;
				urls.Add (url);
			}

			return urls;
		}

		/// <summary>
		/// When the bytes are neither in memory nor on disk and the content is not dirty,
		/// saveInternal runs with null data and only the object fields are saved.
		/// </summary>
		public override TaltatroError save() {
			byte[] data = mWeaklyData.Target as byte[];
			if (data == null) {
				data = readFromCachedFile(null);
			}
			if ((data == null || data.Length == 0) && mIsContentDirty) {
				// This object is not created by constructor, content empty pseudo error
				return new TaltatroError(TaltatroError.ERROR, "File content empty.");
			}
			return saveInternal(data, null);
		}

		/// <summary>
		/// Returns the queued task id. It returns null when the task ran inline or failed
		/// validation, and for the inline case the callback has already run when this returns.
		/// </summary>
		string saveInBackground(TaltatroObjectDelegate<bool> callback)
		{
			return saveInBackground(callback, null);
		}
		
		public string saveInBackground(TaltatroObjectDelegate<bool> callback, TaltatroFileProgress progressCallback)
		{
			byte[] data = mWeaklyData.Target as byte[];
			if (data == null) {
				data = readFromCachedFile(null);
			}
			// This check fails fast on the calling thread, so the callback gets the error without
			// a trip through the dispatcher.
			if ((data == null || data.Length == 0) && mIsContentDirty) {
				var error = new TaltatroError(TaltatroError.ERROR, "File content empty. ");
				TaltatroLog.e("File content empty.");
				if (callback != null) {
					callback (false, error);
				}
				return null;
			}
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			TaltatroTaskDispatcher.TaltatroTaskDelegate task = delegate() {
				// data is captured before the task is queued, so later changes to the weak cache
				// do not affect what this task uploads.
				TaltatroError error = saveInternal(data, progressCallback);
				if (callback != null) {
					if (currentDispatcher == taskDispatcher)
						callback(error.isOk(), error);
					else {
						currentDispatcher.enqueueTask(delegate() {
							callback(error.isOk(), error);
						});
					}
				}
			};

			string taskId = Guid.NewGuid ().ToString ();
			
			// sanity check
			if (taskDispatcher == currentDispatcher) {
				task.Invoke ();
				return null;
			}
			// The task id is returned only when the dispatcher accepted the task.
			return taskDispatcher.enqueueTask(task, 0, taskId) ? taskId : null;
		}

		// use for Unity co-routine
		public override IEnumerator saveCoroutine(TaltatroObjectDelegate<bool> userCallback) {
			return saveCoroutine(userCallback, null);
		}

		public IEnumerator saveCoroutine(TaltatroObjectDelegate<bool> userCallback, TaltatroFileProgress progressCallback)
		{
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			
			TaltatroObjectDelegate<bool> callback = (bool res, TaltatroError err) =>
			{
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			
			saveInBackground(callback, progressCallback);
			
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			
			if (userCallback != null)
				userCallback(status.res, status.error);
			
		}
		
		/// <summary>
		/// Runs the whole save flow. When the content is dirty and the file is not local, it
		/// reserves an upload with the metadata PUT, uploads the bytes, records Fid and the CDN
		/// link, and then calls base.save so those exposed fields are stored too.
		/// </summary>
		private TaltatroError saveInternal(byte[] data, TaltatroFileProgress progressCallback)
		{
			if (TaltatroCore.isInMainThread ()) {
				// some time consuming operation
				return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);
			}
			
			if ((data == null || data.Length == 0) && mIsContentDirty) {
				return new TaltatroError(TaltatroError.ERROR, "File content empty.");	
			}

			TaltatroError error = new TaltatroError();
			// Clean content skips the upload entirely, so saving again after a successful upload
			// only writes the object fields.
			if (mIsContentDirty)
			{
				if (!LocalStorage)
				{
					var writeJson = new SimpleJson.JsonObject();
					writeJson.Add("Name", Name);
					writeJson.Add("Type", mMimeType);
					writeJson.Add("Size", Size);
					writeJson.Add("MD5", MD5);
					string path = string.Format ("{0}/{1}", TaltatroRESTfulAPIDefinition.FILE_SERVICE, ObjectId);
					string reqStr = SimpleJson.SimpleJson.SerializeObject(writeJson);
					JsonObject responseObject = RemoteServiceHelper.callServerWithJsonBack(path, TaltatroRESTfulAPIDefinition.PUT, reqStr, error, TaltatroDefinition.DEFAULT_TIMEOUT);

					if (!error.isOk ())
						return error;

					// The PUT result supplies the upload URL, a token and an optional session id
					// for the multipart request built on the main thread.
					JsonObject dict = responseObject.getJsonObject("Result");
					string token = dict.getString("Token");
					string uploadUrl = dict.getString("UploadUrl");
					string sessionId = dict.getString("SessionId");
					StringBuilder sbFid = new StringBuilder();
					StringBuilder cdnLink = new StringBuilder();

					TaltatroLog.d(string.Format("token is {0}, uploadUrl is {1}", token, uploadUrl));
					
					long tickStart = -1;
					NetworkData hookData = new NetworkData();
					object locker = new object();
					
					// Uses the same lock-then-Wait handoff as the download path, so UploadData's
					// pulse cannot be missed.
					lock (locker) {
						TaltatroTaskDispatcher mainTaskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("MainThread");
						mainTaskDispatcher.enqueueTask(delegate {
							TaltatroLog.d("run upload");
							// must be run in main thread
							UnityWebRequest www = CreateUploaderWebRequest(data, uploadUrl, token, sessionId);
							MonoBehaviour monoPumper = mainTaskDispatcher.GetMainThreadPumper();
							tickStart = Utils.GetUTCNowTimeStamp();
							monoPumper.StartCoroutine(UploadData(www, locker, error, sbFid, cdnLink, hookData));
							monoPumper.StartCoroutine(GetProgress(www, progressCallback, true));
						});
						
						Monitor.Wait(locker, 1500000);

					}

					long tickStop = Utils.GetUTCNowTimeStamp();
					if (((tickStop - tickStart) >= TaltatroDefinition.DEFAULT_TIMEOUT)) {
						hookData.clientStatus = NetworkData.CLIENT_STATUS_TIMEOUT;
					}

					// Returning here leaves the dirty flag set, so a later save tries the upload
					// again.
					if (error.Code != TaltatroError.OK)
					{
						TaltatroLog.e (string.Format("Upload file failed. Code is {0}, Message is {1}", error.Code, error.AppendedMessage));
						APMHandler.instance().pushCDNData(hookData);
						return error;
					}

					TaltatroLog.d ("Upload file OK");
					Fid = sbFid.ToString();
					string link = cdnLink.ToString();
					// _MongoDmd changes only when the upload response carried a CDN link;
					// otherwise the earlier link, if any, is kept.
					if (!string.IsNullOrEmpty(link)) {
						_MongoDmd = new Dictionary<string, object>() { { "CDN", link } };
					}
					APMHandler.instance().pushCDNData(hookData);

				}
				// Local-storage files also reach this point and are marked clean without any
				// upload.
				mIsContentDirty = false;
			}
			return base.save ();
		}

		/// <summary>
		/// Builds a multipart/form-data body: text parts key, token, x:AppId, x:Id and an optional
		/// x:SessionId, then a file part. The raw bytes sit between the UTF-8 header and the
		/// closing boundary.
		/// </summary>
		UnityWebRequest CreateUploaderWebRequest(byte[] data, string url, string token, string sessionId) {
			string formDataBoundary = CreateFormDataBoundary();

			StringBuilder formData = new StringBuilder();
			formData.AppendLine("--" + formDataBoundary);
			formData.AppendLine("Content-Disposition: form-data; name=\"key\"");
			formData.AppendLine();
			formData.AppendLine(ObjectId);
			formData.AppendLine("--" + formDataBoundary);
			formData.AppendLine("Content-Disposition: form-data; name=\"token\"");
			formData.AppendLine();
			formData.AppendLine(token);
			formData.AppendLine("--" + formDataBoundary);
			formData.AppendLine("Content-Disposition: form-data; name=\"x:AppId\"");
			formData.AppendLine();
			formData.AppendLine(TaltatroCore.applicationId);
			formData.AppendLine("--" + formDataBoundary);
			formData.AppendLine("Content-Disposition: form-data; name=\"x:Id\"");
			formData.AppendLine();
			formData.AppendLine(ObjectId);
			formData.AppendLine("--" + formDataBoundary);
			// The closing boundary line of the previous part is written before this check, so the
			// optional session part reuses it and adds its own.
			if (!string.IsNullOrEmpty(sessionId)) {
				formData.AppendLine("Content-Disposition: form-data; name=\"x:SessionId\"");
				formData.AppendLine();
				formData.AppendLine(sessionId);
				formData.AppendLine("--" + formDataBoundary);
			}
			formData.AppendFormat("Content-Disposition: form-data; name=\"file\"; filename=\"{0}\"", Name);
			formData.AppendLine();

			formData.AppendFormat("Content-Type: {0}", mMimeType == null ? "application/octet-stream" : mMimeType);
			formData.AppendLine();
			formData.AppendLine();
			
			StringBuilder formDataFooter = new StringBuilder();
			formDataFooter.AppendLine();
			formDataFooter.AppendLine("--" + formDataBoundary + "--");
			
			byte[] formDataBytes = Encoding.UTF8.GetBytes(formData.ToString());
			byte[] fileBytes = data;
			byte[] formDataFooterBytes = Encoding.UTF8.GetBytes(formDataFooter.ToString());
			MemoryStream ms = new MemoryStream();
			ms.Write(formDataBytes, 0, formDataBytes.Length);
			ms.Write(fileBytes, 0, fileBytes.Length);
			ms.Write(formDataFooterBytes, 0, formDataFooterBytes.Length);

			// The body is sent as one raw buffer with the boundary given in Content-Type, not
			// through Unity's form helpers.
			UnityWebRequest www = new UnityWebRequest (url, "POST");

			UploadHandler uploader = new UploadHandlerRaw(ms.ToArray());
			www.uploadHandler = uploader;
			www.downloadHandler = new DownloadHandlerBuffer ();

			www.SetRequestHeader ("Content-Type", string.Format("{0}; boundary={1}", "multipart/form-data", formDataBoundary));

			return www;
		}

		/// <summary>
		/// Polls every 0.1 s and turns the fractional progress into a byte position. For Size 2000
		/// and progress 0.25 the position is 500. Callbacks fire only when the position changes,
		/// and a final (Size, Size) is always reported after the loop.
		/// </summary>
		IEnumerator GetProgress(UnityWebRequest www, TaltatroFileProgress progressCallback, bool uploadTask)
		{
			int position = -1;
			while (!www.isDone && !www.isNetworkError)
			{
				var progress = 0f;
				if (uploadTask)
					progress = www.uploadProgress;
				else
					progress = www.downloadProgress;

				int pos = (int)(this.Size * progress);
				if (position != pos)
				{
					position = pos;
					TaltatroLog.d(string.Format(" The progress is {0}/{1}", pos, Size));
					if (progressCallback != null)
					{
						progressCallback(position, Size);
					}
					if (mProgressCallback != null)
					{
						mProgressCallback(position, Size);
					}
				}
				// Leaves as soon as progress reaches one, even if isDone is not yet set.
				if (progress >= 1f)
					break;
				yield return new WaitForSeconds(0.1f);
			}
			if (progressCallback != null)
			{
				progressCallback(Size, Size);
			}
			if (mProgressCallback != null)
			{
				mProgressCallback(Size, Size);
			}
		}

		/// <summary>
		/// Fills sbFid, cdnLink and error from the upload response, then pulses the monitor that
		/// saveInternal waits on. The StringBuilders act as out-parameters across the two threads.
		/// </summary>
		IEnumerator UploadData(UnityWebRequest www, object locker, TaltatroError error, StringBuilder sbFid, StringBuilder cdnLink, NetworkData hookData) {
			error.Code = TaltatroError.OK;
			error.AppendedMessage = "";
			hookData.url = www.url;
			hookData.method = www.method;
			long tickStart = Utils.GetUTCNowTimeStamp();
			hookData.issuedTime = tickStart;
			yield return www.Send();
			long tickStop = Utils.GetUTCNowTimeStamp();
			hookData.roundTripTime = tickStop - tickStart;
			hookData.httpStatus = (short)www.responseCode;
			// Convert.ToInt32 throws on values above int.MaxValue, so an upload over about 2 GB
			// fails here.
			hookData.outDataSize = Convert.ToInt32(www.uploadedBytes);
			if (www.isNetworkError) {
				error.Code = TaltatroError.UPLOAD_FILE_FAILED;
				error.AppendedMessage = www.error;
			} else {
				if (www.downloadHandler != null && www.downloadHandler.data != null)
				{
					string result = System.Text.Encoding.UTF8.GetString(www.downloadHandler.data);
					TaltatroLog.d("The result is " + result);
					object parsed;
					// The response is parsed once. An "error" key takes precedence, then "Code"; a
					// body with neither counts as a failure.
					JsonObject json = SimpleJson.SimpleJson.TryDeserializeObject(result, out parsed) ? parsed as JsonObject : null;
					if (json == null) {
						error.Code = TaltatroError.UPLOAD_FILE_FAILED;
						error.AppendedMessage = "The result from server is not a JSON object";
					} else if (json.ContainsKey("error")) {
						error.Code = TaltatroError.UPLOAD_FILE_FAILED;
						error.AppendedMessage = json.getString("error");
					} else if (json.ContainsKey("Code")) {
						error.Code = json.getInt("Code");
						error.AppendedMessage = "";

						// FId and CDN are read only when the server's own code equals OK; any
						// other code is passed through as the error code.
						if (error.Code == TaltatroError.OK) {
							JsonObject res = json.getJsonObject("Result");
							string fid = res.getString("FId");
							sbFid.Append(fid);
							string link = res.getString("CDN");
							if (link != null)
								cdnLink.Append(link);
						}
					} else {
						error.Code = TaltatroError.UPLOAD_FILE_FAILED;
						error.AppendedMessage = "There is no code in the result from server";
					}
				}
				else
				{
					error.Code = TaltatroError.UPLOAD_FILE_FAILED;
					error.AppendedMessage = "There is no result from server";
				}
			}
			lock (locker) {
				Monitor.PulseAll (locker);
			}
		}

		/// <summary>
		/// The boundary is the MD5 of the current tick count, which keeps it from matching bytes in
		/// the form text.
		/// </summary>
		string CreateFormDataBoundary() {
			string str = System.DateTime.UtcNow.Ticks.ToString();
			return	string.Format("-------FenriRixBoundary{0}", computeMD5(Encoding.ASCII.GetBytes(str)));
		}

		// update
		public TaltatroError update(FileStream file)
		{
			return update(file, null);
		}

		/// <summary>
		/// The stream is read in full on the calling thread before update runs.
		/// </summary>
		public TaltatroError update(FileStream file, string mimeType)
		{
			byte[] data = readDataFromFile (file);
			return update(file.Name, data, mimeType);
		}

		public TaltatroError update(string name, byte[] data)
		{
			return update(name, data, null);
		}

		public TaltatroError update(byte[] data)
		{
			return update(null, data, null);
		}

		public TaltatroError update(byte[] data, string mimeType)
		{
			return update(null, data, mimeType);
		}

		/// <summary>
		/// Deletes the current disk copy, stores the new bytes and saves them. The result is the
		/// save error, so update blocks and fails on the main thread just as save does.
		/// </summary>
		public TaltatroError update(string name, byte[] data, string mimeType)
		{
			if (data == null || data.Length == 0)
				return new TaltatroError(TaltatroError.ERROR, "File size is zero.");

			// The old cache file is deleted only for an object with complete metadata; a freshly
			// loaded empty object has no file to remove.
			if (!string.IsNullOrEmpty (Name) && !string.IsNullOrEmpty (MD5) && Size > 0) {
				string path = generateCachedFileName(Name, MD5, ObjectId, LocalStorage);
				if (File.Exists(path))
					File.Delete(path);
			}
			put (name, data, mimeType);
			return save ();
		}

		public string updateInBackground(FileStream file, TaltatroObjectDelegate<bool> callback)
		{
			return updateInBackground(file, null, callback);
		}
		
		public string updateInBackground(FileStream file, string mimeType, TaltatroObjectDelegate<bool> callback)
		{
			var data = readDataFromFile (file);
			return updateInBackground(file.Name, data, mimeType, callback);
		}

		public string updateInBackground(string name, byte[] data, TaltatroObjectDelegate<bool> callback)
		{
			return updateInBackground(name, data, null, callback);
		}
		
		public string updateInBackground(byte[] data, TaltatroObjectDelegate<bool> callback)
		{
			return updateInBackground(null, data, null, callback);
		}
		
		public string updateInBackground(byte[] data, string mimeType, TaltatroObjectDelegate<bool> callback)
		{
			return updateInBackground(null, data, mimeType, callback);
		}
		
		/// <summary>
		/// Only null data is rejected here. Empty arrays reach update on the worker and fail there
		/// with "File size is zero.".
		/// </summary>
		public string updateInBackground(string name, byte[] data, string mimeType, TaltatroObjectDelegate<bool> callback)
		{
			if (data == null) {
				if (callback != null)
					callback(false, new TaltatroError(TaltatroError.INVALID_PARAMETER, null));
				return null;
			}
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			string taskId = Guid.NewGuid ().ToString ();
			TaltatroTaskDispatcher.TaltatroTaskDelegate task = delegate() {
				TaltatroError error = update(name, data, mimeType);
				if (callback != null) {
					if (currentDispatcher == taskDispatcher)
						callback(error.isOk(), error);
					else {
						currentDispatcher.enqueueTask(delegate() {
							callback(error.isOk(), error);
						});
					}
				}
			};
			// When already on the background queue, the update and callback run inline and null is
			// returned, because no task id was queued.
			if (taskDispatcher == currentDispatcher) {
				task();
				return null;
			} else {
				taskDispatcher.enqueueTask(task, 0, taskId);
				return taskId;
			}
		}
		
		public IEnumerator updateCoroutine(FileStream file, TaltatroObjectDelegate<bool> userCallback)
		{
			byte[] data = readDataFromFile (file);
			return updateCoroutine (file.Name, data, null, userCallback);
		}
		
		public IEnumerator updateCoroutine(FileStream file, string mimeType, TaltatroObjectDelegate<bool> userCallback)
		{
			byte[] data = readDataFromFile (file);
			return updateCoroutine (file.Name, data, mimeType, userCallback);
		}
		
		public IEnumerator updateCoroutine(string name, byte[] data, TaltatroObjectDelegate<bool> userCallback)
		{
			return updateCoroutine (name, data, null, userCallback);
		}
		
		public IEnumerator updateCoroutine(byte[] data, TaltatroObjectDelegate<bool> userCallback)
		{
			return updateCoroutine (null, data, null, userCallback);
		}
		
		public IEnumerator updateCoroutine(byte[] data, string mimeType, TaltatroObjectDelegate<bool> userCallback)
		{
			return updateCoroutine (null, data, mimeType, userCallback);
		}
		
		/// <summary>
		/// Every other updateCoroutine overload ends here. The FileStream overloads read the stream
		/// eagerly when the enumerator is created, not on its first step.
		/// </summary>
		public IEnumerator updateCoroutine(string name, byte[] data, string mimeType, TaltatroObjectDelegate<bool> userCallback)
		{
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool> ();
			
			TaltatroObjectDelegate<bool> callback = (bool res, TaltatroError err) => {
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			
			updateInBackground (name, data, mimeType, callback);
			
			yield return new TaltatroCoroutine.WaitForEnd<bool> (status);
			
			if (userCallback != null)
				userCallback (status.res, status.error);
		}

		// getUrl
		public bool hasUrl()
		{
			if (mIsContentDirty) {
				// current data not saved
				return false;
			}

			if (!LocalStorage) {
				if (_MongoDmd != null && _MongoDmd.ContainsKey("CDN")) {
					return true;
				}
				return false;
			}
			return true;
		}

		public string getUrl()
		{
			bool isLocal = false;
			return getUrl (ref isLocal, null);
		}
		
		public string getUrl(ref bool isLocal)
		{
			return getUrl (ref isLocal, null);
		}
		
		/// <summary>
		/// For remote files it returns the stored CDN link or fetches one. For local files it
		/// returns the disk path of the cached copy and sets isLocal to true.
		/// </summary>
		public string getUrl(ref bool isLocal, TaltatroError error)
		{
			if (error == null)
				error = new TaltatroError ();
			error.Code = TaltatroError.OK;
			error.AppendedMessage = "";

			// Dirty content only records an error here; the lookup still runs and may return a URL
			// together with this error.
			if (mIsContentDirty)
			{
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = "Content dirty";
			}
			if (!LocalStorage) {
				if (_MongoDmd != null && _MongoDmd.ContainsKey("CDN")) {
					isLocal = false;
					string cdnUrl = _MongoDmd["CDN"] as string;
					TaltatroLog.d ("getUrl from _MongoDmd is {0}", cdnUrl);
					return cdnUrl;
				}

				// A successful fetch overwrites the error set for dirty content above.
				ArrayList cdnUrls = getCDNLinks(error);
				if (cdnUrls != null && cdnUrls.Count > 0) {
					isLocal = false;
					string link = cdnUrls[0] as string;
					_MongoDmd = new Dictionary<string, object>() { { "CDN", link } };
					// The fetched link is saved with the object so later calls skip the server
					// query. The result of this save is ignored.
					save ();
					return link;
				} else {
					if (!error.isOk())
						return null;
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = "There is no CDN link";
					return null;
				}
			}
			StringBuilder sb = new StringBuilder ();
			// readFromCachedFile appends the path only after the MD5 check passes. A corrupt file
			// therefore counts as not found.
			if (readFromCachedFile (sb) != null) {
				isLocal = true;
				return sb.ToString ();
			}

			// local with no cache
			error.Code = TaltatroError.ERROR;
			error.AppendedMessage = "Local file is not found.";
			return null;
		}

		/// <summary>
		/// Calls getUrl on the background queue. The callback is queued back to the calling
		/// dispatcher unless that dispatcher is the background queue.
		/// </summary>
		public void getUrlInBackground(TaltatroObjectDelegate<string, bool> callback)
		{
			TaltatroTaskDispatcher backgroundQueue = TaltatroTaskDispatcher.GetTaskDispatcher ("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentQueue = TaltatroTaskDispatcher.currentTaskDispatcher ();
			string taskId = Guid.NewGuid ().ToString ();
			TaltatroTaskDispatcher.TaltatroTaskDelegate task = delegate () {
				TaltatroError error = new TaltatroError ();
				bool isLocal = false;
				string url = getUrl (ref isLocal, error);
				if (callback != null) {
					if (currentQueue == backgroundQueue)
						callback (url, isLocal, error);
					else {
						currentQueue.enqueueTask (delegate () {
							callback (url, isLocal, error);
						});
					}
				}
			};
			

			if (backgroundQueue == currentQueue) {
				task.Invoke ();
				return;
			}

			backgroundQueue.enqueueTask (task, 0, taskId);
		}
		
		public IEnumerator getUrlCoroutine(TaltatroObjectDelegate<string, bool> userCallback)
		{
			TaltatroCoroutine.Status<string, bool> status = new TaltatroCoroutine.Status<string, bool>();
			
			TaltatroObjectDelegate<string, bool> callback = (string res, bool isLocal, TaltatroError err) =>
			{
				status.isDone = true;
				status.res1 = res;
				status.res2 = isLocal;
				status.error = err;
			};
			
			getUrlInBackground(callback);
			
			yield return new TaltatroCoroutine.WaitForEnd<string, bool>(status);
			
			if (userCallback != null)
				userCallback(status.res1, status.res2, status.error);
			
		}

		// delete related
		public override TaltatroError delete()
		{
			// Objects without metadata return success at once, with no disk or network access.
			if (string.IsNullOrEmpty (Name) || string.IsNullOrEmpty (MD5) || Size == 0) {
				// This object is not created by constructor, but delete is still callable.
				return new TaltatroError();
			}
			string path = generateCachedFileName (Name, MD5, ObjectId, LocalStorage);
			if (File.Exists (path))
				File.Delete (path);
			// Remote files are removed through the file service, and its error is returned without
			// calling base.delete. Local files go through base.delete.
			if (!LocalStorage) {
				TaltatroFileCacheManager.sharedInstance().remove (MD5, ObjectId, Name);
				string postPath = string.Format("{0}/{1}", TaltatroRESTfulAPIDefinition.FILE_SERVICE, ObjectId);
				TaltatroError error = new TaltatroError();
				JsonObject responseObject = RemoteServiceHelper.callServerWithJsonBack(postPath, TaltatroRESTfulAPIDefinition.DELETE, "", error, TaltatroDefinition.DEFAULT_TIMEOUT);
				TaltatroLog.d(error.ToString());
				return error;
			}

			return base.delete();
		}

		/// <summary>
		/// On the background queue, the delete and callback run inline and null is returned.
		/// Otherwise the callback is queued back to the caller's dispatcher.
		/// </summary>
		public string deleteInBackground(TaltatroObjectDelegate<bool> callback)
		{
			TaltatroTaskDispatcher backgroundQueue = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentQueue = TaltatroTaskDispatcher.currentTaskDispatcher();
			string taskId = Guid.NewGuid().ToString();
			// sanity check
			if (backgroundQueue == currentQueue)
			{
				TaltatroError error = delete();
				if (callback != null)
					callback(error.isOk(), error);
				return null;
			}

			backgroundQueue.enqueueTask(delegate()
			                            {
				TaltatroError error = delete();
				if (callback != null) {
					currentQueue.enqueueTask(delegate() {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
			return taskId;
		}
		
		
		public override IEnumerator deleteCoroutine(TaltatroObjectDelegate<bool> userCallback)
		{
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			
			TaltatroObjectDelegate<bool> callback = (bool res, TaltatroError err) =>
			{
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			
			deleteInBackground(callback);
			
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			
			if (userCallback != null)
				userCallback(status.res, status.error);
		}

		// utility functions
		private byte[] readDataFromFile(FileStream fs)
		{
			byte[] data = new byte[fs.Length];
			int size = (int)fs.Length;
			int offset = 0;

			while (size > 0)
			{
				int count = fs.Read(data, offset, size);
				if (count == 0){
					break;
				}
				offset += count;
				size -= count;
			}
			return data;
		}

		/// <summary>
		/// Returns the bytes only if the file's MD5 matches. On success it also refreshes the weak
		/// cache, appends the path to filePath and touches the cache manager for remote files.
		/// </summary>
		private byte[] readFromCachedFile(StringBuilder filePath)
		{
			if (string.IsNullOrEmpty (Name) || string.IsNullOrEmpty (MD5)) {
				TaltatroLog.d("There is no Name or MD5");
				return null;
			}
			string path = generateCachedFileName (Name, MD5, ObjectId, LocalStorage);
			if (!File.Exists(path)) { 
				TaltatroLog.d ("Cached file doesn't exist");
				// A copy saved under the other storage mode is copied to this mode's name, so
				// toggling LocalStorage does not lose the cached bytes.
				string orgPath = generateCachedFileName (Name, MD5, ObjectId, !LocalStorage);
				if (!File.Exists (orgPath))
					return null;
				File.Copy (orgPath, path);
				if (!File.Exists (path))
					return null;
			}
			byte[] data = null;
			// A file read fully but with a different hash returns null, and the file is left on
			// disk.
			using (FileStream fs = new FileStream(path, FileMode.Open)) {
				data = readDataFromFile (fs);
				fs.Close();
				string newMD5 = computeMD5(data);
				if (newMD5 != MD5)
				{
					TaltatroLog.d ("MD5 doesn't match");
					return null;
				}
			}
			if (data != null) {
				mWeaklyData.Target = data;
				if (filePath != null)
					filePath.Append (path);
				if (!LocalStorage)
					TaltatroFileCacheManager.sharedInstance().refresh(MD5, ObjectId, Name, Size);
			}
			TaltatroLog.d ("Return cached data");
			return data;
		}

		private void writeCachedFile(byte[] data)
		{
			// An existing file is not overwritten, because the MD5 in the name already fixes what
			// the content should be.
			if (string.IsNullOrEmpty (Name) || string.IsNullOrEmpty (MD5) || data == null)
				return;
			string path = generateCachedFileName (Name, MD5, ObjectId, LocalStorage);
			TaltatroLog.d ("The path of cached file is " + path);
			if (File.Exists (path))
				return;
			using (FileStream fs = new FileStream(path, FileMode.Create)) {
				fs.Write(data, 0, data.Length);
				fs.Close();
			}
			// Only remote files are registered with the cache manager. Local-storage files stay
			// outside it.
			if (!LocalStorage)
				TaltatroFileCacheManager.sharedInstance().refresh(MD5, ObjectId, Name, Size);
		}

		/// <summary>
		/// Produces the string form used in every MD5 comparison, cache file name and the metadata
		/// PUT.
		/// </summary>
		private string computeMD5(byte[] data)
		{
			MD5 csp = new MD5CryptoServiceProvider();
			return Utils.ByteArrayToString(csp.ComputeHash(data));
		}

		/// <summary>
		/// The path is built as files/&lt;hash of objectId&gt;/&lt;hash of MD5&gt;-&lt;name&gt;,
		/// with "l" added for local storage, so "a.png" in local mode ends in "-a.pngl". The
		/// directory is created as a side effect.
		/// </summary>
		internal static string generateCachedFileName(string name, string id, string objectId, bool isLocalStorage)
		{
			string applicationPath = TaltatroCore.ApplicationPath;
			string path = Path.Combine(applicationPath, string.Format("files/{0:X}/{1:X}-{2}{3}", Utils.GetStableHashCode (objectId), Utils.GetStableHashCode (id), name, isLocalStorage ? "l" : ""));
			Directory.CreateDirectory(Path.GetDirectoryName (path));
			return path;
		}

		public void setProgressCallback(TaltatroFileProgress progressCallback)
		{
			mProgressCallback = progressCallback;
		}

		/// <summary>
		/// A listener set once per object that receives the same progress calls as any per-call
		/// progress callback.
		/// </summary>
		private TaltatroFileProgress mProgressCallback = null;

		/// <summary>
		/// Used when no bytes are supplied. The empty Name, MD5 and Size 0 make get and delete
		/// treat the object as not loaded until those fields are filled.
		/// </summary>
		internal TaltatroFile()
		{
			mIsContentDirty = false;
			Name = "";
			mMimeType = "";
			MD5 = "";
			Size = 0;
		}	

		/// <summary>
		/// A reference box that lets the main-thread download coroutine hand its bytes to the
		/// worker thread waiting in getInternal.
		/// </summary>
		private class DataHolder {
			public object target = null;
		}
	}
}
