/*
 * Holds the measurements of one network request and turns them into a checksummed binary record or
 * a JSON text. Callers set the public fields directly and then call ToByteArray or ToString, which
 * only read them. ToByteArray places the numbers at fixed offsets after a four-byte checksum slot.
 * The appId and deviceId strings sit in the middle without length prefixes, and the host name
 * comes last.
 */
using System;
using System.Text;
using UnityEngine;
using SimpleJson;
namespace FenriRix
{
	internal class ApmData
	{
		/// <summary>
		/// Codes meant for the type field, written unchanged as one byte at offset 5.
		/// </summary>
		public static readonly byte TYPE_CDN        =  1;
		public static readonly byte TYPE_CRUD       =  2;
		public static readonly byte TYPE_CLOUDCODE  =  3;
		public static readonly byte TYPE_OP_SPEEDTEST  =  101;
		public static readonly byte TYPE_UNKNOWN    =  255;
		
		public static readonly byte NETWORK_NO      = 0;
		public static readonly byte NETWORK_WIFI    = 1;
		public static readonly byte NETWORK_2G      = 2;
		public static readonly byte NETWORK_3G      = 3;
		public static readonly byte NETWORK_4G      = 4;
		public static readonly byte NETWORK_5G      = 5;
		public static readonly byte NETWORK_UNKNOWN = 99;
		
		public byte version;
		
		public byte type;
		
		public long roundTripTime;
		
		public byte retryTimes;
		
		public byte redirectedTimes;
		
		public byte network;
		
		public int inDataSize;
		
		public int outDataSize;
		
		public short httpStatus;
		
		public int taltatroStatus;
		
		public short clientStatus;
		
		public long issuedTimestamp;
		
		public long timestamp;
		
		public String hostName;
		
		public String carrierName;
		
		public String appId;
		
		public String deviceId;
		
		public byte[] ipv4;
		
		public byte[] ipv6;
		
		public short mcc;
		
		public short mnc;
		
		public long ridt;
		
		public long ridr;
		
		public string hash;

		public int playform;

		public int subType;

		public ApmData() {
			// Stores the raw RuntimePlatform enum value, whereas ApmJobData maps it through
			// getPlatform.
			this.playform = (int)UnityEngine.Application.platform;
			this.subType = 1;
		}
		
		public byte[] ToByteArray() {
			// If any of these four strings is null, the method returns null.
			if (this.hostName == null || this.carrierName == null || this.appId == null || this.deviceId == null)
				return null;
			byte[] hostBytes = System.Text.Encoding.UTF8.GetBytes(this.hostName);
			byte[] carrierBytes = System.Text.Encoding.UTF8.GetBytes(this.carrierName);
			byte[] appIdBytes = System.Text.Encoding.UTF8.GetBytes(this.appId);
			byte[] deviceIdBytes = System.Text.Encoding.UTF8.GetBytes(this.deviceId);
			// Fixed fields take 102 bytes, including the checksum and the host length byte, so 178
			// leaves 76 bytes for appId and deviceId together; unused bytes stay zero.
			byte [] content = new byte [(hostBytes.Length + 178)];
			int currOffset = 4;
			content [currOffset] = this.version;
			currOffset += 1;
			content [currOffset] = this.type;
			currOffset += 1;
			Utils.htole64 (this.roundTripTime, content, currOffset);
			currOffset += 8;
			content [currOffset] = this.retryTimes;
			currOffset += 1;
			content [currOffset] = this.redirectedTimes;
			currOffset += 1;
			content [currOffset] = this.network;
			currOffset += 1;

			Utils.htole32 (this.inDataSize, content, currOffset);
			currOffset += 4;
			Utils.htole32 (this.outDataSize, content, currOffset);
			currOffset += 4;

			Utils.htole16(this.httpStatus, content, currOffset);
			currOffset += 2;
			Utils.htole32 (this.taltatroStatus, content, currOffset);
			currOffset += 4;
			Utils.htole16(this.clientStatus, content, currOffset);
			currOffset += 2;

			Utils.htole64 (this.issuedTimestamp, content, currOffset);
			currOffset += 8;
			Utils.htole64 (this.timestamp, content, currOffset);
			currOffset += 8;

			int carrierLen = carrierBytes.Length;
			// The carrier slot is always 12 bytes: longer names are cut to 12 UTF-8 bytes and
			// shorter ones are padded with zeros.
			if( carrierLen > 12)
				carrierLen = 12;
			System.Array.Copy (carrierBytes, 0, content, currOffset, carrierLen);
			currOffset += 12;
			// These ids have no length prefix, so a reader must know their lengths to locate the
			// fields after them.
			System.Array.Copy (appIdBytes, 0, content, currOffset, appIdBytes.Length);
			currOffset += appIdBytes.Length;
			System.Array.Copy (deviceIdBytes, 0, content, currOffset, deviceIdBytes.Length);
			currOffset += deviceIdBytes.Length;
			// Both address slots are reserved even when null, which leaves them zero-filled and
			// keeps later fields in place.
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

			Utils.htole64 (this.ridt, content, currOffset);
			currOffset += 8;
			Utils.htole64 (this.ridr, content, currOffset);
			currOffset += 8;

			// The single length byte caps the host at 255 bytes; a 300-byte host copies only 255,
			// and the unused tail of the buffer stays zero.
			int hostLen = hostBytes.Length;
			if( hostLen > 255 )
				hostLen = 255;
			content[currOffset] = (byte) ((hostLen) & 0xFF);
			currOffset += 1;
			System.Array.Copy (hostBytes, 0, content, currOffset, hostLen);
			
			// The checksum covers offset 4 to the end, padding included, and is written into
			// offsets 0 to 3.
			byte[] checksumBuffer = new byte[content.Length - 4];
			System.Array.Copy (content, 4, checksumBuffer, 0, checksumBuffer.Length);
			int crc = (int)Crc32.getInstance().ComputeChecksum(checksumBuffer);
			Utils.htole32(crc, content, 0);
			return content;
		}
		
		public override string ToString ()
		{
			// Byte fields are added as decimal strings and wider numbers as numbers; ipv4 and ipv6
			// appear only when set, as hyphen-separated hex from BitConverter.
			JsonObject jo = new JsonObject();
			jo.Add("hostName", this.hostName);
			jo.Add("carrierName", this.carrierName);
			jo.Add("appId", this.appId);
			jo.Add("deviceId", this.deviceId);
			jo.Add("version", Convert.ToString (version));
			jo.Add("type", Convert.ToString (type));
			jo.Add("roundTripTime", roundTripTime);
			jo.Add("retryTimes", Convert.ToString (retryTimes));
			jo.Add("redirectedTimes", Convert.ToString (redirectedTimes));
			jo.Add("network", Convert.ToString (network));
			jo.Add("inDataSize", inDataSize);
			jo.Add("outDataSize", outDataSize);
			jo.Add("httpStatus", httpStatus);
			jo.Add("taltatroStatus", taltatroStatus);
			jo.Add("clientStatus", clientStatus);
			jo.Add("issuedTimestamp", issuedTimestamp);
			jo.Add("timestamp", timestamp);
			if (ipv4 != null)
				jo.Add("ipv4", BitConverter.ToString (ipv4));
			if (ipv6 != null)
				jo.Add("ipv6", BitConverter.ToString (ipv6));
			jo.Add("mcc", this.mcc.ToString ());
			jo.Add("mnc", this.mnc.ToString ());
			// A ridt of 12 and a ridr of 34 become the single value "12T34".
			jo.Add("RID", (this.ridt.ToString () + "T" + this.ridr.ToString ()));
			return jo.ToString ();
		}
	}
}
