/*
 * Stores persistent key-value settings in a JSON object held by one shared instance and saved to
 * dcSDK.dat in a taltatro folder under the application path. instance() creates the folder and an
 * empty file if needed, then loads the entire file into memory. Getters read only the in-memory
 * object. Every setter and remove rewrites the whole file. A single static lock guards both
 * creation of the instance and file access.
 */
using System;
using System.Text;
using SimpleJson;
using UnityEngine;
using System.IO;

namespace FenriRix
{
	/// <summary>
	/// Taltatro 持久化数据工具.
	/// </summary>
	class TaltatroPersistSettings
	{
		
		public static readonly string CONFIG = "config";
		public static readonly string KEY_DEVICE_ID = "key_device_id";
		public static readonly string KEY_INSTALLATION_ID = "inst_id";
		public static readonly string KEY_KL_TIMESTAMP = "kl_time";
		public static readonly string KEY_IPLIST = "iplist";
		public static readonly string KEY_DEBUG_MODE = "debug_mode";
		public static readonly string KEY_PREFERENCE = "preference";
		public static readonly string KEY_SDK_VERSION_CORE = "v_core";

		/// <summary>
		/// Locks in C# are reentrant, so readFromFile can take this lock again while instance()
		/// already holds it.
		/// </summary>
		private static readonly object GLOBAL_LOCK = new object();
		private static TaltatroPersistSettings _Instance = null;
		private string mPath;
		private SimpleJson.JsonObject mSettings;

		private TaltatroPersistSettings(string path)
		{
			mPath = path;
			mSettings = readFromFile (path);
			// A freshly created empty file does not parse, so it starts as an empty object.
			if (mSettings == null) {
				mSettings = new SimpleJson.JsonObject();
			}
		}

		/// <summary>
		/// Gets the taltatro path.
		/// </summary>
		/// <returns>The taltatro path.</returns>
		public static string getTaltatroPath(){
			return string.Format ("{0}/taltatro/",TaltatroCore.ApplicationPath);
		}

		public static TaltatroPersistSettings instance()
		{
			// Creating the folder, the file and the instance under the lock keeps two callers from
			// each building an instance.
			lock (GLOBAL_LOCK) {
				if (_Instance == null) {
					try {
						string dirPath = getTaltatroPath();
						if (!Directory.Exists (dirPath)) {
							Directory.CreateDirectory (dirPath);
						}
						string path = string.Format ("{0}/dcSDK.dat", dirPath);
						if (!File.Exists (path)) {
							FileStream fs = File.Create (path);
							fs.Close ();
						}

						_Instance = new TaltatroPersistSettings (path);
					} catch (Exception ex) {
						UnityEngine.Debug.Log (ex.ToString ());
						_Instance = null;
					}
				}
			}

			return _Instance;
		}

		public string getString(string key){
			return mSettings.getString (key);
		}

		public bool setString(string key, string val){
			// Removing an existing key first lets Add store the new value. The method returns true
			// whenever writing does not throw.
			if (containsKey (key)) {
				mSettings.Remove(key);
			}
			mSettings.Add (key, val);
			// The whole JSON text is written on every set, so file cost grows with the number of
			// keys.
			writeToFile (mPath, mSettings.ToString ());
			return true;
		}

		public int getInt(string key){
			return mSettings.getInt (key);
		}

		public bool setint(string key, int val){
			if (containsKey (key)) {
				mSettings.Remove(key);
			}
			mSettings.Add (key, val);
			writeToFile (mPath, mSettings.ToString ());
			return true;
		}
							
		public long getLong(string key){			
			return mSettings.getInt64 (key);
		}
			
		public bool setLong(string key,long val){
			if (containsKey (key)) {
				mSettings.Remove(key);
			}
			mSettings.Add (key, val);
			writeToFile (mPath, mSettings.ToString ());
			return true;
		}

		public double getDouble(string key){			
			return mSettings.getDouble (key);
		}
			
		public bool setDouble(string key, double val){
			if (containsKey (key)) {
				mSettings.Remove(key);
			}
			mSettings.Add (key, val);
			writeToFile (mPath, mSettings.ToString ());
			return true;
		}	

		public JsonObject getJsonObject(string key){
			return mSettings.getJsonObject(key);
		}

		public bool setJsonObject(string key,JsonObject val){
			if (containsKey (key)) {
				mSettings.Remove(key);
			}
			mSettings.Add (key, val);
			writeToFile (mPath, mSettings.ToString ());
			return true;
		}

		public bool containsKey(string Key){
			return mSettings.ContainsKey (Key);
		}

		/// <summary>
		/// Removing an absent key still rewrites the file.
		/// </summary>
		public void remove(string key){
			mSettings.Remove (key);
			writeToFile (mPath, mSettings.ToString ());
		}

		private JsonObject readFromFile (string path) {
			JsonObject jsonObj = null;
			lock (GLOBAL_LOCK) {
				byte[] arData = File.ReadAllBytes(path);
				object outStr;
				// An empty or invalid file leaves jsonObj null. A file holding valid JSON that is
				// not an object fails the cast, and the exception surfaces through the catch in
				// instance().
				bool result = SimpleJson.SimpleJson.TryDeserializeObject(Encoding.UTF8.GetString(arData),out outStr);
				if (result) {
					jsonObj = (JsonObject)outStr;
				}
			}
			return jsonObj;
		}

		private void writeToFile(string path, string data)
		{
			lock (GLOBAL_LOCK) {
				File.WriteAllBytes(path,Encoding.UTF8.GetBytes(data));
			}
		}
	}
}
