/*
 * Wraps a set of native key, crypto, checksum, compression and timestamp routines behind one
 * static API that works the same on every Unity platform. Each public method checks
 * Application.platform once and takes one of three routes. On Android it calls a Java singleton
 * through JNI. On iOS it calls the statically linked I_W_ functions. Everywhere else it calls the
 * W_ functions from the dynamic library. Native results go into caller-sized byte buffers that
 * ArrayCopy trims to the length the native side returns. Key and timestamp state lives on the
 * native or Java side, so call order there matters, for example klKeyAlloc before klKeyGet and
 * klKeyFree.
 */
using UnityEngine;
using System.IO;
using System.Runtime.InteropServices;

namespace FenriRix
{
	/// <summary>
	/// Stateless static facade. All state sits behind the platform boundary, so two callers on
	/// different threads share the same native key and timestamp state.
	/// </summary>
	public	class	Tutil_Unity
	{
		/// <summary>
		/// Declared alongside the buffer limit; no method shown here reads it.
		/// </summary>
		private	const int	ERROR_MEMSIZE_TOO_SMALL = -1;
		/// <summary>
		/// Fixed output capacity for calls whose result size cannot be asked for in advance
		/// (klKeyGet, genKeyValidationNonce). It is also the chunk size used when inflating in
		/// decompress. A native result longer than this cannot be returned through these buffers.
		/// </summary>
		private const int MAX_BUFFER_SIZE = 4096;

		#region DLLImport
		/// <summary>
		/// Entry points in the dynamic library used on desktop and editor builds. Each
		/// buffer-filling function takes the source and its length plus an output buffer and its
		/// capacity, and returns an int that the wrappers treat as the number of bytes written. A
		/// negative value becomes a null result through ArrayCopy.
		/// </summary>
		[DllImport("CalritroEngine")]
		static	private	extern	void	W_setDebug(bool	debug);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_getVersion();

		[DllImport("CalritroEngine")]
		static	private	extern	void	W_dumpKlKeyInfo();
		[DllImport("CalritroEngine")]
		static	private	extern	void	W_dumpLongtermKey();

		[DllImport("CalritroEngine")]
		static	private	extern	void	W_setEncType(int type);
		[DllImport("CalritroEngine")]
		static	private	extern	void	W_setFakeKlKeyUID_u_UID_l(ulong id_u, ulong id_l);
		[DllImport("CalritroEngine")]
		static	private	extern	void	W_setKlKeyInvalid();
		[DllImport("CalritroEngine")]
		static	private	extern	bool	W_getKlKeyIsValid();
		[DllImport("CalritroEngine")]
		static	private	extern	ulong	W_getKlKeyID();
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_getKlKeyVersion();
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_getKlKeyType();
		[DllImport("CalritroEngine")]
		static	private	extern	ulong	W_getKlKeyUID_u();
		[DllImport("CalritroEngine")]
		static	private	extern	ulong	W_getKlKeyUID_l();
		[DllImport("CalritroEngine")]
		static	private	extern	void	W_setKlKeyUID_u(ulong id_u);
		[DllImport("CalritroEngine")]
		static	private	extern	void	W_setKlKeyUID_l(ulong id_l);

