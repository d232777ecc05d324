// Stand-in of Unity's UnityEngine.Networking (not Unity's code): UnityWebRequest does real HTTP through
// HttpClient, with no automatic decompression, and feeds the reply to its download handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class UnityWebRequest
	{
		static readonly HttpClient client = new HttpClient(new SocketsHttpHandler {
			AutomaticDecompression = System.Net.DecompressionMethods.None, UseProxy = false, UseCookies = false
		}) { Timeout = Timeout.InfiniteTimeSpan };

		readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		AsyncOperation operation;
		long received, expected = -1;

		public UnityWebRequest(string url, string method)
		{
			this.url = url;
			this.method = method;
		}

		public static UnityWebRequest Get(string uri)
		{
			return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
		}

		public string url { get; set; }
		public string method { get; set; }
		/// <summary>Seconds; 0 waits as long as it takes.</summary>
		public int timeout { get; set; }
		public UploadHandler uploadHandler { get; set; }
		public DownloadHandler downloadHandler { get; set; }
		public bool isDone { get { return operation != null && operation.isDone; } }
		public bool isNetworkError { get; private set; }
		public string error { get; private set; }
		public long responseCode { get; private set; }
		public ulong uploadedBytes { get; private set; }
		public float uploadProgress { get { return isDone || uploadedBytes > 0 ? 1f : 0f; } }
		public float downloadProgress {
			get {
				if (isDone)
					return 1f;
				return expected > 0 ? (float)Interlocked.Read(ref received) / expected : 0f;
			}
		}

		public void SetRequestHeader(string name, string value)
		{
			requestHeaders[name] = value;
		}

		public string GetResponseHeader(string name)
		{
			string value;
			lock (responseHeaders) return responseHeaders.TryGetValue(name, out value) ? value : null;
		}

		public AsyncOperation Send()
		{
			operation = new AsyncOperation();
			Task.Run(() => run());
			return operation;
		}

		async Task run()
		{
			CancellationTokenSource cts = timeout > 0 ? new CancellationTokenSource(timeout * 1000) : new CancellationTokenSource();
			try {
				HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
				byte[] body = uploadHandler == null ? null : uploadHandler.data;
				if (body != null)
					request.Content = new ByteArrayContent(body);
				foreach (KeyValuePair<string, string> header in requestHeaders) {
					if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)) {
						if (request.Content != null)
							request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
					} else {
						request.Headers.TryAddWithoutValidation(header.Key, header.Value);
					}
				}
				using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
					uploadedBytes = body == null ? 0UL : (ulong)body.Length;
					responseCode = (long)response.StatusCode;
					lock (responseHeaders) {
						foreach (var header in response.Headers.Concat(response.Content.Headers))
							responseHeaders[header.Key] = string.Join(", ", header.Value);
					}
					expected = response.Content.Headers.ContentLength ?? -1;
					if (downloadHandler != null && expected >= 0)
						downloadHandler.ReceiveContentLength((int)expected);
					using (Stream stream = await response.Content.ReadAsStreamAsync(cts.Token)) {
						byte[] buffer = new byte[16384];
						int count;
						while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0) {
							Interlocked.Add(ref received, count);
							// The bool ReceiveData returns is ignored here, whereas in Unity a
							// handler that returns false stops the download.
							if (downloadHandler != null)
								downloadHandler.ReceiveData(buffer.Take(count).ToArray(), count);
						}
					}
					if (downloadHandler != null)
						downloadHandler.CompleteContent();
				}
			} catch (OperationCanceledException) {
				isNetworkError = true;
				error = "Request timeout";
			} catch (Exception e) {
				isNetworkError = true;
				error = e.InnerException != null ? e.InnerException.Message : e.Message;
			} finally {
				cts.Dispose();
				operation.done = true;
			}
		}
	}

	public class DownloadHandler
	{
		public byte[] data { get { return GetData(); } }

		protected virtual byte[] GetData() { return null; }

		protected virtual string GetText()
		{
			byte[] bytes = GetData();
			return bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
		}

		protected internal virtual void ReceiveContentLength(int contentLength) { }

		protected internal virtual bool ReceiveData(byte[] data, int dataLength) { return true; }

		protected internal virtual void CompleteContent() { }

		protected static T GetCheckedDownloader<T>(UnityWebRequest www) where T : DownloadHandler
		{
			if (www == null)
				throw new ArgumentNullException("www");
			T handler = www.downloadHandler as T;
			if (handler == null)
				throw new InvalidOperationException("The request has no download handler of type " + typeof(T).Name);
			return handler;
		}
	}

	public class DownloadHandlerScript : DownloadHandler
	{
		public DownloadHandlerScript() { }

		/// <summary>
		/// The buffer is ignored: each ReceiveData call gets a new array holding exactly the bytes
		/// read, whereas Unity passes this preallocated buffer on every call, with dataLength
		/// giving how much of it is filled.
		/// </summary>
		public DownloadHandlerScript(byte[] preallocatedBuffer) { }
	}

	public sealed class DownloadHandlerBuffer : DownloadHandler
	{
		readonly MemoryStream buffer = new MemoryStream();

		protected override byte[] GetData() { lock (buffer) return buffer.ToArray(); }

		protected internal override bool ReceiveData(byte[] data, int dataLength)
		{
			lock (buffer) buffer.Write(data, 0, dataLength);
			return true;
		}
	}

	public class UploadHandler
	{
		public byte[] data { get; protected set; }
	}

	public sealed class UploadHandlerRaw : UploadHandler
	{
		public UploadHandlerRaw(byte[] data) { this.data = data; }
	}
}
