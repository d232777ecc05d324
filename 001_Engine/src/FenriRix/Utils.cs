using System;
using System.Text;

namespace FenriRix
{
	internal class Utils
	{
		public static void htole16(short value, byte[] buffer, int offset)
		{
			// Little-endian, low byte first: 0x1234 writes 0x34 then 0x12. The buffer needs room
			// from offset.
			buffer[offset] = (byte)(value & 0xFF);
			buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
		}

		public static void htole32(int value, byte[] buffer, int offset)
		{
			for (int i = 0; i < 4; i++)
				buffer[offset + i] = (byte)((value >> (8 * i)) & 0xFF);
		}

		public static void htole64(long value, byte[] buffer, int offset)
		{
			for (int i = 0; i < 8; i++)
				buffer[offset + i] = (byte)((value >> (8 * i)) & 0xFF);
		}

		public static string URLEncode(string str)
		{
			return Uri.EscapeDataString(str);
		}

		public static long GetUTCNowTimeStamp()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}

		public static string ByteArrayToString(byte[] ba)
		{
			return EncryptHelper.ByteArrayToString(ba);
		}

		/// <summary>
		/// A hash of the string that stays the same from run to run, for names kept on disk.
		/// </summary>
		public static int GetStableHashCode(string str)
		{
			// Example: "a" gives 17 * 31 + 97 = 624, and an empty string gives 17. Overflow wraps.
			int hash = 17;
			foreach (char c in str)
				hash = unchecked(hash * 31 + c);
			return hash;
		}

		public static bool checkAppId()
		{
			string appId = TaltatroCore.applicationId;
			if (string.IsNullOrEmpty(appId))
				return false;
			foreach (char c in appId) {
				// The 127 limit rejects non-ASCII letters and digits that IsLetterOrDigit would
				// accept.
				if (c > 127 || !char.IsLetterOrDigit(c))
					return false;
			}
			return true;
		}
	}
}