		[DllImport("CalritroEngine")]
		static	private	extern	int		W_klKeyAlloc(byte[] srcData, uint srcLen);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_klKeyGet(byte[] buf, uint bufLen);
		[DllImport("CalritroEngine")]
		static	private	extern	void	W_klKeyFree();
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_aesEncryptMemSize(int pLen);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_aesEncrypt(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_aesEncryptType(byte[] srcData, uint srcLen, byte[] buf, uint bufLen, int type);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_aesDecrypt(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_aesDecryptType(byte[] srcData, uint srcLen, byte[] buf, uint bufLen, int type);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_hmacMd5KeyData(byte[] key, uint keyLen, byte[] data, uint dataLen, byte[] buf, uint bufLen);

		[DllImport("CalritroEngine")]
		static	private	extern	uint	W_adler32Data(byte[] data, ulong dataLen);

		[DllImport("CalritroEngine")]
		static	private	extern	int		W_rsaKeyVersion();
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_rsaPlaintextMaxSize();
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_rsaCiphertextSize();
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_rsaEncrypt(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);

		[DllImport("CalritroEngine")]
		static	private	extern	int		W_genKeyValidationNonce(int n1, byte[] buf, uint bufLen);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_chkKeyValidationCorrectNonceSrc(int n1, byte[] srcData, uint srcLen);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_chkKeyValidationFailedNonceXorSrc(int n1, int nXor, byte[] srcData, uint srcLen);

		[DllImport("CalritroEngine")]
		static	private	extern	int		W_addTimeStampToData(byte[] tsH, byte[] srcData, uint srcLen, byte[] buf, uint bufLen);

		[DllImport("CalritroEngine")]
		static	private	extern	int		W_encapsulateSecUDPEncGZIP(bool enc, bool gzipEncoding, byte[] srcData, uint srcLen, byte[] buf, uint bufLen);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_decapsulateSecUDPStatusCode(byte[] srcData, uint srcLen, byte[] buf, uint bufLen, ref int returnCode);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_decompress(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_compressDeflater(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);

		[DllImport("CalritroEngine")]
		static	private	extern	void	W_setTimeStampValid(bool v);
		[DllImport("CalritroEngine")]
		static	private	extern	bool	W_timeStampIsValid();
		[DllImport("CalritroEngine")]
		static	private	extern	long	W_decryptTimeStamp(byte[] tsHeader);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_setTimeStampHeader(byte[] tsHeader);
		[DllImport("CalritroEngine")]
		static	private	extern	int		W_getTimeStampHeader(byte[] buf, uint bufLen);

		[DllImport("CalritroEngine")]
		static	private	extern	bool	W_chkJSONStringDigitalSignature(byte[] jString, byte[] sigString);

		[DllImport("CalritroEngine")]
		static	private	extern	void	W_selfAesKeyStorageTest();

		[DllImport("CalritroEngine")]
		static	private	extern	void	W_selfTesting();
		// End Of DLLImport
		#endregion


		#region IOS DLLImport

		[DllImport("__Internal")]
		static	private	extern	void	I_W_setDebug(bool	debug);
		/// <summary>
		/// The "__Internal" library name binds these to functions linked statically into the iOS
		/// player, so the signatures must match the W_ set one for one.
		/// </summary>
		[DllImport("__Internal")]
		static	private	extern	int		I_W_getVersion();

		[DllImport("__Internal")]
		static	private	extern	void	I_W_dumpKlKeyInfo();
		[DllImport("__Internal")]
		static	private	extern	void	I_W_dumpLongtermKey();

		[DllImport("__Internal")]
		static	private	extern	void	I_W_setEncType(int type);
		[DllImport("__Internal")]
		static	private	extern	void	I_W_setFakeKlKeyUID_u_UID_l(ulong id_u, ulong id_l);
		[DllImport("__Internal")]
		static	private	extern	void	I_W_setKlKeyInvalid();
		[DllImport("__Internal")]
		static	private	extern	bool	I_W_getKlKeyIsValid();
		[DllImport("__Internal")]
		static	private	extern	ulong	I_W_getKlKeyID();
		[DllImport("__Internal")]
		static	private	extern	int		I_W_getKlKeyVersion();
		[DllImport("__Internal")]
		static	private	extern	int		I_W_getKlKeyType();
		[DllImport("__Internal")]
		static	private	extern	ulong	I_W_getKlKeyUID_u();
		[DllImport("__Internal")]
		static	private	extern	ulong	I_W_getKlKeyUID_l();
		[DllImport("__Internal")]
		static	private	extern	void	I_W_setKlKeyUID_u(ulong id_u);
		[DllImport("__Internal")]
		static	private	extern	void	I_W_setKlKeyUID_l(ulong id_l);

		[DllImport("__Internal")]
		static	private	extern	int		I_W_klKeyAlloc(byte[] srcData, uint srcLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_klKeyGet(byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	void	I_W_klKeyFree();
		[DllImport("__Internal")]
		static	private	extern	int		I_W_aesEncryptMemSize(int pLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_aesEncrypt(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_aesEncryptType(byte[] srcData, uint srcLen, byte[] buf, uint bufLen, int type);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_aesDecrypt(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_aesDecryptType(byte[] srcData, uint srcLen, byte[] buf, uint bufLen, int type);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_hmacMd5KeyData(byte[] key, uint keyLen, byte[] data, uint dataLen, byte[] buf, uint bufLen);

		[DllImport("__Internal")]
		static	private	extern	uint	I_W_adler32Data(byte[] data, ulong dataLen);

		[DllImport("__Internal")]
		static	private	extern	int		I_W_rsaKeyVersion();
		[DllImport("__Internal")]
		static	private	extern	int		I_W_rsaPlaintextMaxSize();
		[DllImport("__Internal")]
		static	private	extern	int		I_W_rsaCiphertextSize();
		[DllImport("__Internal")]
		static	private	extern	int		I_W_rsaEncrypt(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);

		[DllImport("__Internal")]
		static	private	extern	int		I_W_genKeyValidationNonce(int n1, byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_chkKeyValidationCorrectNonceSrc(int n1, byte[] srcData, uint srcLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_chkKeyValidationFailedNonceXorSrc(int n1, int nXor, byte[] srcData, uint srcLen);

		[DllImport("__Internal")]
		static	private	extern	int		I_W_addTimeStampToData(byte[] tsH, byte[] srcData, uint srcLen, byte[] buf, uint bufLen);

		[DllImport("__Internal")]
		static	private	extern	int		I_W_encapsulateSecUDPEncGZIP(bool enc, bool gzipEncoding, byte[] srcData, uint srcLen, byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_decapsulateSecUDPStatusCode(byte[] srcData, uint srcLen, byte[] buf, uint bufLen, ref int returnCode);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_decompress(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_compressDeflater(byte[] srcData, uint srcLen, byte[] buf, uint bufLen);

		[DllImport("__Internal")]
		static	private	extern	void	I_W_setTimeStampValid(bool v);
		[DllImport("__Internal")]
		static	private	extern	bool	I_W_timeStampIsValid();
		[DllImport("__Internal")]
		static	private	extern	long	I_W_decryptTimeStamp(byte[] tsHeader);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_setTimeStampHeader(byte[] tsHeader);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_getTimeStampHeader(byte[] buf, uint bufLen);

		[DllImport("__Internal")]
		static	private	extern	bool	I_W_chkJSONStringDigitalSignature(byte[] jString, byte[] sigString);

		[DllImport("__Internal")]
		static	private	extern	void	I_W_selfAesKeyStorageTest();

		[DllImport("__Internal")]
		static	private	extern	void	I_W_selfTesting();



		//IOS universal
		[DllImport("__Internal")]
		static	private	extern	int		I_W_setFakeKlKeyUID_u_UID_l_32(byte[] ubuf, uint ubufLen, byte[] lbuf, uint lbufLen);
		/// <summary>
		/// The _32 variants move 64-bit values through 8-byte buffers instead of ulong or long
		/// parameters and returns. The iOS wrappers fill or read these buffers with BitConverter,
		/// so the bytes are in host order.
		/// </summary>
		[DllImport("__Internal")]
		static	private	extern	int		I_W_getKlKeyID_32(byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_getKlKeyUID_u_32(byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_getKlKeyUID_l_32(byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_setKlKeyUID_u_32(byte[] buf, uint bufLen);
		[DllImport("__Internal")]
		static	private	extern	int		I_W_setKlKeyUID_l_32(byte[] buf, uint bufLen);

		[DllImport("__Internal")]
		static	private	extern	int		I_W_decryptTimeStamp_32(byte[] tsHeader, byte[] buf, uint bufLen);
		#endregion


	////////////////////////////////////////////////////////////////////////////////
		#region public static
		public static string ByteArrayToString(byte[] ba)
		{
			// BitConverter yields pairs joined by dashes. Removing the dashes gives plain
			// uppercase hex, for example {0x0A, 0xFF} becomes "0AFF". A null array throws here.
			string hex = System.BitConverter.ToString(ba);
			return hex.Replace("-", "");
		}


		/// <summary>
		/// Same three-way dispatch as every method below. Android creates and disposes a Java class
		/// wrapper and the getInstance object on each call, iOS uses the static import, and other
		/// platforms use the dynamic library.
		/// </summary>
		public static void setDebug(bool debug)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				// The using blocks release the JNI references held by the Java wrappers as soon as
				// the call returns, so repeated calls do not pile up references.
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("SetDebug",	debug);
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_setDebug(debug);
			}
			else
			{
				W_setDebug(debug);
			}
		}

		/// <summary>
		/// Returns whatever the selected backend reports. The local r is overwritten by the Java
		/// call's result on Android.
		/// </summary>
		public static int getVersion()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	r = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<int>("GetVersion");
					}
				}
				return r;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return	I_W_getVersion();
			}
			else
			{
				return	W_getVersion();
			}
		}

		/// <summary>
		/// Triggers a dump on the native or Java side; nothing is returned to managed code.
		/// </summary>
		public static void dumpKlKeyInfo()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("dumpKlKeyInfo");
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_dumpKlKeyInfo();
			}
			else
			{
				W_dumpKlKeyInfo();
			}
		}

		public static void dumpLongtermKey()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("DumpLongtermKey");
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_dumpLongtermKey();
			}
			else
			{
				W_dumpLongtermKey();
			}
		}

		/// <summary>
		/// The type set here is global state on the selected backend and is not stored in this
		/// class.
		/// </summary>
		public static void setEncType(int type)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("SetEncType",	type);
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_setEncType(type);
			}
			else
			{
				W_setEncType(type);
			}
		}

		/// <summary>
		/// Android receives both halves as Java longs, because Java has no unsigned 64-bit type.
		/// iOS receives them as 8-byte host-order buffers. Other platforms receive them as plain
		/// ulongs.
		/// </summary>
		public static void setFakeKlKeyUID_u_UID_l(ulong id_u, ulong id_l)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						// The ulong-to-long casts keep the bit pattern, so 18446744073709551615
						// arrives in Java as -1. The getters cast back to ulong and so recover the
						// same value.
						jobj_Tutil.Call("SetFakeKlKey",	(long)id_u, (long)id_l);
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// GetBytes writes the value in host byte order. On a little-endian device, 1
				// becomes {1,0,0,0,0,0,0,0}.
				byte[] upperIdBytes = System.BitConverter.GetBytes(id_u);
				byte[] lowerIdBytes = System.BitConverter.GetBytes(id_l);

				// The int status returned by this call is not read.
				I_W_setFakeKlKeyUID_u_UID_l_32(upperIdBytes,(uint)upperIdBytes.Length,
												lowerIdBytes,(uint)lowerIdBytes.Length);
			}
			else
			{
				W_setFakeKlKeyUID_u_UID_l(id_u, id_l);
			}
		}

		public static void setKlKeyInvalid()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("SetKlKeyInvalid");
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_setKlKeyInvalid();
			}
			else
			{
				W_setKlKeyInvalid();
			}
		}

