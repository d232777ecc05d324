using System;
using UnityEngine;
using UnityEngine.Networking;
using System.IO;
using System.IO.Compression;

namespace FenriRix
{
	/// <summary>
	/// Taltatro download handler.
	/// </summary>
	class TaltatroDownloadHandler : DownloadHandlerScript
	{
		/// <summary>
		/// All received chunks collect here. GetText and GetData throw, so GetContent is the only
		/// way to read the body.
		/// </summary>
		MemoryStream buffer= new MemoryStream();
		public TaltatroDownloadHandler() : base()
		{
		}

		/// <summary>
		/// Create a download handler and preallocate a buffer backed by native memory of a given size.
		/// </summary>
		/// <param name="preallocateBuffer"></param>
		public TaltatroDownloadHandler(byte[] preallocateBuffer) : base(preallocateBuffer)
		{
		}

		/// Raw data access is not supported. This method will throw a NotSupportedException.
		protected override string GetText()
		{
			throw new NotSupportedException("Plain data access is not supported");
		}

		protected override byte[] GetData()
		{
			throw new NotSupportedException("Raw data access is not supported");
		}

		protected override void  ReceiveContentLength (int contentLength)
		{
			base.ReceiveContentLength (contentLength);
		}

		///<summary>
		/// Called by UnityWebRequest when data is available. Available data is passed in <c>data</c> for processing or copying.
		///
		/// By implementing this method, DownloadHandlerBuffer can process 
		/// incoming data in advance of the UnityWebRequest's completion. 
		/// This method may supercede ReceiveNativeData() if both are implemented.
		/// </summary>
		/// <param name="data">The new data received from the network.</param>
		protected override bool ReceiveData(byte[] data, int dataLength)
		{
			// Returning true keeps the transfer going. Null or empty chunks are skipped.
			if (data != null && dataLength > 0)
			{
				buffer.Write(data, 0, dataLength);
			}
			return true;
		}

			///<summary>
			/// Called by UnityWebRequest after download successfully completes. Provides an opportunity to perform post- 
			/// processing while the UnityWebRequest thread is still running.
			///
			/// OnCompleted() may supercede CompleteNativeData() if both are implemented.
			/// </summary>
			protected override void CompleteContent()
			{
				base.CompleteContent ();
			}

		/// <summary>
		/// Content-Encoding picks the decoding. "Taltatro-gzip" means decrypt, then gunzip. Any
		/// other value containing "Taltatro" means decrypt only. A value containing "gzip" means
		/// gunzip only. Anything else returns the raw bytes. An empty body returns an empty array,
		/// never null.
		/// </summary>
		public static byte[] GetContent (UnityWebRequest request)
		{
			string str = request.GetResponseHeader ("Content-Encoding");
			TaltatroDownloadHandler dh = DownloadHandler.GetCheckedDownloader<TaltatroDownloadHandler> (request);
			byte[] result = new byte[0];

			if (dh.buffer.Length > 0) {
				bool bTaltatro = false;
				bool bGzip = false;
				if (str != null) {
					// The exact match must be tested first, because "Taltatro-gzip" also contains
					// both substrings.
					if (str.Equals ("Taltatro-gzip")) {
						bTaltatro = true;
						bGzip = true;
					} else if (str.Contains ("Taltatro")) {
						bTaltatro = true;
					} else if (str.Contains ("gzip")) {
						bGzip = true;
					}
				}

				byte[] bufferBytes = dh.buffer.ToArray ();
				byte[] decryptBytes =null;
				MemoryStream ms =null;
				if (bTaltatro) {
					decryptBytes = Tutil_Unity.aesDecrypt (bufferBytes);
					ms = new MemoryStream (decryptBytes);
				} else {
					
					ms = new MemoryStream (bufferBytes);
				}
				// Decompression reads from the decrypted stream when both apply, so decryption has
				// to happen first.
				if (bGzip) {
					using (MemoryStream msOut = new MemoryStream()) {
						using (GZipStream gs = new GZipStream(ms, CompressionMode.Decompress)) {
							int count = 0;
							// Copies in 4096-byte chunks until Read returns 0.
							byte[] bytes = new byte[4096];

							while ((count = gs.Read(bytes, 0, bytes.Length)) != 0) {
								msOut.Write(bytes, 0, count);
							}
						}
						result = msOut.ToArray ();
					}
				} else {
					result = ms.ToArray ();
				}
			}

			return result;
		}
	}
}
