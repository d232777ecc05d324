/*
 * Provides DES encryption and decryption with a caller-supplied key and a fixed IV, URL-safe
 * Base64 conversion, and SHA-256 hashing to hex. encrypt and decrypt each build a transform and
 * pass it to PerformCryptography, which streams the data through it into memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenriRix
{
	class EncryptHelper
	{
		/// <summary>
		/// Both directions use this same IV, so output from encrypt decrypts only with the same
		/// key.
		/// </summary>
		private static byte[] desIV= Encoding.UTF8.GetBytes("08525780");

		public static byte[] encrypt(byte[] data, byte[] key)  
		{  
			return PerformCryptography(new DESCryptoServiceProvider().CreateEncryptor(key, desIV), data);  
		}

		public static byte[] decrypt(byte[] data, byte[] key)
		{
			return PerformCryptography(new DESCryptoServiceProvider().CreateDecryptor(key, desIV), data);  
		}

		static byte[] PerformCryptography(ICryptoTransform cryptoTransform, byte[] data)
		{  
				using (var memoryStream = new MemoryStream())
				using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
				{  
					cryptoStream.Write(data, 0, data.Length);  
					// FlushFinalBlock writes the padded last block; without it the result would
					// lose its final bytes.
					cryptoStream.FlushFinalBlock();  

					return memoryStream.ToArray();  
				}
		}

		private static readonly char[] padding = { '=' };

		public static byte[] base64ToByteArray_4_URL(string data){
			string incoming = data.Replace('_', '/').Replace('-', '+');
			// Restores padding that byteArrayToBase64_4_URL trims. A 22-character input gets "=="
			// and becomes 24 characters. A length with remainder 1 gets nothing, and
			// FromBase64String rejects it.
			switch (data.Length % 4)
			{
			case 2: incoming += "=="; break;
			case 3: incoming += "="; break;
			}
			return Convert.FromBase64String(incoming);
		}
		public static string byteArrayToBase64_4_URL(byte[] data){
			return Convert.ToBase64String (data).TrimEnd(padding).Replace('+', '-').Replace('/', '_');
		}

		/// <summary>
		/// Sha256 the specified data.
		/// </summary>
		/// <returns>The sha256.</returns>
		/// <param name="data">Data.</param>
		public static string sha256(string data){
			if(data == null)
				return null;
			byte[] hashvalue;
			using (SHA256 sha256 = SHA256.Create ()) {
				hashvalue = sha256.ComputeHash (Encoding.UTF8.GetBytes (data));
			}
			return ByteArrayToString (hashvalue);
		}

		public static string ByteArrayToString(byte[] ba)
		{
			// BitConverter gives uppercase pairs joined by dashes, so "AB-0F" becomes "AB0F".
			string hex = BitConverter.ToString(ba);
			return hex.Replace("-","");
		}
	}
}
