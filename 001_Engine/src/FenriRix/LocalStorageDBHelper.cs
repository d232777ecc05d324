/*
 * Stores TaltatroObject instances as rows in a local SQLite file and reads them back as objects.
 * Writes flatten each object into columns: fixed metadata columns, one column per exposed field or
 * property and per dynamic key, nested objects spread under "/parent/child" column names, and
 * referenced objects kept as a small JSON stub holding a type name and an object id. Reads rebuild
 * the nested JSON from those column names, expand stubs through a further local query, and turn
 * each row back into an object with TaltatroObject.fromJson. Every statement is prepared or
 * executed as a task on the dispatcher named by DBWriter, and the calling thread blocks on the
 * shared mLocker event until that task signals.
 */
using UnityEngine;

using System.Collections;
using System.Collections.Generic;
using System;
using System.Text;
using System.Threading;
using System.Reflection;

using SimpleJson;

namespace FenriRix
{
	/// <summary>
	/// There is one shared instance, obtained through instance(). Each public override reads its
	/// arguments from a command multimap, where keys such as insert, update, delete, select, where,
	/// orderby, limit, offset, count, updateData, set, add and atomic select the operation and
	/// carry its values.
	/// </summary>
	internal class LocalStorageDBHelper : TaltatroDataProvider {
		/// <summary>
		/// Created lazily by instance() and cleared by disposeObject, so the next instance() call
		/// opens the database file again.
		/// </summary>
		private static LocalStorageDBHelper _instance;

		/// <summary>
		/// Connection opened once in the constructor and closed by disposeObject.
		/// </summary>
		SqliteWrapper mSqliteConn;
		/// <summary>
		/// Starts unsignaled. Each operation resets it, queues its SQL work, and waits on it. The
		/// queued delegate writes its result into a captured local before calling Set, so that
		/// value is ready when WaitOne returns.
		/// </summary>
		AutoResetEvent mLocker = new AutoResetEvent(false);

		/// <summary>
		/// Every operation looks up the dispatcher by this same name, so all statements are queued
		/// on one dispatcher.
		/// </summary>
		private const string DBWriter = "LocalStorageDBHelperDBWriter";

		/// <summary>
		/// Returns the shared helper, creating it and opening the database file on first use.
		/// </summary>
		public static LocalStorageDBHelper instance()
		{
			if (_instance == null) _instance = new LocalStorageDBHelper();
			return _instance;
		}

		/// <summary>
		/// Opens opdb.db under the application path. A failed open is only logged, and the
		/// constructor still completes.
		/// </summary>
		private LocalStorageDBHelper() {
			string filePath = TaltatroCore.ApplicationPath + "/opdb.db";
            TaltatroLog.d("The DB filePath is " + filePath);
            mSqliteConn = new SqliteWrapper(filePath);
			if (! mSqliteConn.Open()) TaltatroLog.e("The sqlite open failed.");
		}

		/// <summary>
		/// Closes the connection and clears the static reference, so a later instance() call builds
		/// a new helper.
		/// </summary>
		private void disposeObject() {
			UnityEngine.Debug.Log("LocalStorageDBHelper released");
			if (mSqliteConn != null) mSqliteConn.Close();
			mSqliteConn = null;
			LocalStorageDBHelper._instance = null;
		}


		/// <summary>
		/// Does nothing when no instance exists; otherwise closes the connection so the next
		/// instance() call reopens the file.
		/// </summary>
		internal static void destroy() {
			if (LocalStorageDBHelper._instance == null) return;
			LocalStorageDBHelper._instance.disposeObject();
			LocalStorageDBHelper._instance = null;
		}

		/// <summary>
		/// Builds a CREATE TABLE IF NOT EXISTS statement from the object's current shape and runs
		/// it, blocking until the dispatcher task finishes. Columns come from the metadata keys,
		/// the exposed or reference members found by reflection, and the object's dynamic keys.
		/// Because of IF NOT EXISTS, a table that already exists keeps the columns it has.
		/// </summary>
		public override TaltatroError createTable(object obj, string className) {
			TaltatroObject taltatroObject = (TaltatroObject)obj;

			// Build create table statement
			StringBuilder sb = new StringBuilder();

			var tableName = className;
			// A registered custom type gets a hashed table name. Any other class name is used as
			// given, quoted.
			var clazz = TaltatroObject.getCustomTypeWithTypeName(className);
			if (clazz != null)
			{
				tableName = ReflectiveFieldHelper.getTableName(clazz);
				if (tableName == null || tableName.Length == 0)
					tableName = clazz.Name;
			}

			if (clazz != null)
			{
				// The name is T followed by two 8-digit hex values: the stable hash of the table
				// name and a hash of the type. For example, hashes 0x1A2B3C4D and 0x5 give
				// T1A2B3C4D00000005. query, insert and delete build the same expression, so all
				// four must stay in step to reach the same table.
				sb.Append("CREATE TABLE IF NOT EXISTS T")
					.AppendFormat("{0:X08}{1:X08}", Utils.GetStableHashCode(tableName), ReflectiveFieldHelper.GetHashCodeByType(clazz));
			}
			else
			{
				sb.Append("CREATE TABLE IF NOT EXISTS ")
						.Append(quoteName(tableName));
			}

			// Metadata columns. objectId is the primary key, which is what lets insert's INSERT OR
			// REPLACE overwrite the row that has the same id.
			sb.Append(" (").Append(TaltatroDefinition.KEY_JSON_OBJECTID)
					.Append(" TEXT PRIMARY KEY")
					.Append(", ").Append(TaltatroDefinition.KEY_JSON_CLASSNAME)
					.Append(" TEXT")
					.Append(", ").Append(TaltatroDefinition.KEY_JSON_CREATION_TIME)
					.Append(" TEXT")
					.Append(", ").Append(TaltatroDefinition.KEY_JSON_MODIFIED_TIME)
					.Append(" TEXT")
					.Append(", ").Append(TaltatroDefinition.KEY_JSON_PERMISSION)
					.Append(" TEXT");

			Type type = obj.GetType();

			// A plain TaltatroObject has no declared members to reflect, so only its dynamic keys
			// become columns.
			if (type != typeof(TaltatroObject))
			{
				var peMembers = ReflectiveFieldHelper.GetFieldsAndProperties(type);
				foreach (var peMember in peMembers)
				{
					// Members marked neither as exposed nor as reference get no column.
					if ((peMember.IsTaltatroExpose == false) && (peMember.IsTaltatroReference == false))
					{
						continue;
					}

					// Reflection may already mark the member as a reference; the checks below can
					// also force it.
					bool isReferenceAttr = ReflectiveFieldHelper.isReferenceType(type, peMember.Name);

					// PE is a Field or Property
					var localType = peMember.DataType;
					var localValue = peMember.GetValue(obj);

					// if its type is TaltatroReferenceObject or TaltatroFile, add a column to access it
					// when their data is null, this will be resolved on inserting
					if ((localType == typeof(TaltatroReferenceObject)) ||
						(localType == typeof(TaltatroFile)))
					{
						// A member declared as a reference wrapper or a file always gets a single
						// TEXT column, whatever its current value.
						isReferenceAttr = true;
						if ((localValue != null) && (localType == typeof(TaltatroReferenceObject)))
							localValue = ((TaltatroReferenceObject)localValue).taltatroObject;
					}

					// Nested non-reference objects are flattened. With a value, that object's own
					// columns are added under the prefix "/member/", so a member pos whose object
					// has x gives the column `/pos/x`. With null, one TEXT column with the plain
					// member name is created instead.
					if (TaltatroObject.isExtendedClass(localType) || isReferenceAttr)
					{
						if (isReferenceAttr)
						{
							sb.Append(", ").Append(quoteName(peMember.Name)).Append(" TEXT");
						}
						else
						{
							if (localValue != null)
							{
								sb.Append(generateCreateTableString((TaltatroObject)localValue, localValue.GetType(), "/" + peMember.Name + "/"));
							}
							else {
								// Nested TaltatroObject is set to null, store it as a string
								sb.AppendFormat(", {0} TEXT", quoteName(peMember.Name));
							}
						}
					}
					else {
						// Scalar members get the SQL type that dbTypeByType picks for the declared
						// type.
						sb.AppendFormat(", {0} {1}", quoteName(peMember.Name), dbTypeByType(localType));
					}
				}
			}

			// Dynamic keys are typed from their current values, so the types are set by whichever
			// object first creates the table.
			ICollection<string> keys = taltatroObject.getKeys();
			if (keys != null)
			{
				foreach (string key in keys)
				{
					object val = taltatroObject.get(key);
					if (typeof(TaltatroFile).IsAssignableFrom(val.GetType()) ||
						typeof(TaltatroReferenceObject).IsAssignableFrom(val.GetType()))
					{
						sb.AppendFormat(", {0} TEXT", quoteName(key));
					} else if (typeof(TaltatroObject).IsAssignableFrom(val.GetType()))
					{
						sb.Append(generateCreateTableString((TaltatroObject)val, val.GetType(), "/" + key + "/"));
					}
					else {
						sb.AppendFormat(", {0} {1}", quoteName(key), dbTypeByObject(val));
					}
				}
			}
			sb.Append(");");
			
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(DBWriter);
			string SQL = sb.ToString();
			TaltatroError ret = new TaltatroError();
			// Reset before queueing, so WaitOne waits for this task's Set rather than for a signal
			// left over from earlier.
			this.mLocker.Reset();

			taskDispatcher.enqueueTask(delegate() {
				int code = mSqliteConn.executeNonQuery(SQL);
				// Any result code from executeNonQuery other than 101 is reported as ERROR with
				// the code in the message. Otherwise ret stays as it was created.
				if (code != 101)
				{
					ret.Code = TaltatroError.ERROR;
					ret.AppendedMessage = "createTable to local storage failed. Code is " + code;
				}
				this.mLocker.Set();
			});
			// Blocks the caller until the queued delegate has run and filled ret.
			this.mLocker.WaitOne();

			return ret;
		}

