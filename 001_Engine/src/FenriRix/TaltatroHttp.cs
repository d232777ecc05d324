using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace FenriRix
{
	/// <summary>
	/// Sends TaltatroHttpRequests to the server through UnityWebRequest on the main thread.
	/// </summary>
	class TaltatroHttp
	{
		public static readonly int UNSET = -1;

		/// <summary>
		/// The server time less the local time, in milliseconds.
		/// </summary>
		public static long TIME_SHIFT = 0;

		private static readonly TaltatroHttp mInstance = new TaltatroHttp();

		public static TaltatroHttp instance()
		{
			return mInstance;
		}

		/// <summary>
		/// Stores the device id when none is stored yet.
		/// </summary>
		public IEnumerator updateUid(TaltatroError error)
		{
			TaltatroPersistSettings settings = TaltatroPersistSettings.instance();
			if (string.IsNullOrEmpty(settings.getString(TaltatroPersistSettings.KEY_DEVICE_ID)))
				settings.setString(TaltatroPersistSettings.KEY_DEVICE_ID, SystemInfo.deviceUniqueIdentifier);
			error.Code = TaltatroError.OK;
			yield break;
		}

		/// <summary>
		/// Sends the request and waits for its reply; not to be called on the main thread.
		/// </summary>
		public TaltatroHttpResponse send(TaltatroHttpRequest request, string sessionToken, int timeout)
		{
			TaltatroHttpResponse response = new TaltatroHttpResponse();
			if (TaltatroCore.isInMainThread()) {
				response.ErrorCode = TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD;
				return response;
			}
			TaltatroPersistSettings settings = TaltatroPersistSettings.instance();
			string server = settings == null ? null : settings.getString(TaltatroPersistSettings.KEY_IPLIST);
			if (string.IsNullOrEmpty(server)) {
				response.ErrorCode = TaltatroError.SERVER_NOT_REACHABLE;
				return response;
			}

			request.addHeader("X-Taltatro-AppId", TaltatroCore.applicationId);
			request.addHeader("X-Taltatro-DeviceId", TaltatroCore.getDeviceId());
			request.addHeader("X-Taltatro-InstallationId", TaltatroCore.InstallationId);
			if (sessionToken != null)
				request.addHeader("X-Taltatro-SessionToken", sessionToken);
			request.addHeader("Content-Type", "application/json");
			string encoding = request.isEnableEncrypt ? (request.isEnableGZip ? "Taltatro-gzip" : "Taltatro") : (request.isEnableGZip ? "gzip" : null);
			if (encoding != null)
				request.addHeader("Accept-Encoding", encoding);
			if (request.Data != null && request.Data.Length > 0) {
				// The body is gzipped first and then encrypted, which matches the Accept-Encoding
				// value chosen above.
				if (request.isEnableGZip)
					request.Data = gzip(request.Data);
				if (request.isEnableEncrypt)
					request.Data = Tutil_Unity.aesEncrypt(request.Data);
				if (encoding != null)
					request.addHeader("Content-Encoding", encoding);
			} else {
				// An empty body becomes null, so no upload handler is attached.
				request.Data = null;
			}

			NetworkData data = NetworkData.create(request);
			data.url = server.TrimEnd('/') + request.Resource;
			bool done = false;
			// The task is queued while the lock is held. sendData must take the same lock to
			// pulse, so the pulse cannot come before Wait releases it.
			lock (request.Locker) {
				TaltatroTaskDispatcher mainTaskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(TaltatroTaskDispatcher.MainThreadName);
				mainTaskDispatcher.enqueueTask(delegate {
					// must be run in main thread
					UnityWebRequest www = new UnityWebRequest(data.url, request.Method);
					if (request.Data != null)
						www.uploadHandler = new UploadHandlerRaw(request.Data);
					www.downloadHandler = new TaltatroDownloadHandler();
					// Milliseconds are rounded up to whole seconds: 1500 gives 2 and 10000 gives
					// 10.
					www.timeout = (timeout + 999) / 1000;
					foreach (var header in request.Headers)
						www.SetRequestHeader(header.Key, header.Value);
					mainTaskDispatcher.GetMainThreadPumper().StartCoroutine(sendData(www, request, response, data, timeout, () => done = true));
				});
				// Waits up to the request timeout plus 5000 ms. If done is still false afterwards,
				// the request is reported as timed out.
				Monitor.Wait(request.Locker, timeout + 5000);
			}
			if (!done) {
				response.ErrorCode = TaltatroError.TIMEOUT;
				data.clientStatus = NetworkData.CLIENT_STATUS_TIMEOUT;
			}
			// The callback runs whether the request finished or timed out.
			if (request.Callback != null)
				request.Callback(data);
			return response;
		}

		IEnumerator sendData(UnityWebRequest www, TaltatroHttpRequest request, TaltatroHttpResponse response, NetworkData data, int timeout, Action onDone)
		{
			long tickStart = Utils.GetUTCNowTimeStamp();
			data.issuedTime = tickStart;
			yield return www.Send();
			long tickStop = Utils.GetUTCNowTimeStamp();
			data.roundTripTime = tickStop - tickStart;
			data.httpStatus = (short)www.responseCode;
			try {
				if (www.isNetworkError) {
					// The round trip is measured in the same milliseconds as timeout, which
					// separates timeouts from other network errors.
					bool timedOut = data.roundTripTime >= timeout;
					response.ErrorCode = timedOut ? TaltatroError.TIMEOUT : TaltatroError.SERVER_NOT_REACHABLE;
					data.clientStatus = timedOut ? NetworkData.CLIENT_STATUS_TIMEOUT : NetworkData.CLIENT_STATUS_IOEXCEPTION;
					TaltatroLog.e(string.Format("{0} {1} failed: {2}", www.method, www.url, www.error));
				} else {
					response.StatusCode = www.responseCode;
					response.Drid = www.GetResponseHeader("Drid");
					data.requestId = response.Drid;
					string timestamp = www.GetResponseHeader("X-Taltatro-Timestamp");
					long serverTime;
					if (timestamp != null && long.TryParse(timestamp, out serverTime))
						TIME_SHIFT = serverTime - Utils.GetUTCNowTimeStamp();
					if (www.responseCode != 200) {
						response.ErrorCode = TaltatroError.HTTP_SERVER_ERROR;
					} else {
						byte[] content = TaltatroDownloadHandler.GetContent(www);
						data.outDataSize = content.Length;
						response.Data = Encoding.UTF8.GetString(content);
						response.ErrorCode = TaltatroError.OK;
						object reply;
						if (SimpleJson.SimpleJson.TryDeserializeObject(response.Data, out reply) && reply is SimpleJson.JsonObject)
							response.TaltatroStatusCode = ((SimpleJson.JsonObject)reply).getInt("Code");
						data.taltatroStatus = response.TaltatroStatusCode;
					}
				}
			} catch (Exception e) {
				response.ErrorCode = TaltatroError.ERROR;
				TaltatroLog.e(e.ToString());
			}
			lock (request.Locker) {
				onDone();
				Monitor.PulseAll(request.Locker);
			}
		}

		private static byte[] gzip(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream()) {
				// The GZipStream has to be disposed before ToArray so the gzip trailer is flushed
				// into the stream.
				using (GZipStream gs = new GZipStream(ms, CompressionMode.Compress))
					gs.Write(data, 0, data.Length);
				return ms.ToArray();
			}
		}
	}
}
