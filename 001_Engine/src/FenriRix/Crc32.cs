namespace FenriRix
{
	/// <summary>
	/// The standard CRC-32 checksum (handed on to System.IO.Hashing).
	/// </summary>
	internal class Crc32
	{
		/// <summary>
		/// One shared instance; the hash call keeps no state, so all callers can use it.
		/// </summary>
		private static readonly Crc32 mInstance = new Crc32();

		public static Crc32 getInstance()
		{
			return mInstance;
		}

		public uint ComputeChecksum(byte[] bytes)
		{
			return System.IO.Hashing.Crc32.HashToUInt32(bytes);
		}
	}
}
