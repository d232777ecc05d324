/*
 * Holds a device and network description plus one speed-test result, and turns it into a
 * checksummed binary record or a JSON text. Callers fill the public fields and then call
 * ToByteArray or ToString, which only read them. Unlike ApmData, the platform is stored as a fixed
 * code chosen by getPlatform. The result string is written last, after a two-byte length prefix.
 */
using System;
using System.Text;
using UnityEngine;
using SimpleJson;
namespace FenriRix
{
	internal class ApmJobData
	{
		public byte version;

		public byte network;

		public long timestamp;

		public String carrierName;

		public String appId;

		public String deviceId;

		public byte[] ipv4;

		public byte[] ipv6;

		public short mcc;

		public short mnc;

		public int playform;

		public int subType;

		public int speedTestId;

		public string speedTestResult;

		public ApmJobData() {
			this.playform = getPlatform(UnityEngine.Application.platform);
			this.subType = 1;
		}

		public byte[] ToByteArray() {
			// Only a null appId or deviceId makes the method return null; a null speedTestResult
			// is written as an empty result.
			if(this.appId == null || this.deviceId == null)
				return null;
			byte[] carrierBytes = System.Text.Encoding.UTF8.GetBytes(this.carrierName);
			byte[] appIdBytes = System.Text.Encoding.UTF8.GetBytes(this.appId);
			byte[] deviceIdBytes = System.Text.Encoding.UTF8.GetBytes(this.deviceId);
			byte[] speedTestResultBytes = this.speedTestResult == null ? null : System.Text.Encoding.UTF8.GetBytes(this.speedTestResult);
			short speedTestResultLength = (short)(speedTestResultBytes == null ? 0 : speedTestResultBytes.Length);
			// Fixed fields take 64 bytes, so 140 leaves 76 bytes for appId and deviceId together;
			// a 500-byte result gives a 640-byte buffer whose unused bytes stay zero.
			byte [] content = new byte [(speedTestResultLength + 140)];
			int currOffset = 4;
			content [currOffset] = this.version;
			currOffset += 1;
			content [currOffset] = this.network;
			currOffset += 1;

			Utils.htole64 (this.timestamp, content, currOffset);
			currOffset += 8;

			int carrierLen = carrierBytes.Length;
			if( carrierLen > 12)
				carrierLen = 12;
			System.Array.Copy (carrierBytes, 0, content, currOffset, carrierLen);
			currOffset += 12;
			System.Array.Copy (appIdBytes, 0, content, currOffset, appIdBytes.Length);
			currOffset += appIdBytes.Length;
			System.Array.Copy (deviceIdBytes, 0, content, currOffset, deviceIdBytes.Length);
			currOffset += deviceIdBytes.Length;
			// playform and subType are written here, between the ids and the address slots;
			// ApmData's binary form does not carry them.
			Utils.htole32 (this.playform, content, currOffset);
			currOffset += 4;
			Utils.htole32 (this.subType, content, currOffset);
			currOffset += 4;

			// Address slots stay 4 and 16 bytes when null, so mcc, mnc and the speed-test fields
			// keep their place relative to deviceId.
			if (ipv4 != null)
				System.Array.Copy (ipv4, 0, content, currOffset, ipv4.Length);
			currOffset += 4;
			if (ipv6 != null)
				System.Array.Copy (ipv6, 0, content, currOffset, ipv6.Length);
			currOffset += 16;

			Utils.htole16(this.mcc, content, currOffset);
			currOffset += 2;
			Utils.htole16(this.mnc, content, currOffset);
			currOffset += 2;
			Utils.htole32(this.speedTestId, content, currOffset);
			currOffset += 4;

			// The result is prefixed by its UTF-8 byte length; with no result the prefix is 0 and
			// nothing follows it.
			Utils.htole16(speedTestResultLength, content, currOffset);
			currOffset += 2;
			if (speedTestResultLength > 0 && speedTestResultBytes != null) {
				System.Array.Copy (speedTestResultBytes, 0, content, currOffset, speedTestResultLength);
				currOffset += speedTestResultLength;
			}

			// The checksum covers offset 4 to the end of the buffer and fills offsets 0 to 3.
			byte[] checksumBuffer = new byte[content.Length - 4];
			System.Array.Copy (content, 4, checksumBuffer, 0, checksumBuffer.Length);
			int crc = (int)Crc32.getInstance().ComputeChecksum(checksumBuffer);
			Utils.htole32(crc, content, 0);
			return content;
		}

		public override string ToString ()
		{
			JsonObject jo = new JsonObject();
			jo.Add("version", Convert.ToString (version));
			jo.Add("network", Convert.ToString (network));
			jo.Add("timestamp", timestamp);
			jo.Add("carrierName", this.carrierName);
			jo.Add("appId", this.appId);
			jo.Add("deviceId", this.deviceId);
			if (ipv4 != null)
				jo.Add("ipv4", BitConverter.ToString (ipv4));
			if (ipv6 != null)
				jo.Add("ipv6", BitConverter.ToString (ipv6));
			jo.Add("mcc", this.mcc.ToString ());
			jo.Add("mnc", this.mnc.ToString ());
			jo.Add("playform", playform);
			jo.Add("subType", subType);
			jo.Add("SpeedTestID", speedTestId);
			// This size counts string characters, so for non-ASCII text it differs from the UTF-8
			// byte length written by ToByteArray.
			jo.Add("SpeedTestResultSize", speedTestResult == null ? 0 : speedTestResult.Length);
			jo.Add("SpeedTestResult", speedTestResult);
			return jo.ToString ();
		}

		private static int getPlatform(RuntimePlatform origin) {
			// Maps the listed Unity platforms to fixed codes, for example Android to 6 and PS4 to
			// 15; any other platform yields 999999.
			int platform = 999999;
			switch (origin) {
			case RuntimePlatform.OSXEditor:
				platform = 0;
				break;
			case RuntimePlatform.OSXPlayer:
				platform = 1;
				break;
			case RuntimePlatform.WindowsPlayer:
				platform = 2;
				break;
			case RuntimePlatform.OSXDashboardPlayer:
				platform = 3;
				break;
			case RuntimePlatform.WindowsEditor:
				platform = 4;
				break;
			case RuntimePlatform.IPhonePlayer:
				platform = 5;
				break;
			case RuntimePlatform.Android:
				platform = 6;
				break;
			case RuntimePlatform.LinuxPlayer:
				platform = 7;
				break;
			case RuntimePlatform.LinuxEditor:
				platform = 8;
				break;
			case RuntimePlatform.PS4:
				platform = 15;
				break;
			case RuntimePlatform.XboxOne:
				platform = 16;
				break;
			case RuntimePlatform.WiiU:
				platform = 18;
				break;
			case RuntimePlatform.tvOS:
				platform = 19;
				break;
			default:
				platform = 999999;
				break;
			}
			return platform;
		}

	}
}
