using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FenriRix
{
	/// <summary>
	/// A thin wrapper of the native sqlite3 library for LocalStorageDBHelper.
	/// </summary>
	internal class SqliteWrapper
	{
		/// <summary>
		/// Every import below binds to this file name through the runtime's native loader.
		/// </summary>
		private const string SQLITE = "libsqlite3.so.0";
		private const int SQLITE_ROW = 100;
		private const int SQLITE_INTEGER = 1;
		private const int SQLITE_FLOAT = 2;
		private const int SQLITE_TEXT = 3;
		private const int SQLITE_BLOB = 4;

		[DllImport(SQLITE)] private static extern int sqlite3_open(byte[] filename, out IntPtr db);
		[DllImport(SQLITE)] private static extern int sqlite3_close(IntPtr db);
		[DllImport(SQLITE)] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int nByte, out IntPtr stmt, IntPtr tail);
		[DllImport(SQLITE)] private static extern int sqlite3_step(IntPtr stmt);
		[DllImport(SQLITE)] private static extern int sqlite3_finalize(IntPtr stmt);
		[DllImport(SQLITE)] private static extern int sqlite3_column_count(IntPtr stmt);
		[DllImport(SQLITE)] private static extern IntPtr sqlite3_column_name(IntPtr stmt, int col);
		[DllImport(SQLITE)] private static extern int sqlite3_column_type(IntPtr stmt, int col);
		[DllImport(SQLITE)] private static extern int sqlite3_column_int(IntPtr stmt, int col);
		[DllImport(SQLITE)] private static extern long sqlite3_column_int64(IntPtr stmt, int col);
		[DllImport(SQLITE)] private static extern double sqlite3_column_double(IntPtr stmt, int col);
		[DllImport(SQLITE)] private static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);
		[DllImport(SQLITE)] private static extern IntPtr sqlite3_column_blob(IntPtr stmt, int col);
		[DllImport(SQLITE)] private static extern int sqlite3_column_bytes(IntPtr stmt, int col);
		[DllImport(SQLITE)] private static extern IntPtr sqlite3_errmsg(IntPtr db);

		private string mPath;
		private IntPtr mDb = IntPtr.Zero;

		public SqliteWrapper(string path)
		{
			mPath = path;
		}

		public bool Open()
		{
			// sqlite3_open can return a handle even when it fails, so Close tests only the handle
			// and releases that one too.
			return sqlite3_open(utf8(mPath), out mDb) == 0;
		}

		public void Close()
		{
			if (mDb != IntPtr.Zero)
				sqlite3_close(mDb);
			mDb = IntPtr.Zero;
		}

		/// <summary>Runs one statement; returns the result of its step (101 is done) or the error of its prepare.</summary>
		public int executeNonQuery(string sql)
		{
			IntPtr stmt;
			// A length of -1 makes sqlite read the SQL up to its NUL terminator, which utf8
			// appends.
			int code = sqlite3_prepare_v2(mDb, utf8(sql), -1, out stmt, IntPtr.Zero);
			if (code != 0) {
				TaltatroLog.e("sqlite prepare failed: " + Marshal.PtrToStringUTF8(sqlite3_errmsg(mDb)) + " SQL: " + sql);
				return code;
			}
			code = sqlite3_step(stmt);
			// 101 is SQLITE_DONE; the statement is finalized whatever the step returned.
			if (code != 101)
				TaltatroLog.e("sqlite step failed: " + Marshal.PtrToStringUTF8(sqlite3_errmsg(mDb)) + " SQL: " + sql);
			sqlite3_finalize(stmt);
			return code;
		}

		public IntPtr Prepare(string sql)
		{
			IntPtr stmt;
			if (sqlite3_prepare_v2(mDb, utf8(sql), -1, out stmt, IntPtr.Zero) != 0) {
				TaltatroLog.e("sqlite prepare failed: " + Marshal.PtrToStringUTF8(sqlite3_errmsg(mDb)) + " SQL: " + sql);
				// Callers must check for IntPtr.Zero and must Finalize any other handle.
				return IntPtr.Zero;
			}
			return stmt;
		}

		public bool Step(IntPtr stmt)
		{
			// False both when rows run out and on an error, so a read loop stops either way.
			return sqlite3_step(stmt) == SQLITE_ROW;
		}

		public int GetInt(IntPtr stmt, int col)
		{
			// Reads only 32 bits; GetFieldValue reads integers as long.
			return sqlite3_column_int(stmt, col);
		}

		public int GetFieldCount(IntPtr stmt)
		{
			return sqlite3_column_count(stmt);
		}

		public string GetFieldName(IntPtr stmt, int col)
		{
			return Marshal.PtrToStringUTF8(sqlite3_column_name(stmt, col));
		}

		public Type GetFieldType(IntPtr stmt, int col)
		{
			switch (sqlite3_column_type(stmt, col)) {
			case SQLITE_INTEGER: return typeof(long);
			case SQLITE_FLOAT: return typeof(double);
			case SQLITE_TEXT: return typeof(string);
			case SQLITE_BLOB: return typeof(byte[]);
			// An SQL NULL value also gives null.
			default: return null;
			}
		}

		public object GetFieldValue(IntPtr stmt, int col)
		{
			switch (sqlite3_column_type(stmt, col)) {
			case SQLITE_INTEGER: return sqlite3_column_int64(stmt, col);
			case SQLITE_FLOAT: return sqlite3_column_double(stmt, col);
			// Arguments run left to right, so the text is fetched before its byte count, the order
			// sqlite needs for the count to match that text.
			case SQLITE_TEXT: return Marshal.PtrToStringUTF8(sqlite3_column_text(stmt, col), sqlite3_column_bytes(stmt, col));
			case SQLITE_BLOB:
				byte[] blob = new byte[sqlite3_column_bytes(stmt, col)];
				// An empty blob may come back as a null pointer, so the copy is skipped.
				if (blob.Length > 0)
					Marshal.Copy(sqlite3_column_blob(stmt, col), blob, 0, blob.Length);
				return blob;
			default: return null;
			}
		}

		public void Finalize(IntPtr stmt)
		{
			sqlite3_finalize(stmt);
		}

		private static byte[] utf8(string s)
		{
			// The trailing NUL is needed by sqlite3_open and by the -1 length passed to prepare.
			return Encoding.UTF8.GetBytes(s + "\0");
		}
	}
}
