using System;

namespace FenriRix
{
	/// <summary>
	/// Collects the measures of network calls as ApmData records.
	/// </summary>
	internal class APMHandler
	{
		private static readonly APMHandler mInstance = new APMHandler();

		/// <summary>
		/// Single shared instance, created when the class is first used; every caller gets the same
		/// handler.
		/// </summary>
		public static APMHandler instance()
		{
			return mInstance;
		}

		public void pushCDNData(NetworkData data)
		{
			ApmData apm = new ApmData();
			apm.type = ApmData.TYPE_CDN;
			apm.roundTripTime = data.roundTripTime;
			apm.retryTimes = data.retryTimes;
			apm.inDataSize = data.inDataSize;
			apm.outDataSize = data.outDataSize;
			apm.httpStatus = data.httpStatus;
			apm.taltatroStatus = data.taltatroStatus;
			apm.clientStatus = data.clientStatus;
			apm.issuedTimestamp = data.issuedTime;
			apm.timestamp = Utils.GetUTCNowTimeStamp();
			Uri uri;
			// Host stays empty when the url is null or not an absolute URI, so a malformed url
			// never throws here.
			apm.hostName = data.url != null && Uri.TryCreate(data.url, UriKind.Absolute, out uri) ? uri.Host : "";
			apm.carrierName = "";
			apm.appId = TaltatroCore.applicationId;
			apm.deviceId = TaltatroPersistSettings.instance().getString(TaltatroPersistSettings.KEY_DEVICE_ID);
			TaltatroLog.d("APM CDN: " + apm.ToString());
		}
	}
}
