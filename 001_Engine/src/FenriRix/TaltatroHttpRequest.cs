/*
 * Holds the settings for one HTTP call: resource, UTF-8 body, method, gzip and encryption flags,
 * headers and a completion callback. A new instance must pass through requestWithService before
 * addHeader, because the header dictionary is only created there. The lock object is exposed so
 * callers can synchronize on the request.
 */
#define HTTP_LOG

using System;
using System.Text;
using System.Collections.Generic;
using System.Security;
using UnityEngine;

namespace FenriRix
{
	class TaltatroHttpRequest
	{
		
		private ResponseCallback mCallback;
		private String mResource;
		private byte[] mData;
		private String mMethod;
		private bool mIsEnableGZip;
		private bool mIsEnableEncrypt;
		private Dictionary<String, String> mHeaders;

		/// <summary>
		/// Nothing in this class locks on this object itself; it is used only through Locker.
		/// </summary>
		private readonly object mLocker = new object();

		public delegate void ResponseCallback(NetworkData data);

		public TaltatroHttpRequest(){

		}

		/// <summary>
		/// Configures an existing instance and throws if it is null. A null data string leaves any
		/// earlier body in place. Encryption is turned off on Android and iOS and on for every
		/// other platform, and gzip is always turned on.
		/// </summary>
		public static void requestWithService(ref TaltatroHttpRequest instance, string resource, string data, string method){

			instance.mResource = resource;
			if(data != null)
				instance.mData = System.Text.Encoding.UTF8.GetBytes(data);
			instance.mMethod = method;

			if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {
				instance.mIsEnableEncrypt = false;
			} else {
				instance.mIsEnableEncrypt = true;
			}
			instance.mIsEnableGZip = true;

			// Replaces the header dictionary, so headers added before this call are discarded.
			instance.mHeaders = new Dictionary<String, String>();
		}

		public void addHeader(String key, String value){
			// Add throws on a duplicate key.
			mHeaders.Add(key, value);
		}

		public Dictionary<String, String> Headers {
			get{ return mHeaders;}
		}

		public bool isEnableGZip{
			get{return mIsEnableGZip;}
			set{mIsEnableGZip=value;}
		}

		public bool isEnableEncrypt{
			get{return mIsEnableEncrypt;}
			set{mIsEnableEncrypt=value;}
		}

		public String Method{
			get{return mMethod;}
			set{mMethod = value;}
		}

		public String Resource{
			get{return mResource;}
		}

		public byte[] Data{
			get{return mData;}
			set{mData = value;}
		}

		public object Locker{
			get{return mLocker;}
		}

		public ResponseCallback Callback{
			get{return mCallback; }
			set{mCallback = value;}
		}
	}
}
