/*
 * Records one HTTP exchange: payload sizes, timing, retry count, HTTP, server-side and client-side
 * status, headers and identifiers. create fills in only the request size, headers and method. The
 * remaining fields keep their defaults until other code sets them.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;
using FenriRix;

namespace FenriRix
{	
	class NetworkData
	{
		/// <summary>
		/// Client status codes use 0 for success and negative values for failures detected on the
		/// client side.
		/// </summary>
		public static readonly short CLIENT_STATUS_OK = 0;
		public static readonly short CLIENT_STATUS_TIMEOUT = -1;
		public static readonly short CLIENT_STATUS_IOEXCEPTION = -2;
		public static readonly short CLIENT_STATUS_CHECKSUM_MISMATCH = -3;
		public static readonly short CLIENT_STATUS_UPLOAD_FAIL = -4;
		public static readonly short CLIENT_STATUS_MD5_FAIL = -5;
		public static readonly short CLIENT_STATUS_FILE_SIZE_MISMATCH = -6;
		public static readonly short CLIENT_STATUS_CANNOT_RESOLVE_HOST = -7;
		public int inDataSize;
		public int outDataSize;
		public long roundTripTime;
		public long issuedTime;
		public byte retryTimes;
		public short httpStatus;
		public int taltatroStatus;
		public short clientStatus;
		public Dictionary<String, String> requestHeaders;
		public Dictionary<String, String> responseHeaders;
		public String url;
		public String method;
		public String requestId;

		public static NetworkData create(TaltatroHttpRequest request){
			NetworkData data = new NetworkData ();
			// A request without a body counts as 0 bytes.
			data.inDataSize = request.Data == null ? 0 : request.Data.Length;
			// Copies the entries, so headers added to the request later do not appear here.
			// Headers is null until requestWithService runs, and a null source makes this
			// constructor throw.
			data.requestHeaders = new Dictionary<String,String> (request.Headers);
			data.method = request.Method;
			return data;
		}
	}
}