		/// <summary>
		/// Expects the first insert entry to be a two-element list [object, className]. Any other
		/// shape returns INVALID_PARAMETER.
		/// </summary>
		public override TaltatroError insert(LinkedListMultimap<string, object> commands) {
			ArrayList args = (ArrayList)getFirstElement(commands, "insert");
			if (args == null || args.Count != 2) return new TaltatroError(TaltatroError.INVALID_PARAMETER);

			TaltatroObject obj = (TaltatroObject)args[0];
			string className = (string)args[1];
			return insert(obj, className);
		}


		/// <summary>
		/// Builds a SELECT from the select, where, orderby, limit, offset and count entries and
		/// turns each row back into a TaltatroObject. Errors go into error, which is created when
		/// null. A missing or multi-valued select returns null; later failures return an empty or
		/// partial list instead.
		/// </summary>
		public override IList query(LinkedListMultimap<string, object> commands, TaltatroError error)
		{
			// Parameter parsing
			string selectArrayEl0 = null;

			if (error == null) error = new TaltatroError();

			if (commands.containsKey("select")) {
				LinkedList<object> selects = commands.get("select");
				if (selects.Count != 1) { error.Code = TaltatroError.INVALID_PARAMETER; return null; }
				selectArrayEl0 = (string)LinkedListHelper.get(0, selects);
			}
			else { error.Code = TaltatroError.INVALID_PARAMETER; return null; }

			// count must equal 1 to switch to counting mode. The result is then a one-element list
			// holding the row count.
			bool hasCount = commands.containsKey("count") && Convert.ToInt32(getFirstElement(commands, "count")) == 1;
			Type realType = TaltatroObject.getCustomTypeWithTypeName(selectArrayEl0);

			StringBuilder sb = new StringBuilder();

			if (hasCount) sb.Append("SELECT COUNT(_Id)");
			else sb.Append("SELECT *");

			// Table naming matches createTable and insert, so a query for a registered type
			// reaches the table insert wrote.
			if (realType != null) {
				string tableName = ReflectiveFieldHelper.getTableName(realType);
				if (tableName == null || tableName.Length == 0) tableName = realType.Name;
				sb.Append(" FROM T")
					.AppendFormat("{0:X08}{1:X08}", Utils.GetStableHashCode(tableName), ReflectiveFieldHelper.GetHashCodeByType(realType));
			}
			else sb.Append(" FROM ").Append(quoteName(selectArrayEl0));

			// Adds a WHERE clause only when a where entry exists.
			sb.Append(this.generateCondition(commands, true));

			if (commands.containsKey("orderby"))
			{
				sb.Append(" ORDER BY ");
				LinkedList<object> orderbyV = commands.get("orderby");

				if (orderbyV != null)
				{
					// Each orderby entry is a [column, direction] list. The column goes through
					// generateName, so "pos.x" becomes `/pos/x`. Any direction other than DESC, in
					// any letter case, becomes ASC.
					for (int i = 0; i < orderbyV.Count; ++i)
					{
						if (i != 0) sb.Append(", ");
						ArrayList order = (ArrayList)LinkedListHelper.get(i, orderbyV);
						string orderColumn = (string)order[0];
						string direction = Convert.ToString(order[1]).Trim();
						sb.Append(generateName(orderColumn))
							.Append(" ")
							.Append(string.Equals(direction, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC")
							.Append(" ");
					}
				}

			}

			if (commands.containsKey("limit"))
			{
				sb.Append(" LIMIT ");
				// limit and offset are converted to int before they are appended, so only their
				// numeric text reaches the SQL.
				int limit = Convert.ToInt32(getFirstElement(commands, "limit"));
				sb.Append(limit.ToString());
			}

			if (commands.containsKey("offset"))
			{
				sb.Append(" OFFSET ");
				int offset = Convert.ToInt32(getFirstElement(commands, "offset"));
				sb.Append(offset.ToString());
			}

			sb.Append(";");

			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(DBWriter);
			string SQL = sb.ToString();
			IntPtr reader = IntPtr.Zero;
			TaltatroError taskRet = new TaltatroError();
			this.mLocker.Reset();

			// Only Prepare runs on the dispatcher. Stepping, reading and finalizing the statement
			// below happen on the calling thread.
			taskDispatcher.enqueueTask(delegate() {
				reader = mSqliteConn.Prepare(SQL);
				this.mLocker.Set();
			});
			this.mLocker.WaitOne();

			error.copy(taskRet);

			ArrayList ret = new ArrayList();
			// A zero handle means Prepare returned no statement. An empty list is returned with
			// ERROR set.
			if (reader == IntPtr.Zero) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = "null cursor.";

				return ret;
			}
			// Count mode reads one integer from the first column of the first row, then finalizes
			// the statement before returning.
			if (hasCount)
			{
				if (!mSqliteConn.Step(reader))
				{
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = "empty cursor.";
				}
				else {
					int count = mSqliteConn.GetInt(reader, 0);
					ret.Add(count);
				}
				if (reader != IntPtr.Zero) mSqliteConn.Finalize(reader);
				return ret;
			}

			try
			{
				// Parse
				error.Code = TaltatroError.OK;
				while (mSqliteConn.Step(reader))
				{
					// Retrieve column one by one
					JsonObject jsonObject = new JsonObject();

					// Each column adds one value to the row's JSON. A name that starts with '/' is
					// a nested path. For example, "/pos/x" splits into "", "pos" and "x": the
					// empty part is skipped, pos becomes (or reuses) a nested JsonObject, and x is
					// the key written into it.
					for (int i = 0; i < mSqliteConn.GetFieldCount(reader); ++i)
					{
						string fieldName = mSqliteConn.GetFieldName(reader, i);
						string simpleFieldName = fieldName;
						JsonObject putJson = jsonObject;

						// According to our design before, there could be levels of names with the structure of ".../.../.../JSON_VALUE"
						// Therefore, for these if-statement, it becomes through structure laminating until JSON_VALUE is reached.
						if (fieldName.StartsWith("/"))
						{
							string[] strList = fieldName.Split('/');
							for (int k = 0; k < strList.Length; k++)
							{
								string name = strList[k];
								if (name.Length == 0)
									continue;

								if (k + 1 >= strList.Length)
								{
									simpleFieldName = name;
									break;
								}
								else
								{
									if (putJson.ContainsKey(name))
									{
										putJson = (JsonObject)putJson[name];
										if (putJson == null)//validation code
										{
											break;
										}
									}
									else {
										JsonObject newLayer = new JsonObject();
										putJson.Add(name, newLayer);
										putJson = newLayer;
									}
								}
							}
						}

						// Only numeric and string column types produce a value. Columns of any
						// other reported type are left out of the row's JSON.
						Type valueType = mSqliteConn.GetFieldType(reader, i);
						try
						{
							if (ReflectiveFieldHelper.IsNumberType(valueType))
							{
								putJson.Add(simpleFieldName, mSqliteConn.GetFieldValue(reader, i));
							}
							else if (valueType == typeof(string))
							{
								// A string that parses as a JSON object or array is replaced by
								// its parsed form, after any reference stubs inside it are
								// expanded. Other strings stay as text, and a null value adds no
								// key.
								object tValue = mSqliteConn.GetFieldValue(reader, i);
								object retJson = null;//currently, null, JsonObject or JsonArray
								var jsonObj = getJsonObject(tValue);
								if (jsonObj != null)
								{
									retJson = processJsonObject(jsonObj);
								}

								if (retJson != null) tValue = retJson;

								if (tValue != null) putJson.Add(simpleFieldName, tValue);
							}
						}
						catch (Exception ex)
						{
							// A failure in one column marks the whole query as ERROR, but the loop
							// carries on with the remaining columns and rows.
							error.Code = TaltatroError.ERROR;
							error.AppendedMessage = "Deserialization problem. e is " + ex.ToString();
						}
					}

					TaltatroObject dObj;
					// Without a registered type the object is rebuilt generically from its JSON;
					// with one, it is rebuilt as that type. Null results are dropped, and the rest
					// are flagged as coming from local storage.
					if (realType == null) dObj = TaltatroObject.fromJson(jsonObject);
					else dObj = TaltatroObject.fromJson(jsonObject, realType);

					if (dObj != null)
					{
						dObj.LocalStorage = true;
						ret.Add(dObj);
					}
				}
			}
			finally
			{
				// Finalizes the statement even when parsing throws.
				if (reader != IntPtr.Zero) mSqliteConn.Finalize(reader);
			}
			return ret;
		}
		/// <summary>
		/// Takes the same [object, className] arguments as insert and runs the same insert. Its
		/// INSERT OR REPLACE overwrites the row with the same objectId.
		/// </summary>
		public override TaltatroError update(LinkedListMultimap<string, object> commands) {
			ArrayList args = (ArrayList)getFirstElement(commands, "update");
			if (args == null || args.Count != 2) return new TaltatroError(TaltatroError.INVALID_PARAMETER);

			TaltatroObject obj = (TaltatroObject)args[0];
			string className = (string)args[1];
			return insert(obj, className);
		}
		/// <summary>
		/// Accepts either [object, className], which deletes that object's row by id, or
		/// [className], which deletes the rows matching the where entry. Zero or more than two
		/// arguments return INVALID_PARAMETER.
		/// </summary>
		public override TaltatroError delete(LinkedListMultimap<string, object> commands) {
			ArrayList args = (ArrayList)getFirstElement(commands, "delete");
			if (args == null || args.Count <= 0 || args.Count > 2) {
				return new TaltatroError(TaltatroError.INVALID_PARAMETER);
			}
			TaltatroObject obj = null;
			string className = null;
			if (args.Count == 2) {
				obj = (TaltatroObject)args[0];
				className = (string)args[1];
			}
			else {
				className = (string)args[0];
			}
			return delete(obj, className, commands);
		}

		/// <summary>
		/// Reads a value by name. A plain TaltatroObject uses its dynamic keys. A subclass uses a
		/// reflected property and falls back to dynamic keys. Anything not derived from
		/// TaltatroObject gives null.
		/// </summary>
		private object getValue(string keyName, object instance)
		{
			var type = instance.GetType();
			object value = null;

			if (type == typeof(TaltatroObject))
			{
				var dr = (TaltatroObject)instance;
				value = dr.get(keyName);
			}
			else if (typeof(TaltatroObject).IsAssignableFrom(type))
			{
				var pe = ReflectiveFieldHelper.getProperty(type, keyName);
				if (pe != null)
				{
					value = pe.GetValue(instance);
				}
				else {
					value = ((TaltatroObject)instance).get(keyName);
				}
			}

			return value;
		}

		/// <summary>
		/// Writes a value using the same lookup as getValue and reports whether it was stored. A
		/// property setter that throws is logged and gives false, and an instance not derived from
		/// TaltatroObject also gives false.
		/// </summary>
		private bool setValue(string keyName, object instance, object newValue)
		{
			var type = instance.GetType();
			var bRet = false;

			if (type == typeof(TaltatroObject))
			{
				var dr = (TaltatroObject)instance;
				dr.put(keyName, newValue);
				bRet = true;
			}
			else if (typeof(TaltatroObject).IsAssignableFrom(type))
			{
				var pe = ReflectiveFieldHelper.getProperty(type, keyName);
				if (pe != null)
				{
					try
					{
						pe.SetValue(instance, newValue);
						bRet = true;
					}
					catch (Exception ex) {
						TaltatroLog.log(ex.ToString());
						bRet = false;
					}
				}
				else {
					((TaltatroObject)instance).put(keyName, newValue);
					bRet = true;
				}
			}

			return bRet;
		}

		/// <summary>
		/// Applies set or add updates by querying the matching rows and saving each changed object.
		/// The command map is cloned first, so removing set, add and atomic and adding select and
		/// where leave the caller's map unchanged.
		/// </summary>
		public override TaltatroError updateData(LinkedListMultimap<string, object> commands)
		{
			commands = LinkedListMultimap<string, object>.clone(commands);

			var update_data = commands.get("updateData");
			if (update_data.Count != 1)
				return new TaltatroError(TaltatroError.INVALID_PARAMETER);

			var set = commands.get("set");
			var add = commands.get("add");
			var atomic = commands.get("atomic");
			commands.remove("set");
			commands.remove("add");
			commands.remove("atomic");

			// ParameterObject - Rebuild a query
			string updateDataArrayEl0 = (string)((ArrayList)update_data.First.Value)[0];
			// The first updateData entry is a list whose first element is the class name. For a
			// registered type, its table name is used in the select.
			Type tableType = TaltatroObject.getCustomTypeWithTypeName(updateDataArrayEl0);
			string tableName = (tableType != null) ?
				ReflectiveFieldHelper.getTableName(tableType) : updateDataArrayEl0;

			// With an atomic object, only the row with that object's id is selected. The increment
			// is read from that stored row but written onto the atomic object itself, which is
			// then saved.
			var taltatroObject = (atomic != null) ? (TaltatroObject)atomic.First.Value : null;

			commands.remove("updateData");
			commands.put("select", tableName);
			if (taltatroObject != null) commands.put("where", TaltatroCondition.eq(TaltatroDefinition.KEY_JSON_OBJECTID, taltatroObject.ObjectId));

			var error = new TaltatroError(TaltatroError.OK);
			IList query = this.query(commands, error);

			// A failed query returns its error unchanged.
			if (!error.isOk()) return error;

			if (taltatroObject != null)
			{
				if (add != null)
				{
					ArrayList increment = (ArrayList)add.First.Value;
					string name = (string)increment[0];
					// The add entry is [name, amount]. The amount is unboxed as int, so it must be
					// a boxed int. For example, a stored value 7 and an amount of 3 give 10.
					int num = (int)increment[1];

					// An empty result means no stored row has the atomic object's id.
					if (query.Count == 0) return new TaltatroError(TaltatroError.ERROR, "objectId not found.");
					var result = (TaltatroObject)query[0];
					var values = this.getValue(name, result);

					// Missing or non-numeric values are skipped without an error. The stored value
					// goes through Convert.ToInt32, so a stored 7.6 becomes 8 before the amount is
					// added.
					if (values != null && ReflectiveFieldHelper.IsNumber(values))
					{
						int incrementValue = Convert.ToInt32(values) + num;
						if (this.setValue(name, taltatroObject, incrementValue)) taltatroObject.save();
					}
				}
			}
			else {
				if (add != null)
				{
					ArrayList increment = (ArrayList)add.First.Value;
					string name = (string)increment[0];
					int num = (int)increment[1];

					// Without an atomic object, every row matched by where is incremented and
					// saved one at a time. add takes precedence, so set is used only when add is
					// absent.
					foreach (var obj in query)
					{
						var values = this.getValue(name, obj);

						if (values != null && ReflectiveFieldHelper.IsNumber(values))
						{
							int incrementValue = Convert.ToInt32(values) + num;
							if (this.setValue(name, obj, incrementValue)) ((TaltatroObject)obj).save();
						}
					}

				}
				else if (set != null)
				{
					var increment = (ArrayList)set.First.Value;
					string name = (string)increment[0];
					object value = increment[1];
					
					// set writes the same value to every matched object and saves those whose
					// write succeeded.
					foreach (var o in query)
					{
						if (this.setValue(name, o, value)) ((TaltatroObject)o).save();
					}
				}
			}
			// Success is signalled by a null return. Only the early exits return a TaltatroError.
			return null;
		}

		/// <summary>
		/// Turns a dotted or backslash path into the nested column form: "pos.x" splits into pos
		/// and x and becomes `/pos/x`. A name with neither separator is only quoted.
		/// </summary>
		private string generateName(string name)
		{
			string[] names = name.Split('\\', '.');
			if (names.Length > 1)
			{
				var sb = new StringBuilder();
				foreach (var n in names)
				{
					sb.Append('/');
					sb.Append(n);
				}
				name = sb.ToString();
			}
			return quoteName(name);
		}

		/// <summary>
		/// Converts the object to JsonObject or JsonArray
		/// </summary>
		/// <returns>The json object with format.</returns>
		/// <param name="obj">The object to be processed.</param>
		private object getJsonObject(object obj)
		{
			// Already-parsed JSON passes through and non-strings give null. Strings are parsed and
			// kept only when the result is an object or array, so text such as "42" or "abc" gives
			// null.
			if ((obj is JsonObject) || (obj is JsonArray)) return obj;
			else if (!(obj is String) && !(obj is string)) return null;

			object result = null;
			if (SimpleJson.SimpleJson.TryDeserializeObject(obj.ToString(), out result) &&
				result != null)
			{
				if ((result is JsonObject) || (result is JsonArray)) return result;
			}

			return null;
		}

		/// <summary>
		/// Processes the json object to insert/update DB.
		/// </summary>
		/// <returns>The processed JSON, null denotes this is not good.</returns>
		/// <param name="json">The preprocessed JSON</param>
		private object processJsonObject(object json)
		{
			// Walks parsed JSON and returns a new copy. Arrays and plain objects are copied
			// element by element: null members are dropped, and string members that parse as JSON
			// are processed recursively.
			if (json == null) return null;

			if (json is JsonArray)
			{
				var ret = new JsonArray();
				for (int i = 0; i < ((JsonArray)json).Count; ++i)
				{
				    object jsonArrayJson = null;
					jsonArrayJson = ((JsonArray)json)[i];
					if (jsonArrayJson == null)
						continue;

					var value = getJsonObject(jsonArrayJson);
					if (value == null) value = jsonArrayJson;
					else value = processJsonObject(value);

					ret.Add(value);
				}
				json = ret;
			}
			else if (json is JsonObject)
			{
				var ret = new JsonObject();
				// Based on earlier design, nested TaltatroObject don't support fetching, therefore DATA_TYPE should be transformed into REFERENCE_TYPE
				if (((JsonObject)json).ContainsKey(TaltatroDefinition.KEY_JSON_DATA_TYPE))
				{
					// TaltatroReferenceObject, convert to REFERENCE TYPE
					var type = (JsonObject)json;
					// An object carrying the data-type key is the stub written by insert,
					// {dataType: type name, objectId: id}. It is replaced by a reference JSON
					// whose value is the stored object's full JSON, found by a local-storage query
					// on that id.
					string realType = (string)type[TaltatroDefinition.KEY_JSON_DATA_TYPE];
					string objectId = (string)type[TaltatroDefinition.KEY_JSON_OBJECTID];

					Type tableType = TaltatroObject.getCustomTypeWithTypeName(realType);

					if (tableType != null || realType != null)
					{
						// A registered type is queried by its table name; otherwise the stored
						// type name itself is used as the table.
						var builder = TaltatroQuery.createBuilder().localStorage();
						if (tableType != null) builder.query(ReflectiveFieldHelper.getTableName(tableType));
						else builder.query(realType);
						TaltatroQuery query = builder.where(TaltatroDefinition.KEY_JSON_OBJECTID, "$eq", objectId).build();

						IList dataSet = null;

						TaltatroError error = new TaltatroError(TaltatroError.OK);
						dataSet = query.runQuery(error);
						if (!error.isOk())
						{
							TaltatroLog.e(error.ToString());
						}
						if (dataSet != null && dataSet.Count > 0)
						{
							TaltatroObject refer = (TaltatroObject)dataSet[0];
							JsonObject referJson = refer.toJson(null);
							// The class-name key is overwritten with the stub's type name, so the
							// expanded JSON names the type it was stored under.
							referJson[TaltatroDefinition.KEY_JSON_CLASSNAME] = realType;

							// Build a REFERENCE TYPE
							ret.Add(TaltatroDefinition.KEY_JSON_DATA_TYPE, TaltatroDefinition.KEY_JSON_REFERENCE_TYPE);
							ret.Add(TaltatroDefinition.KEY_JSON_CLASSNAME, realType);
							ret.Add(TaltatroDefinition.KEY_JSON_REFERENCE_VALUE, referJson);
						}
						else {
							// When no stored row matches, the result is null. query then keeps the
							// column's original string, while a nested caller stores null in its
							// place.
							ret = null;
						}
					}
				}
				else {
					foreach (var each in (JsonObject)json)
					{
						string key = each.Key;
						object localJson = each.Value;
						if (localJson == null) continue;

						var value = getJsonObject(localJson);
						if (value == null) value = localJson;
						else value = processJsonObject(value);

						ret.Add(key, value);
					}
				}

				json = ret;
			}
			return json;
		}

		/// <summary>
		/// Doubles single quotes so the value can sit inside '...': O'Neil becomes O''Neil. Null
		/// stays null, which the format calls here write as empty text.
		/// </summary>
		private static string escapeSql(object value)
		{
			if (value == null) return null;
			return value.ToString().Replace("'", "''");
		}

		/// <summary>
		/// Wraps a name in backticks and doubles any backtick inside it, so a`b becomes `a``b`.
		/// </summary>
		private static string quoteName(string name)
		{
			return "`" + name.Replace("`", "``") + "`";
		}

		/// <summary>
		/// Turns one [name, operator, value] list into SQL. A list with fewer than two elements
		/// gives an empty string, and an unrecognized operator adds nothing after the name. A
		/// DateTime value also wraps the column in datetime(), so both sides compare as dates.
		/// </summary>
		private string generateCondition(ArrayList args)
		{
			if (args.Count < 2) return "";

			string name = this.generateName((string)args[0]);
			StringBuilder sb = null;
			if (args.Count > 2 && args[2] is DateTime)
				sb = new StringBuilder("datetime(").Append(name).Append(")");
			else sb = new StringBuilder().Append(name);

			// Extract condition
			var fuzzyEnds = false;
			var fuzzyStarts = false;
			var specialType = false;

			switch ((string)args[1])
			{
				case "$lt":
					sb.Append(" < ");
					break;
				case "$lte":
					sb.Append(" <= ");
					break;
				case "$eq":
					sb.Append(" = ");
					break;
				case "$ne":
					sb.Append(" <> ");
					break;
				case "$gte":
					sb.Append(" >= ");
					break;
				case "$gt":
					sb.Append(" > ");
					break;
				// For LIKE, fuzzyEnds puts % before the value and fuzzyStarts puts it after. With
				// the value ab, $starts gives 'ab%', $ends gives '%ab' and $contains gives '%ab%';
				// the NOT forms build the same patterns.
				case "$starts":
					fuzzyStarts = true;
					sb.Append(" LIKE ");
					break;
				case "$ends":
					fuzzyEnds = true;
					sb.Append(" LIKE ");
					break;
				case "$contains":
					fuzzyEnds = true;
					fuzzyStarts = true;
					sb.Append(" LIKE ");
					break;
				case "$notStarts":
					fuzzyStarts = true;
					sb.Append(" NOT LIKE ");
					break;
				case "$notEnds":
					fuzzyEnds = true;
					sb.Append(" NOT LIKE ");
					break;
				case "$notContains":
					fuzzyEnds = true;
					fuzzyStarts = true;
					sb.Append(" NOT LIKE ");
					break;
				// The null tests take no value.
				case "ISNULL":
					sb.Append(" ISNULL ");
					break;
				case "ISNOTNULL":
					sb.Append(" NOTNULL ");
					break;
				case "$in":
					specialType = true;
					sb.Append(" IN (");
					break;
				case "$nin":
					specialType = true;
					sb.Append(" NOT IN (");
					break;
			}

			if (args.Count > 2)
			{
				if (specialType)
				{
					// IN or NOT - special type
					var list = (ArrayList)args[2];
					var first = true;

					foreach (var e in list)
					{
						if (!first) sb.Append(", ");
						first = false;

						if (ReflectiveFieldHelper.IsNumber(e))
						{
							sb.Append(e.ToString());
						}
						else if (e is DateTime)
						{
							sb.Append("datetime('").Append(TaltatroDateUtils.toIso8601((DateTime)e)).Append("')");
						}
						else {
							string str = (string)e;
							// A value already wrapped in single quotes has them stripped before
							// escaping, so "'ab'" and "ab" produce the same literal.
							if (str.StartsWith("'") && str.EndsWith("'") && str.Length >= 2)
							{
								str = str.Substring(1, str.Length - 2);
							}
							sb.Append("'").Append(escapeSql(str)).Append("'");
						}
					}
					sb.Append(")");
				}
				else
				{
					object p = args[2];
					// Booleans are compared as the quoted text of ToString, that is 'True' or
					// 'False'.
					if (p is Boolean)
					{
						sb.Append("'");
						sb.Append(p.ToString());
						sb.Append("'");
					}
					else if (ReflectiveFieldHelper.IsNumber(p))
					{
						// Numbers stay unquoted unless a LIKE pattern needs % wildcards around
						// them.
						if (fuzzyEnds || fuzzyStarts) sb.Append("'");
						if (fuzzyEnds) sb.Append("%");
						sb.Append(p.ToString());
						if (fuzzyStarts) sb.Append("%");
						if (fuzzyEnds || fuzzyStarts) sb.Append("'");
					}
					else if (p is DateTime)
					{
						sb.Append("datetime('").Append(TaltatroDateUtils.toIso8601((DateTime)p)).Append("')");
					}
					else {
						string str = (string)p;
						if (str.StartsWith("'") && str.EndsWith("'") && str.Length >= 2)
						{
							str = str.Substring(1, str.Length - 2);
						}
						sb.Append("'");
						if (fuzzyEnds) sb.Append("%");
						sb.Append(escapeSql(str));
						if (fuzzyStarts) sb.Append("%");
						sb.Append("'");
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Travels the specified TaltatroCondition and appends conditions properly into the argument StringBuilder.
		/// </summary>
		private void travel(TaltatroCondition cond, StringBuilder sb)
		{
			// A leaf of type "cond" becomes one condition. Any other type, such as $and, loses its
			// $, is uppercased and is placed between the child conditions. For example, AND over a
			// leaf a and a nested OR of b and c gives roughly " a AND ( b OR c ) ".
			string type = TaltatroConditionHelper.getType(cond);
			if (type == "cond")
			{
				ArrayList val = (ArrayList)TaltatroConditionHelper.getValue(cond)[0];
				string str = generateCondition(val);
				sb.Append(" ").Append(str).Append(" ");
			}
			else
			{
				var first = true;
				type = type.TrimStart('$').ToUpper();

				foreach (var o in TaltatroConditionHelper.getValue(cond))
				{
					if (!first)
					{
						sb.Append(type);
					}
					first = false;

					// A child can be a raw list, whose first element is the argument list, or a
					// condition. Only non-leaf conditions are wrapped in parentheses and recursed
					// into.
					if (o is ArrayList)
					{
						ArrayList args = (ArrayList)((ArrayList)o)[0];
						string retStr = generateCondition(args);
						sb.Append(" ").Append(retStr).Append(" ");
					}
					else
					{
						TaltatroCondition newCond = (TaltatroCondition)o;

						if (TaltatroConditionHelper.getType(newCond) == "cond")
						{
							ArrayList args = (ArrayList)TaltatroConditionHelper.getValue(newCond)[0];
							string retStr = generateCondition(args);
							sb.Append(" ").Append(retStr).Append(" ");
						}
						else
						{
							sb.Append(" (");
							travel((TaltatroCondition)o, sb);
							sb.Append(") ");
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the clause from the first where entry, prefixed with WHERE when asked. Without a
		/// where entry the result is empty, so callers append nothing.
		/// </summary>
		private string generateCondition(LinkedListMultimap<string, object> commands, bool addWhereStatement)
		{
			StringBuilder sb = new StringBuilder();
			if (commands.containsKey("where"))
			{
				if (addWhereStatement) sb.Append(" WHERE ");

				TaltatroCondition cond = (TaltatroCondition)getFirstElement(commands, "where");

				if (TaltatroConditionHelper.getType(cond).Equals("cond"))
				{
					ArrayList val = (ArrayList)TaltatroConditionHelper.getValue(cond)[0];
					string str = generateCondition(val);
					sb.Append(" ").Append(str).Append(" ");
				}
				else
				{
					travel(cond, sb);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Produces the column definitions for a nested object, each name prefixed with its path:
		/// the prefix "/pos/" gives `/pos/objectId`. It follows createTable's rules for members and
		/// keys and recurses with a longer prefix for deeper objects. Unlike the top level, no
		/// class-name column is added.
		/// </summary>
		private string generateCreateTableString(TaltatroObject obj, Type clazz, string prefixName)
		{
			var sb = new StringBuilder();

			sb.Append(", ")
				.Append(quoteName(prefixName + TaltatroDefinition.KEY_JSON_OBJECTID))
				.Append(" TEXT")
				.Append(", ")
				.Append(quoteName(prefixName + TaltatroDefinition.KEY_JSON_CREATION_TIME))
				.Append(" TEXT")
				.Append(", ")
				.Append(quoteName(prefixName + TaltatroDefinition.KEY_JSON_MODIFIED_TIME))
				.Append(" TEXT")
				.Append(", ")
				.Append(quoteName(prefixName + TaltatroDefinition.KEY_JSON_PERMISSION))
				.Append(" TEXT");

			if (clazz != typeof(TaltatroObject))
			{
				var peMembers = ReflectiveFieldHelper.GetFieldsAndProperties(clazz);
				foreach (var peMember in peMembers)
				{
					if ((peMember.IsTaltatroExpose == false) && (peMember.IsTaltatroReference == false))
					{
						continue;
					}

					bool isReferenceAttr = ReflectiveFieldHelper.isReferenceType(clazz, peMember.Name);
					var localType = peMember.DataType;
					var localValue = peMember.GetValue(obj);

					if ((localType == typeof(TaltatroReferenceObject)) ||
						(localType == typeof(TaltatroFile)))
					{
						isReferenceAttr = true;
						if ((localValue != null) && (localType == typeof(TaltatroReferenceObject)))
							localValue = ((TaltatroReferenceObject)localValue).taltatroObject;
					}

					if (TaltatroObject.isExtendedClass(localType) || isReferenceAttr)
					{
						if (isReferenceAttr)
						{
							sb.Append(", ")
								.Append(quoteName(prefixName + peMember.Name))
								.Append(" TEXT");
						}
						else
						{
							if (localValue != null)
								sb.Append(generateCreateTableString((TaltatroObject)localValue, localValue.GetType(), prefixName + peMember.Name + "/"));
							else
								sb.Append(", ")
									.Append(quoteName(prefixName + peMember.Name))
									.Append(" TEXT");
						}
					}
					else
					{
						sb.Append(", ")
							.Append(quoteName(prefixName + peMember.Name))
							.Append(" ")
							.Append(dbTypeByType(localType));
					}
				}
			}
			// Dynamic keys of the nested object, typed from their current values as at the top
			// level.
			ICollection<string> attrs = obj.getKeys();
			if (attrs != null)
			{
				foreach (string key in attrs)
				{
					object val = obj.get(key);
					Type valueType = val.GetType();
					if (typeof(TaltatroFile).IsAssignableFrom(valueType) || typeof(TaltatroReferenceObject).IsAssignableFrom(valueType))
					{
						sb.Append(", ")
							.Append(quoteName(prefixName + key))
							.Append(" TEXT");
					}
					else if (typeof(TaltatroObject).IsAssignableFrom(valueType))
					{
						sb.Append(generateCreateTableString((TaltatroObject)val, valueType, prefixName + key + "/"));
					}
					else {
						sb.Append(", ")
							.Append(quoteName(prefixName + key))
							.Append(" ")
							.Append(dbTypeByObject(val));
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Ensures the table exists, then writes one INSERT OR REPLACE row. Column names go into sb
		/// and values into subSB side by side, so their order matches. Every value is written as a
		/// quoted, escaped text literal.
		/// </summary>
		private TaltatroError insert(TaltatroObject obj, string className) {
			// Runs first so the row's columns exist before the insert.
			createTable(obj, className);

			string tableName;
			var realType = TaltatroObject.getCustomTypeWithTypeName(className);
			if (realType != null)
			{
				string formatTableName = null;
				formatTableName = ReflectiveFieldHelper.getTableName(realType);
				if ((formatTableName == null) || (formatTableName.Length == 0)) formatTableName = realType.Name;

				// Same naming as createTable and query, so the row lands in the table they
				// address.
				tableName = new StringBuilder("T")
					.AppendFormat("{0:X08}{1:X08}", Utils.GetStableHashCode(formatTableName), ReflectiveFieldHelper.GetHashCodeByType(realType))
					.ToString();
			}
			else {
				tableName = quoteName(className);
			}

			StringBuilder sb = new StringBuilder();
			StringBuilder subSB = new StringBuilder();

			sb.AppendFormat("INSERT OR REPLACE INTO {0} ({1}, {2}, {3}, {4}, {5}",
				tableName,
				TaltatroDefinition.KEY_JSON_OBJECTID,
				TaltatroDefinition.KEY_JSON_CREATION_TIME,
				TaltatroDefinition.KEY_JSON_MODIFIED_TIME,
				TaltatroDefinition.KEY_JSON_PERMISSION,
				TaltatroDefinition.KEY_JSON_CLASSNAME
			);
			// Permission is stored as "{}" when absent. The class column holds className for a
			// plain TaltatroObject and the runtime type name otherwise.
			subSB.AppendFormat("('{0}', '{1}', '{2}', '{3}', '{4}'",
				escapeSql(obj.ObjectId),
				TaltatroDateUtils.toIso8601(obj.CreationTime),
				TaltatroDateUtils.toIso8601(obj.ModifiedTime),
				obj.Permission == null ? "{}" : escapeSql(obj.Permission.toJson().ToString()),
				obj.GetType() == typeof(TaltatroObject) ? className : obj.GetType().Name
			);

			Type type = obj.GetType();

			if (type != typeof(TaltatroObject))
			{
				var peMembers = ReflectiveFieldHelper.GetFieldsAndProperties(type);
				foreach (var peMember in peMembers)
				{
					if ((peMember.IsTaltatroExpose == false) && (peMember.IsTaltatroReference == false))
					{
						continue;
					}

					bool isReferenceAttr = ReflectiveFieldHelper.isReferenceType(type, peMember.Name);
					var localType = peMember.DataType;
					var localValue = peMember.GetValue(obj);

					// Null members are left out of the row, so the replaced row has NULL in their
					// columns.
					if (localValue == null) continue;

					if ((localType == typeof(TaltatroReferenceObject)) ||
						(localType == typeof(TaltatroFile))) isReferenceAttr = true;

					// A referenced object is saved first if it is dirty, flagged as local, and
					// then stored as the JSON stub {dataType: table or type name, objectId: id},
					// which processJsonObject expands on read.
					if ((localType == typeof(TaltatroReferenceObject)) ||
						(isReferenceAttr && TaltatroObject.isExtendedClass(localType)))
					{
						TaltatroObject subObj = null;
						if (typeof(TaltatroReferenceObject).IsAssignableFrom(localValue.GetType()))
						{
							TaltatroReferenceObject retObj = (TaltatroReferenceObject)localValue;
							subObj = retObj.taltatroObject;
						}
						else {
							subObj = (TaltatroObject)localValue;
						}

						if (subObj == null) continue;
						if (subObj.isDirty())
						{
							subObj.LocalStorage = true;
							subObj.save();// Class should be saved to insert
						}

						JsonObject insertJson = new JsonObject();
						insertJson.Add(TaltatroDefinition.KEY_JSON_DATA_TYPE, subObj.GetType() == typeof(TaltatroObject) ? subObj.TableName : subObj.GetType().Name);
						insertJson.Add(TaltatroDefinition.KEY_JSON_OBJECTID, subObj.ObjectId);

						sb.AppendFormat(", {0}", quoteName(peMember.Name));
						subSB.AppendFormat(", '{0}'", escapeSql(SimpleJson.SimpleJson.SerializeObject(insertJson)));
					}
					else
					{
						// A nested non-reference object is flattened into prefixed columns. Other
						// values are stored as the text processNormalData produces.
						if (typeof(TaltatroObject).IsAssignableFrom(localValue.GetType())) {
							var valueObject = (TaltatroObject)localValue;
							generateInsertContentValues(valueObject, ref sb, ref subSB, "/" + peMember.Name + "/");
						}
						else {
							sb.AppendFormat(", {0}", quoteName(peMember.Name));
							subSB.AppendFormat(", '{0}'", escapeSql(processNormalData(localValue, isReferenceAttr)));
						}
					}
				}
			}

			ICollection<string> keys = obj.getKeys();
			if (keys != null && keys.Count > 0)
			{
				foreach (string key in keys)
				{
					object val = obj.get(key);
					// A dynamic key's value is handled as a nested object to flatten (files
					// excluded), a reference or file to store as a stub, or anything else as
					// processed text.
					if (val is TaltatroObject && !(val is TaltatroFile))
					{
						TaltatroObject subObj = (TaltatroObject)val;
						generateInsertContentValues(subObj, ref sb, ref subSB, "/" + key + "/");
					}
					else if ((val.GetType() == typeof(TaltatroReferenceObject)) ||
						(val.GetType() == typeof(TaltatroFile)))
					{
						TaltatroObject subObj = null;
						if (val.GetType() == typeof(TaltatroReferenceObject)) subObj = ((TaltatroReferenceObject)val).taltatroObject;
						else subObj = (TaltatroObject)val;

						if (subObj == null) continue;
						if (subObj.isDirty())
						{
							subObj.LocalStorage = true;
							subObj.save();// Class should be saved for insert
						}

						JsonObject insertJson = new JsonObject();
						insertJson.Add(TaltatroDefinition.KEY_JSON_DATA_TYPE, subObj.GetType() == typeof(TaltatroObject) ? subObj.TableName : subObj.GetType().Name);
						insertJson.Add(TaltatroDefinition.KEY_JSON_OBJECTID, subObj.ObjectId);

						sb.AppendFormat(", {0}", quoteName(key));
						subSB.AppendFormat(", '{0}'", escapeSql(SimpleJson.SimpleJson.SerializeObject(insertJson)));
					}
					else {
						sb.AppendFormat(", {0}", quoteName(key));
						subSB.AppendFormat(", '{0}'", escapeSql(processNormalData(val, false)));
					}
				}
			}
			// Closes the column list and appends the matching value tuple.
			sb.AppendFormat(") VALUES {0});", subSB);

			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(DBWriter);
			string SQL = sb.ToString();
			TaltatroError ret = new TaltatroError();
			this.mLocker.Reset();

			taskDispatcher.enqueueTask(delegate() {
				int code = mSqliteConn.executeNonQuery(SQL);
				if (code != 101) {
					ret.Code = TaltatroError.ERROR;
					ret.AppendedMessage = "Save to local storage failed. Code is " + code;
					TaltatroLog.e("Save to local storage failed. Code is " + code);
				}
				this.mLocker.Set();
			});
			this.mLocker.WaitOne();

			return ret;
		}

		/// <summary>
		/// Targets the same hashed or quoted table as the other operations. With an object, the row
		/// with its objectId is removed. Otherwise the where clause is used, and with no where
		/// entry the statement has no WHERE and removes every row of the table.
		/// </summary>
		private TaltatroError delete(TaltatroObject obj, string className,
					LinkedListMultimap<string, object> commands) {
			string tableName;
			var realType = TaltatroObject.getCustomTypeWithTypeName(className);
			if (realType != null)
			{
				string formatTableName = ReflectiveFieldHelper.getTableName(realType);
				if ((formatTableName == null) || (formatTableName.Length == 0)) formatTableName = realType.Name;
				tableName = new StringBuilder("T")
					.AppendFormat("{0:X08}{1:X08}", Utils.GetStableHashCode(formatTableName), ReflectiveFieldHelper.GetHashCodeByType(realType))
					.ToString();
			}
			else {
				tableName = quoteName(className);
			}

			StringBuilder sb = new StringBuilder(string.Format("DELETE FROM {0} ", tableName));
			if (obj != null) {
				sb.AppendFormat("WHERE {0} = '{1}';", TaltatroDefinition.KEY_JSON_OBJECTID, escapeSql(obj.ObjectId));
			}
			else {
				sb.AppendFormat("{0}", generateCondition(commands, true));
			}

			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(DBWriter);
			string SQL = sb.ToString();
			TaltatroError ret = new TaltatroError();
			this.mLocker.Reset();

			taskDispatcher.enqueueTask(delegate() {
				int code = mSqliteConn.executeNonQuery(SQL);
				if (code != 101) {
					ret.Code = TaltatroError.ERROR;
					ret.AppendedMessage = "Delete to local storage failed. Code is " + code;
				}
				this.mLocker.Set();
			});
			this.mLocker.WaitOne();

			return ret;
		}

		/// <summary>
		/// Appends a nested object's columns and values under prefixName, keeping sb and paramSB
		/// aligned. Permission is written only when present, and no class-name column is written,
		/// matching generateCreateTableString.
		/// </summary>
		private void generateInsertContentValues(TaltatroObject obj, ref StringBuilder sb, ref StringBuilder paramSB, string prefixName)
		{
			sb.AppendFormat(", {0}, {1}, {2}",
				quoteName(prefixName + TaltatroDefinition.KEY_JSON_OBJECTID),
				quoteName(prefixName + TaltatroDefinition.KEY_JSON_CREATION_TIME),
				quoteName(prefixName + TaltatroDefinition.KEY_JSON_MODIFIED_TIME)
			);
			paramSB.AppendFormat(", '{0}', '{1}', '{2}'",
				escapeSql(obj.ObjectId),
				TaltatroDateUtils.toIso8601(obj.CreationTime),
				TaltatroDateUtils.toIso8601(obj.ModifiedTime)
			);

			if (obj.Permission != null)
			{
				sb.AppendFormat(", {0}", quoteName(prefixName + TaltatroDefinition.KEY_JSON_PERMISSION));
				paramSB.AppendFormat(", '{0}'", escapeSql(obj.Permission.toJson().ToString()));
			}

			Type type = obj.GetType();
			if (type != typeof(TaltatroObject))
			{
				var peMembers = ReflectiveFieldHelper.GetFieldsAndProperties(type);
				foreach (var peMember in peMembers)
				{
					if ((peMember.IsTaltatroExpose == false) && (peMember.IsTaltatroReference == false))
					{
						continue;
					}

					bool isReferenceAttr = ReflectiveFieldHelper.isReferenceType(type, peMember.Name);
					var localType = peMember.DataType;
					var localValue = peMember.GetValue(obj);

					if (localValue == null) continue;

					if ((localType == typeof(TaltatroReferenceObject)) ||
						(localType == typeof(TaltatroFile))) isReferenceAttr = true;

					if ((localType == typeof(TaltatroReferenceObject)) ||
						(isReferenceAttr && TaltatroObject.isExtendedClass(localType)))
					{
						TaltatroObject subObj = null;
						if (typeof(TaltatroReferenceObject).IsAssignableFrom(localValue.GetType()))
						{
							TaltatroReferenceObject retObj = (TaltatroReferenceObject)localValue;
							subObj = retObj.taltatroObject;
						}
						else {
							subObj = (TaltatroObject)localValue;
						}

						if (subObj == null) continue;
						if (subObj.isDirty())
						{
							subObj.LocalStorage = true;
							subObj.save();//subClass should be saved individually
						}

						JsonObject insertJson = new JsonObject();
						insertJson.Add(TaltatroDefinition.KEY_JSON_DATA_TYPE, subObj.GetType() == typeof(TaltatroObject) ? subObj.TableName : subObj.GetType().Name);
						insertJson.Add(TaltatroDefinition.KEY_JSON_OBJECTID, subObj.ObjectId);

						sb.AppendFormat(", {0}", quoteName(prefixName + peMember.Name));
						paramSB.AppendFormat(", '{0}'", escapeSql(SimpleJson.SimpleJson.SerializeObject(insertJson)));
					}
					else
					{
						if (typeof(TaltatroObject).IsAssignableFrom(localValue.GetType()))
						{
							TaltatroObject valueObject = (TaltatroObject)localValue;
							generateInsertContentValues(valueObject, ref sb, ref paramSB, prefixName + peMember.Name + "/");
						}
						else {
							sb.AppendFormat(", {0}", quoteName(prefixName + peMember.Name));
							paramSB.AppendFormat(", '{0}'", escapeSql(processNormalData(localValue, isReferenceAttr)));
						}
					}

				}
			}
			// For TaltatroObject
			ICollection<string> attrs = obj.getKeys();
			if (attrs != null && attrs.Count > 0)
			{
				foreach (string key in attrs)
				{
					object val = obj.get(key);
					// Here reference and file values are checked before the general TaltatroObject
					// test, so a file is stored as a stub rather than flattened.
					if (val.GetType() == typeof(TaltatroReferenceObject) ||
						val.GetType() == typeof(TaltatroFile))
					{
						TaltatroObject subObj = null;
						if (val.GetType() == typeof(TaltatroReferenceObject)) subObj = ((TaltatroReferenceObject)val).taltatroObject;
						else subObj = (TaltatroObject)val;

						if (subObj == null) continue;
						if (subObj.isDirty())
						{
							subObj.LocalStorage = true;
							subObj.save();//subClass should be saved individually
						}

						JsonObject insertJson = new JsonObject();
						insertJson.Add(TaltatroDefinition.KEY_JSON_DATA_TYPE, subObj.GetType() == typeof(TaltatroObject) ? subObj.TableName : subObj.GetType().Name);
						insertJson.Add(TaltatroDefinition.KEY_JSON_OBJECTID, subObj.ObjectId);

						sb.AppendFormat(", {0}", quoteName(prefixName + key));
						paramSB.AppendFormat(", '{0}'", escapeSql(SimpleJson.SimpleJson.SerializeObject(insertJson)));
					}
					else if (val is TaltatroObject) {
						TaltatroObject subObj = (TaltatroObject)val;
						generateInsertContentValues(subObj, ref sb, ref paramSB, prefixName + key + "/");
					}
					else {
						sb.AppendFormat(", {0}", quoteName(prefixName + key));
						paramSB.AppendFormat(", '{0}'", escapeSql(processNormalData(val, false)));
					}
				}
			}
		}

		/// <summary>
		/// Converts a value to the text stored in its column. References, and extended objects
		/// flagged as references, become the JSON stub and are saved first when dirty. Other
		/// extended objects become their full JSON string, and dates become ISO 8601. Lists and
		/// dictionaries become JSON whose elements are each converted by this method.
		/// </summary>
		private string processNormalData(object value, bool isReferencedObject) {
			Type type = value.GetType();
			string processed = "";

			if (type == typeof(TaltatroReferenceObject) || type == typeof(TaltatroFile) || (isReferencedObject && TaltatroObject.isExtendedClass(type)))
			{
				TaltatroObject taltatroObject = null;
				if (type == typeof(TaltatroReferenceObject))
				{
					taltatroObject = ((TaltatroReferenceObject)value).taltatroObject;
					isReferencedObject = true;
					if (taltatroObject != null) type = taltatroObject.GetType();
				}
				else {
					taltatroObject = (TaltatroObject)value;
				}
				if (taltatroObject != null)
				{
					if (isReferencedObject)
					{
						if (taltatroObject.isDirty()) 
						{
							taltatroObject.LocalStorage = true;
							taltatroObject.save();//class should be saved to insert
						}

						JsonObject insertJson = new JsonObject();
						insertJson.Add(TaltatroDefinition.KEY_JSON_DATA_TYPE, type == typeof(TaltatroObject) ? taltatroObject.TableName : type.Name);
						insertJson.Add(TaltatroDefinition.KEY_JSON_OBJECTID, taltatroObject.ObjectId);
						processed = SimpleJson.SimpleJson.SerializeObject(insertJson);
					}
					else {
						processed = taltatroObject.ToJsonString();
					}
				}
			}
			else if (type == typeof(DateTime)) {
				processed = TaltatroDateUtils.toIso8601((DateTime)value);
			}
			else if (typeof(IList).IsAssignableFrom(type)) {
				// Each element is converted to a string first, so a list holding 1 and 2 is stored
				// as ["1","2"].
				JsonArray array = new JsonArray();
				IList list = (IList)value;
				foreach (object item in list)
				{
					array.Add(processNormalData(item, isReferencedObject));
				}
				processed = SimpleJson.SimpleJson.SerializeObject(array);
			}
			else if (typeof(IDictionary).IsAssignableFrom(type)) {
				JsonObject map = new JsonObject();
				// Entries are enumerated as string-keyed pairs, and each value is converted
				// recursively.
				foreach (KeyValuePair<string, object> entry in (IEnumerable)value)
				{
					object item = entry.Value;
					map.Add(entry.Key, processNormalData(item, isReferencedObject));
				}
				processed = SimpleJson.SimpleJson.SerializeObject(map);
			}
			else {
				// Everything else uses ToString; for example, a bool is stored as True.
				processed = value.ToString();
			}
			return processed;
		}

		/// <summary>
		/// Returns the first value stored under keyName, or null when the key has no values.
		/// </summary>
		private object getFirstElement(LinkedListMultimap<string, object> commands, string keyName) {
			LinkedList<object> cs = commands.get(keyName);
			if (cs.Count < 1) return null;
			return cs.First.Value;
		}

	}
}