		/// <summary>
		/// The Android path has a local default of false, which is replaced by the Java result.
		/// </summary>
		public static bool getKlKeyIsValid()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				bool	b = false;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						b = jobj_Tutil.Call<bool>("GetKlKeyIsValid");
					}
				}
				return b;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return	I_W_getKlKeyIsValid();
			}
			else
			{
				return	W_getKlKeyIsValid();
			}
		}

		/// <summary>
		/// Android returns a Java long reinterpreted as ulong. On iOS the value comes back through
		/// an 8-byte buffer and is rebuilt with ToUInt64 in the same host byte order GetBytes uses,
		/// so setters and getters round-trip.
		/// </summary>
		public static ulong getKlKeyID()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				ulong	id = 0;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						// Unchecked cast: a Java value of -2 becomes 18446744073709551614.
						id = (ulong)jobj_Tutil.Call<long>("GetKlKeyID");
					}
				}
				return id;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// Exactly 8 bytes, because ToUInt64 reads 8 bytes starting at offset 0.
				byte[] buf = new byte[8];
				I_W_getKlKeyID_32(buf, (uint)buf.Length);
				return System.BitConverter.ToUInt64(buf, 0);
			}
			else
			{
				return	W_getKlKeyID();
			}
		}


		public static int getKlKeyVersion()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	r = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<int>("GetKlKeyVersion");
					}
				}
				return r;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return	I_W_getKlKeyVersion();
			}
			else
			{
				return	W_getKlKeyVersion();
			}
		}

		public static int getKlKeyType()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	r = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<int>("GetKlKeyType");
					}
				}
				return r;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return	I_W_getKlKeyType();
			}
			else
			{
				return	W_getKlKeyType();
			}
		}

		/// <summary>
		/// Same conversion pattern as getKlKeyID: long reinterpretation on Android, an 8-byte
		/// host-order buffer on iOS.
		/// </summary>
		public static ulong getKlKeyUID_u()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				ulong	id = 0;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						id = (ulong)jobj_Tutil.Call<long>("GetKlKeyUID_u");
					}
				}
				return id;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				byte[] buf = new byte[8];
				I_W_getKlKeyUID_u_32(buf, (uint)buf.Length);
				return System.BitConverter.ToUInt64(buf, 0);
			}
			else
			{
				return	W_getKlKeyUID_u();
			}
		}

		public static ulong getKlKeyUID_l()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				ulong	id = 0;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						id = (ulong)jobj_Tutil.Call<long>("GetKlKeyUID_l");
					}
				}
				return id;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				byte[] buf = new byte[8];
				I_W_getKlKeyUID_l_32(buf, (uint)buf.Length);
				return System.BitConverter.ToUInt64(buf, 0);
			}
			else
			{
				return	W_getKlKeyUID_l();
			}
		}

		/// <summary>
		/// Mirror of getKlKeyUID_u. A value set here and read back with the getter returns
		/// unchanged on each platform, given the paired casts and byte-order conversions.
		/// </summary>
		public static void setKlKeyUID_u(ulong id_u)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("setKlKeyUID_u", (long)id_u);
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// GetBytes always produces 8 bytes for a ulong, so the length passed is 8.
				byte[] buf = System.BitConverter.GetBytes(id_u);
				I_W_setKlKeyUID_u_32(buf, (uint)buf.Length);

			}
			else
			{
				W_setKlKeyUID_u(id_u);
			}
		}

		public static void setKlKeyUID_l(ulong id_l)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("setKlKeyUID_l",	(long)id_l);
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				byte[] buf = System.BitConverter.GetBytes(id_l);
				I_W_setKlKeyUID_l_32(buf, (uint)buf.Length);
			}
			else
			{
				W_setKlKeyUID_l(id_l);
			}
		}

		/// <summary>
		/// Hands the raw source bytes to the backend to set up key state, and returns the backend's
		/// int result unchanged. On native paths a null src throws on src.Length before the call is
		/// made.
		/// </summary>
		public static int klKeyAlloc(byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	r = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<int>("KlKeyAlloc",	src);
					}
				}
				return r;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return	I_W_klKeyAlloc(src,(uint) src.Length);
			}
			else
			{
				return	W_klKeyAlloc(src,(uint) src.Length);
			}
		}

		/// <summary>
		/// Reads back the current key bytes. Android returns a Java array, while native paths write
		/// into a 4096-byte buffer and return the used length.
		/// </summary>
		public static byte[] klKeyGet()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("KlKeyGet");
					}
				}
				// Makes a fresh managed array of the full length, so the caller owns an array
				// unrelated to the marshalled one.
				return ArrayCopy(r, r.Length);
			}
			else
			{
				// The capacity is fixed, because no size query exists for this result.
				byte[]	buf = new byte[MAX_BUFFER_SIZE];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_klKeyGet(buf, (uint)buf.Length);
					// If the native call returns -1, ArrayCopy yields null. If it returns 32, the
					// caller gets the first 32 bytes.
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_klKeyGet(buf, (uint)buf.Length);
					return ArrayCopy(buf, len);
				}
			}
		}

		public static void klKeyFree()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("KlKeyFree");
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_klKeyFree();
			}
			else
			{
				W_klKeyFree();
			}
		}

		/// <summary>
		/// Asks the backend how large the AES output buffer must be for a plaintext of pLen bytes.
		/// aesEncrypt and aesEncryptType use this value to size their buffers.
		/// </summary>
		public static int aesEncryptMemSize(int pLen)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	r = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<int>("AesEncryptMemSize", pLen);
					}
				}
				return r;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return	I_W_aesEncryptMemSize(pLen);
			}
			else
			{
				return	W_aesEncryptMemSize(pLen);
			}
		}

		/// <summary>
		/// Encrypts with the backend's current key. On Android the current key type is fetched
		/// first with getKlKeyType and passed along, which costs a second JNI round trip. Native
		/// paths size the output with aesEncryptMemSize and trim it to the returned length.
		/// </summary>
		public static byte[] aesEncrypt(byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						// getKlKeyType opens its own Java wrapper inside this using block, so two
						// Java calls happen per encryption.
						r = jobj_Tutil.Call<byte[]>("AesEncrypt", src, getKlKeyType());
					}
				}
				return r;
			}
			else
			{
				// aesEncryptMemSize dispatches on its own, so on iOS and desktop this is a native
				// call. A negative result would make the array allocation throw.
				int	neededSize = aesEncryptMemSize(src.Length);
				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_aesEncrypt(src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_aesEncrypt(src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Like aesEncrypt, but the caller chooses the type. On Android it calls the same Java
		/// method, "AesEncrypt", with the given type instead of the current key type.
		/// </summary>
		public static byte[] aesEncryptType(byte[] src, int type)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("AesEncrypt",	src, type);
					}
				}
				return r;
			}
			else
			{
				int	neededSize = aesEncryptMemSize(src.Length);
				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_aesEncryptType(src,(uint) src.Length, buf, (uint)neededSize,type);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_aesEncryptType(src,(uint) src.Length, buf, (uint)neededSize,type);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Native paths give the output buffer the same size as the ciphertext, relying on
		/// plaintext being no longer than ciphertext. The returned length trims off any excess, so
		/// for 48 bytes in with 40 written, a 40-byte array comes back.
		/// </summary>
		public static byte[] aesDecrypt(byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("AesDecrypt",	src, getKlKeyType());
					}
				}
				return r;
			}
			else
			{
				// No size query is made for decryption; the capacity equals the input length.
				int	neededSize = src.Length;
				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_aesDecrypt(src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_aesDecrypt(src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Decryption with an explicit type, buffered and trimmed exactly as in aesDecrypt.
		/// </summary>
		public static byte[] aesDecryptType(byte[] src, int type)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("AesDecrypt",	src, type);
					}
				}
				return r;
			}
			else
			{
				int	neededSize = src.Length;
				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_aesDecryptType(src,(uint) src.Length, buf, (uint)neededSize,type);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_aesDecryptType(src,(uint) src.Length, buf, (uint)neededSize,type);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// HMAC-MD5 output is always 16 bytes, so every path uses a 16-byte buffer and trims it to
		/// the length the backend reports.
		/// </summary>
		public static byte[] hmacMd5KeyData(byte[] key, byte[] data)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	buf = new byte[16];
				int	len = 0;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						// The Java method gets key, data and the buffer, and returns the length
						// used for trimming.
						len	 = jobj_Tutil.Call<int>("HmacMd5",	key, data, buf);
					}
				}
				return ArrayCopy(buf, len);
			}
			else
			{
				//	byte[16]
				byte[]	buf = new byte[16];
				// Key and data lengths come from the arrays, so null key or data throws before the
				// native call.
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_hmacMd5KeyData(key,(uint) key.Length,data,(uint) data.Length,buf,(uint)buf.Length);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_hmacMd5KeyData(key,(uint) key.Length,data,(uint) data.Length,buf,(uint)buf.Length);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Computes an Adler-32 checksum. On Android the Java int is reinterpreted as uint, so a
		/// Java result of -1 becomes 4294967295. Native paths pass the length as a 64-bit value.
		/// </summary>
		public static uint adler32Data(byte[] data)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	buf = new byte[data.Length];
				uint li = 0;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						// The cast keeps all 32 bits of the checksum, which needs the full
						// unsigned range.
						li = (uint)jobj_Tutil.Call<int>("Adler32",	data, buf);
					}
				}
				return li;
			}
			else
			{
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					return	I_W_adler32Data(data, (ulong)data.Length);
				}
				else
				{
					return	W_adler32Data(data, (ulong)data.Length);
				}
			}
		}

		/// <summary>
		/// Returns the backend's version number for its RSA key as an int, with no conversion.
		/// </summary>
		public static int rsaKeyVersion()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	rf = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						rf = jobj_Tutil.Call<int>("RsaKeyVersion");
					}
				}
				return rf;
			}
			else
			{
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					return	I_W_rsaKeyVersion();
				}
				else
				{
					return	W_rsaKeyVersion();
				}
			}
		}

		/// <summary>
		/// Upper bound, as reported by the backend, on how much plaintext rsaEncrypt accepts in one
		/// call. Callers are expected to respect it, since rsaEncrypt does not check src.Length
		/// against it.
		/// </summary>
		public static int rsaPlaintextMaxSize()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	rf = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						rf = jobj_Tutil.Call<int>("RsaPlaintextMaxSize");
					}
				}
				return rf;
			}
			else
			{
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					return	I_W_rsaPlaintextMaxSize();
				}
				else
				{
					return	W_rsaPlaintextMaxSize();
				}
			}
		}

		/// <summary>
		/// Fixed RSA output size reported by the backend. rsaEncrypt uses it to size its native
		/// buffer.
		/// </summary>
		public static int rsaCiphertextSize()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	rf = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						rf = jobj_Tutil.Call<int>("RsaCiphertextSize");
					}
				}
				return rf;
			}
			else
			{
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					return	I_W_rsaCiphertextSize();
				}
				else
				{
					return	W_rsaCiphertextSize();
				}
			}
		}

		/// <summary>
		/// Android returns the Java ciphertext through a fresh copy. Native paths allocate
		/// rsaCiphertextSize bytes and trim them to the returned length.
		/// </summary>
		public static byte[] rsaEncrypt(byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("RsaEncrypt", src);
					}
				}
				return ArrayCopy(r, r.Length);
			}
			else
			{
				// rsaCiphertextSize dispatches on its own, so this is a separate native call made
				// before encryption.
				int	neededSize = rsaCiphertextSize();
				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_rsaEncrypt(src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_rsaEncrypt(src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Builds a validation nonce from n1. On Android the Java array is returned as is. Native
		/// paths write into a 4096-byte buffer and trim it to the returned length.
		/// </summary>
		public static byte[] genKeyValidationNonce(int n1)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("GenKeyValidation", n1);
					}
				}
				return r;
			}
			else
			{
				// The capacity is fixed, because no size query exists for the nonce length.
				byte[]	buf = new byte[MAX_BUFFER_SIZE];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_genKeyValidationNonce(n1, buf, (uint)buf.Length);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len =W_genKeyValidationNonce(n1, buf, (uint)buf.Length);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Passes n1 and the received bytes to the backend's check and returns its int result
		/// unchanged. Android also passes the current key type, which native paths do not receive.
		/// </summary>
		public static int chkKeyValidationCorrectNonceSrc(int n1,byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	nCorrect = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						// The argument order for the Java method is key type, then n1, then src.
						nCorrect = jobj_Tutil.Call<int>("ChkKeyValidationCorrect", getKlKeyType(), n1, src);
					}
				}
				return nCorrect;
			}
			else
			{
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					return	I_W_chkKeyValidationCorrectNonceSrc(n1,src,(uint) src.Length);
				}
				else
				{
					return	W_chkKeyValidationCorrectNonceSrc(n1,src,(uint) src.Length);
				}
			}
		}

		/// <summary>
		/// Variant of the check that also takes nXor. On Android the current key type is again
		/// prepended, so the Java argument order is type, n1, nXor, src.
		/// </summary>
		public static int chkKeyValidationFailedNonceXorSrc(int n1,int nXor, byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int	nCorrect = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						nCorrect = jobj_Tutil.Call<int>("ChkKeyValidationFailed",getKlKeyType(),n1,nXor,src);
					}
				}
				return nCorrect;
			}
			else
			{
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					return	I_W_chkKeyValidationFailedNonceXorSrc(n1,nXor,src,(uint) src.Length);
				}
				else
				{
					return	W_chkKeyValidationFailedNonceXorSrc(n1,nXor,src,(uint) src.Length);
				}
			}
		}

		/// <summary>
		/// Combines a timestamp header string with a payload. Android passes the string directly.
		/// Native paths send it as a NUL-terminated ASCII byte string and give the output enough
		/// room for payload plus header.
		/// </summary>
		public static byte[] addTimeStampToData(string tsH, byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("addTimeStampToData", tsH, src);
					}
				}
				return r;
			}
			else
			{
				// The appended "\0" gives the native side a C-style terminator, so "ab" becomes
				// three bytes {0x61,0x62,0x00}. Characters outside ASCII are encoded as '?'.
				byte[]	tsHBuf = System.Text.Encoding.ASCII.GetBytes(tsH + "\0");
				uint srcLen = 0;
				// A null payload is allowed on native paths: it is passed with length 0, so only
				// the header contributes to the buffer size.
				if (src != null)
					srcLen = (uint)src.Length;

				// A 10-character header and a 100-byte payload give 100 + 11 = 111 bytes of output
				// capacity.
				int neededSize = (int)srcLen + tsHBuf.Length;

				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_addTimeStampToData(tsHBuf, src, srcLen,buf, (uint)buf.Length);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_addTimeStampToData(tsHBuf, src, srcLen,buf, (uint)buf.Length);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Wraps a payload in a packet, with flags for encryption and gzip. The Java method takes
		/// src first and the flags after it, while the native functions take the flags first.
		/// </summary>
		public static byte[] encapsulateSecUDPEncGZIP(bool enc, bool gzipEncoding, byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("EncapsulateSecUDP", src, enc, gzipEncoding);
					}
				}
				return r;
			}
			else
			{
				// Adds 128 bytes of headroom over the payload for whatever the packing adds, so
				// 1000 bytes in gives a 1128-byte buffer. Output larger than that cannot be
				// returned.
				int neededSize = src.Length + 128;
				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_encapsulateSecUDPEncGZIP(enc,gzipEncoding,src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_encapsulateSecUDPEncGZIP(enc,gzipEncoding,src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Unpacks a packet made by encapsulateSecUDPEncGZIP and returns the payload. Native paths
		/// use the same 128-byte headroom as encapsulation and trim the output to the returned
		/// length.
		/// </summary>
		public static byte[] decapsulateSecUDPStatusCode(byte[] src,ref int returnCode)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("DecapsulateSecUDP", src, src.Length,returnCode);
					}
				}
				return r;
			}
			else
			{
				int neededSize = src.Length + 128;
				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					// On native paths the status code is written through the ref parameter
					// straight into the caller's variable.
					int	len = I_W_decapsulateSecUDPStatusCode(src,(uint) src.Length, buf, (uint)neededSize, ref returnCode);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_decapsulateSecUDPStatusCode(src,(uint) src.Length, buf, (uint)neededSize, ref returnCode);
					return ArrayCopy(buf, len);
				}
			}
		}
		
		/// <summary>
		/// Inflates gzip data. Android delegates to Java. Other platforms use the managed
		/// GZipStream rather than a native call, copying the output in 4096-byte chunks into a
		/// growing MemoryStream.
		/// </summary>
		public static byte[] decompress(byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("decompress", src);
					}
				}
				return r;
			}
			else
			{
				// The MemoryStream grows as needed, so no output size has to be known in advance.
				MemoryStream os = new MemoryStream();
				MemoryStream input = new MemoryStream(src);
				System.IO.Compression.GZipStream gzs = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);

				byte []buf = new byte[MAX_BUFFER_SIZE];
				int len;
				// Read returns 0 at the end of the stream. For 10000 inflated bytes the loop runs
				// with reads of 4096, 4096 and 1808, then stops. Corrupt input makes GZipStream
				// throw out of this loop.
				while ((len =gzs.Read(buf, 0, buf.Length)) > 0)
					os.Write(buf, 0, len);

				input.Close();
				gzs.Close();
				// ToArray returns only the bytes written, not the stream's spare capacity.
				byte []outBytes = os.ToArray();
				os.Close();
				return outBytes;
			}
		}

		/// <summary>
		/// Compresses through the backend. Native paths allow src.Length + 128 bytes, which covers
		/// small inputs that grow when compressed. For 50 bytes the buffer holds 178.
		/// </summary>
		public static byte[] compressDeflater(byte[] src)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[]	r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("compressDeflater", src);
					}
				}
				return r;
			}
			else
			{
				int neededSize = src.Length + 128;
				byte[]	buf = new byte[neededSize];
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					int	len = I_W_compressDeflater(src, (uint)src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
				else
				{
					int	len = W_compressDeflater(src,(uint) src.Length, buf, (uint)neededSize);
					return ArrayCopy(buf, len);
				}
			}
		}

		/// <summary>
		/// Sets a validity flag that timeStampIsValid reads back from the same backend.
		/// </summary>
		public static void setTimeStampValid(bool v)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("setTimeStampValid", v);
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_setTimeStampValid(v);
			}
			else
			{
				W_setTimeStampValid(v);
			}
		}

		/// <summary>
		/// Reports the flag last set by setTimeStampValid, or whatever the backend holds.
		/// </summary>
		public static bool timeStampIsValid()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				bool tv = false;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						tv = jobj_Tutil.Call<bool>("timeStampIsValid");
					}
				}
				return tv;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return	I_W_timeStampIsValid();
			}
			else
			{
				return	W_timeStampIsValid();
			}
		}

		/// <summary>
		/// Turns a header string into a 64-bit value. Android passes the string and gets a Java
		/// long. iOS reads the value from an 8-byte host-order buffer. Other platforms get the long
		/// returned directly.
		/// </summary>
		public static long decryptTimeStamp(string tsHeader)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				long tv = -1;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						tv = jobj_Tutil.Call<long>("decryptTimeStampHeader", tsHeader);
					}
				}
				return tv;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// NUL-terminated ASCII, as for every string passed to the native side.
				byte[] buftsh = System.Text.Encoding.ASCII.GetBytes(tsHeader + "\0");
				byte[] buf = new byte[8];
				// The int returned by this call is not read. The result is taken only from buf.
				I_W_decryptTimeStamp_32(buftsh, buf, (uint)buf.Length);
				return System.BitConverter.ToInt64(buf, 0);
			}
			else
			{
				// Desktop receives the long directly from the native function, so no byte
				// conversion is needed.
				byte[] buftsh = System.Text.Encoding.ASCII.GetBytes(tsHeader + "\0");
				return	W_decryptTimeStamp(buftsh);
			}
		}

		/// <summary>
		/// Stores the header on the backend and returns its int status. getTimeStampHeader reads it
		/// back.
		/// </summary>
		public static int setTimeStampHeader(string tsHeader)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				int tv = -1;;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						tv = jobj_Tutil.Call<int>("setTimeStampHeader",	tsHeader);
					}
				}
				return tv;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// The string is passed as a NUL-terminated ASCII byte buffer, since the native
				// side takes a raw byte pointer.
				byte[] buftsh = System.Text.Encoding.ASCII.GetBytes(tsHeader + "\0");
				return I_W_setTimeStampHeader(buftsh);
			}
			else
			{
				byte[] buftsh = System.Text.Encoding.ASCII.GetBytes(tsHeader + "\0");
				return	W_setTimeStampHeader(buftsh);
			}
		}

		/// <summary>
		/// Returns the stored header as a string. Native paths read at most 128 bytes and decode
		/// only the length the backend reports. Any NUL the backend counts in that length becomes a
		/// '\0' character in the string.
		/// </summary>
		public static string getTimeStampHeader()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				byte[] r = null;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = jobj_Tutil.Call<byte[]>("getTimeStampHeaderBytes");
					}
				}
				return System.Text.Encoding.ASCII.GetString(r);
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// A 128-byte cap: longer headers cannot be returned on native paths.
				byte[]	buf = new byte[128];
				int ret = I_W_getTimeStampHeader(buf, (uint)buf.Length);
				// Trims the buffer to the reported length so that unused zero bytes do not become
				// characters in the string.
				byte[] tmp = ArrayCopy(buf, ret);
				return System.Text.Encoding.ASCII.GetString(tmp);
			}
			else
			{
				byte[]	buf = new byte[128];
				int ret = W_getTimeStampHeader(buf, (uint)buf.Length);
				byte[] tmp = ArrayCopy(buf, ret);
				return System.Text.Encoding.ASCII.GetString(tmp);
			}
		}

		/// <summary>
		/// Checks a signature over a JSON string. On Android the Java method returns an int, where
		/// 0 means valid, and it is mapped to true. Native paths return a bool directly.
		/// </summary>
		public static bool chkJSONStringDigitalSignature(string jString, string sigString)
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				bool r = false;
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						r = (jobj_Tutil.Call<int>("ChkJSONStringDigitalSignature", jString, sigString) == 0) ? true : false;
					}
				}
				return r;
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// Both strings go to the native side as NUL-terminated ASCII, so non-ASCII JSON
				// text reaches the check as '?' characters.
				byte[]	botA = System.Text.Encoding.ASCII.GetBytes(jString + "\0");
				byte[]	botB = System.Text.Encoding.ASCII.GetBytes(sigString + "\0");
				return	I_W_chkJSONStringDigitalSignature(botA, botB);
			}
			else
			{
				byte[]	botA = System.Text.Encoding.ASCII.GetBytes(jString + "\0");
				byte[]	botB = System.Text.Encoding.ASCII.GetBytes(sigString + "\0");
				return	W_chkJSONStringDigitalSignature(botA, botB);
			}
		}

		/// <summary>
		/// Runs the backend's own key storage test; no result comes back to managed code.
		/// </summary>
		public static void selfAesKeyStorageTest()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("selftAesKeyStorageTest");
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_selfAesKeyStorageTest();
			}
			else
			{
				W_selfAesKeyStorageTest();
			}
		}

		/// <summary>
		/// Runs the backend's self-test; any output stays on the native or Java side.
		/// </summary>
		public static void selfTesting()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				using (var jcls_Tutil = new AndroidJavaClass("com.calritro.aidlservice.internal.Tutil"))
				{
					using (var	jobj_Tutil = jcls_Tutil.CallStatic<AndroidJavaObject>("getInstance"))
					{
						jobj_Tutil.Call("selfTesting");
					}
				}
			}
			else if	(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				I_W_selfTesting();
			}
			else
			{
				W_selfTesting();
			}
		}



		#endregion

		/// <summary>
		/// Trims a filled buffer to the length a backend reported. It returns null for a null
		/// source or a negative length, which is how native error codes surface to callers. A
		/// length of 0 gives an empty array.
		/// </summary>
		private	static	byte[] ArrayCopy(byte[] src, int length)
		{
			// Negative lengths are treated as failure, so a return of -1 becomes a null result
			// instead of an exception.
			if (src == null || length < 0)
			{
				return null;
			}

			// The length must not exceed src.Length, or Array.Copy throws. For a 16-byte buffer,
			// length 16 copies it all and length 8 copies the first half.
			byte[] ds = new byte[length];
			System.Array.Copy(src, ds, length);
			return ds;
		}

	}
}
