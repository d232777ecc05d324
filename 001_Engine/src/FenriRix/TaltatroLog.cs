/*
 * Writes leveled messages to the Unity console, each prefixed with a UTC ISO 8601 time tag. The
 * threshold is resolved lazily on the first check from persisted settings and then cached in
 * DEBUG_LEVEL.
 */
using System;
using UnityEngine;

namespace FenriRix
{
	class TaltatroLog
	{
		/// <summary>
		/// Larger numbers mean more severe levels, and a message prints when its level is at or
		/// above DEBUG_LEVEL.
		/// </summary>
		public static readonly int DEBUG = 3;
		public static readonly int WARN = 5;
		public static readonly int ERROR = 6;
		public static readonly int UNDEFINED = -1;
		public static int DEBUG_LEVEL = UNDEFINED;

		public static void log(string msg) {
			TaltatroLog.d(msg);
		}

		public static void d(string msg, params object[] list){
			prn (DEBUG, msg, list);
		}

		public static void w(string msg, params object[] list){
			prn (WARN, msg, list);
		}

		public static void e(string msg, params object[] list){
			prn (ERROR, msg, list);
		}

		static void prn(int level, string msg, params object[] list){
			if (isLevelPrint (level)) {
				string str;
				// string.Format is applied only when arguments are given, so a message containing
				// braces and no arguments prints unchanged.
				if (list != null && list.Length > 0)
					str = string.Format (msg, list);
				else
					str = msg;

				if (level == ERROR)
					Debug.LogErrorFormat ("{0} {1}", getTimeTag (), str);
				else if (level == WARN)
					Debug.LogWarningFormat ("{0} {1}", getTimeTag (), str);
				else
					Debug.LogFormat ("{0} {1}", getTimeTag (), str);
			}
		}
			
		static bool isLevelPrint(int level) {
			// The method returns false without caching while the application path is empty or the
			// settings cannot load, so the next call tries again.
			if (DEBUG_LEVEL == TaltatroLog.UNDEFINED) {
				if (string.IsNullOrEmpty (TaltatroCore.ApplicationPath)) {
					return false;
				}
				TaltatroPersistSettings config = TaltatroPersistSettings.instance ();
				if (config == null) {
					return false;
				}
					
				int debug_mode = config.getInt (TaltatroPersistSettings.KEY_DEBUG_MODE);
				//默认打开debug
				debug_mode = 1;
				// With DEBUG_LEVEL 3, messages at levels 3, 5 and 6 all print. With 6, only errors
				// print.
				DEBUG_LEVEL = (debug_mode == 1) ? TaltatroLog.DEBUG : TaltatroLog.ERROR;
			}

			return DEBUG_LEVEL <= level;
		}					

		static string getTimeTag(){			
			return TaltatroDateUtils.toIso8601(System.DateTime.UtcNow);
		}
	}
}
