/*
 * Mutable holder for the result of an HTTP call: HTTP status, error code, server status, an
 * identifier, the body text and a retry flag.
 */
using SimpleJson;

namespace FenriRix
{
	class TaltatroHttpResponse
	{
		private long mStatusCode;
		private int mErrorCode;
		private int mTaltatroStatusCode;
		private string mDrid;
        private string mData;
		private bool mNeedRetry;

		/// <summary>
		/// The defaults mean that nothing has been received yet. NeedRetry starts as true, and Data
		/// starts as an empty JSON object, so parsing it before a response arrives yields an empty
		/// object.
		/// </summary>
		public TaltatroHttpResponse()
		{
			mStatusCode = 0;
			mErrorCode = TaltatroHttp.UNSET;
			mDrid = null;
			mTaltatroStatusCode = -1;
			mNeedRetry = true;
            mData = "{}";
		}

        public string Data {
            get { return mData; }
            set { mData = value; }
        }

        public long StatusCode{
			get{ return mStatusCode;}
			set{ mStatusCode = value;}
		}

		public int ErrorCode{
			get{ return mErrorCode;}
			set{ mErrorCode = value;}
		}

		public int TaltatroStatusCode{
			get{ return mTaltatroStatusCode;}
			set{ mTaltatroStatusCode = value;}
		}

		public string Drid{
			get{ return mDrid;}
			set{ mDrid = value;}
		}

		public bool NeedRetry {
			get { return mNeedRetry; }
			set { mNeedRetry = value; }
		}
	}
}
