/*
 * Serves queries, updates and deletes for user and group records, sending them to the USERS
 * endpoint when the table is "_User" and to GROUPS otherwise. query follows CloudStorageDBHelper's
 * flow and reuses its static where, order and query-string builders and its row cap. update and
 * the deletes call the endpoints directly, and updateData is handed to the CloudStorageDBHelper
 * singleton. Unlike that helper, nothing here signs in an anonymous user.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FenriRix
{
	internal class CloudUserStorageDBHelper : TaltatroDataProvider
    {
        /// <summary>
        /// Created on the first call to instance() and reused afterwards.
        /// </summary>
        private static CloudUserStorageDBHelper _instance = null;

		public static CloudUserStorageDBHelper instance ()
		{
			if (_instance == null)
				_instance = new CloudUserStorageDBHelper (); 

			return _instance;
		}

		/// <summary>
		/// Always throws, so user and group tables cannot be created through this provider.
		/// </summary>
		public override TaltatroError createTable (object obj, string className)
		{
			throw new System.SystemException ("Not allowed to call insert");
		}

		/// <summary>
		/// Always throws, so user and group rows cannot be inserted through this provider.
		/// </summary>
		public override TaltatroError insert (LinkedListMultimap<String, Object> commands)
		{
			throw new System.SystemException ("Not allowed to call insert");
		}

		/// <summary>
		/// Same contract as CloudStorageDBHelper.query: rows, or a single count in count mode.
		/// Failures go into error, and null is returned only when the select key is missing.
		/// </summary>
		public override IList query (LinkedListMultimap<String, Object> commands, TaltatroError error)
		{
			String tableName = null;
			ArrayList result = new ArrayList ();

			// If an error object is not provided by the caller, create one here to avoid crash caused by NULL pointer
			// access.
			if (error == null)
				error = new TaltatroError ();

			if (commands.containsKey ("select")) {
				LinkedList<Object> sl = commands.get ("select");
				
				if (sl.Count != 1) {
					error.Code = TaltatroError.INVALID_PARAMETER;
					return result;
				}

				tableName = (String)LinkedListHelper.get (0, sl);
			} else {
				error.Code = TaltatroError.INVALID_PARAMETER;
				return null;
			}

			// The name compared with "_User" below is the registered type's Name when one exists,
			// otherwise the given string.
			Type type = TaltatroObject.getCustomTypeWithTypeName (tableName);

			String table;
			if (type != null)
				table = type.Name;
			else
				table = tableName;

			try {
				// Any table other than "_User" is sent to GROUPS; the table name itself is not
				// part of the path.
				String uri = table.Equals ("_User") ? TaltatroRESTfulAPIDefinition.USERS : TaltatroRESTfulAPIDefinition.GROUPS;

				String where = CloudStorageDBHelper.generateWhere (commands);
				String order = CloudStorageDBHelper.generateOrder (commands);

				int offset = int.MinValue;
				int limit = int.MinValue;
				bool isCount = false;

				if (commands.containsKey ("offset"))
					offset = (int)CloudStorageDBHelper.getFirstElement (commands, "offset");

				if (commands.containsKey ("limit"))
					limit = (int)CloudStorageDBHelper.getFirstElement (commands, "limit");

				if (commands.containsKey ("count")) {
					int c = (int)CloudStorageDBHelper.getFirstElement (commands, "count");
					isCount = (c == 1) ? true : false;
				}

				String query = CloudStorageDBHelper.combineQuery (where, order, offset, limit, isCount);
				if (query == null) {
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = "make query fail.";
					return result;
				}

				if (query.Length != 0)
					uri = String.Format ("{0}?{1}", uri, query);

				String re = RemoteServiceHelper.callServer (uri, TaltatroRESTfulAPIDefinition.GET, null, error, TaltatroDefinition.DEFAULT_TIMEOUT);

				if (!error.isOk ()) {
					// Something happened when net access.
					return result;
				}

				SimpleJson.JsonObject queryResultObj = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject (re);

				int code = queryResultObj.getInt ("Code");

				if (code == TaltatroError.OK) {
					int resultSize = 0;

					if (isCount) {
						resultSize = queryResultObj.getInt ("Count");
						result.Add (resultSize);
						return result;
					}

					SimpleJson.JsonArray resultArray = (SimpleJson.JsonArray)queryResultObj ["Result"];

					// Same cap as the cloud helper: at most ROW_LIMITS rows are converted,
					// whatever limit was requested.
					resultSize = (resultArray.Count > CloudStorageDBHelper.ROW_LIMITS) ? CloudStorageDBHelper.ROW_LIMITS : resultArray.Count; // API for Get(by key) doesn't parse the query limit.

					int i = 0;
					foreach (SimpleJson.JsonObject resultObj in resultArray) {
						TaltatroObject taltatroObject;

						if (type == null)
							taltatroObject = TaltatroObject.fromJson (resultObj);
						else
							taltatroObject = TaltatroObject.fromJson (resultObj, type);

						if (taltatroObject != null)
							result.Add (taltatroObject);
						else {
							String err = String.Format ("Form TaltatroObject fail, class: {0}", (type == null ? "TaltatroObject" : type.FullName));
							error.Code = TaltatroError.ERROR;
							error.AppendedMessage = err;
							return result;
						}

						i++;
						if (i >= resultSize)
							break;
					}
				} else {
					// On the token code the current user state is cleared before the server's code
					// and Ticket are reported.
					if (code == CloudStorageDBHelper.DROITOKENINVALID)
						TaltatroUser.cleanUp ();

					error.Code = code;
					error.AppendedMessage = "Ticket: " + queryResultObj.getString ("Ticket");
					return result;
				}
			} catch (Exception ex) {
				TaltatroLog.log (ex.ToString ());
				if (error != null) {
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = ex.ToString ();
				}
			}

			return result;
		}

		/// <summary>
		/// Saves one user or group, given as update = [object, name], with a PUT to
		/// endpoint/objectId. Dirty referenced objects are saved first through
		/// CloudStorageDBHelper. An object whose body is not dirty is marked with LocalStorage
		/// false, and the method returns without a request.
		/// </summary>
		public override TaltatroError update (LinkedListMultimap<String, Object> commands)
		{
			TaltatroError error = new TaltatroError ();

			try {
                // The endpoint is chosen from the table name read from the commands, compared with
                // "_User" as is, without type mapping.
                String tableObj = TaltatroQuery.getTableName(commands);
                if (tableObj == null || tableObj.Length == 0)
                    return new TaltatroError(TaltatroError.INVALID_PARAMETER, "table not found");

				ArrayList mylist = (ArrayList)CloudStorageDBHelper.getFirstElement (commands, "update");
				
				if (mylist == null || mylist.Count != 2) {
					error.Code = TaltatroError.INVALID_PARAMETER;
					return error;
				}

                TaltatroObject myobj = (TaltatroObject)mylist[0];
                if (myobj.isReferenceDataDirty() && !(error = CloudStorageDBHelper.processReferenceObject(myobj)).isOk())
                {
                    error = new TaltatroError(TaltatroError.ERROR, "obj is not dirty. " + myobj);
                    return error;
                }

                if(!myobj.isBodyDirty())
                {
                    myobj.LocalStorage = false;
                    return error;
                }

				String table = tableObj.Equals ("_User") ? TaltatroRESTfulAPIDefinition.USERS : TaltatroRESTfulAPIDefinition.GROUPS;

				String uri = String.Format ("{0}/{1}", table, myobj.ObjectId);

				SimpleJson.JsonObject jObj = myobj.toJson(error);
                if (!error.isOk())
                    return error;

				String re = RemoteServiceHelper.callServer (uri, "PUT", jObj.ToString (), error, TaltatroDefinition.DEFAULT_TIMEOUT);
				if (!error.isOk()) {
					// Something happened when net access.
					return error;
				}

				// Unlike the cloud helper, the reply string is parsed straight into the result
				// object.
				TaltatroRestfulObject resultObj = TaltatroObject.fromJson<TaltatroRestfulObject> (re);

				error.Code = resultObj.Code;

				if (resultObj.Code != TaltatroError.OK) {
					if (resultObj.Code == CloudStorageDBHelper.DROITOKENINVALID) {
						TaltatroUser.cleanUp ();
					}

					error.AppendedMessage = "Ticket: " + resultObj.Ticket;
				}
			} catch (Exception ex) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = ex.ToString ();
			}

			return error;
		}

		/// <summary>
		/// A one-element delete entry means delete by query; two elements mean [object, name], and
		/// that object is deleted by id. A missing entry or one with more than two elements gives
		/// INVALID_PARAMETER.
		/// </summary>
		public override TaltatroError delete (LinkedListMultimap<String, Object> commands)
		{
			ArrayList mylist = (ArrayList)CloudStorageDBHelper.getFirstElement (commands, "delete");
			if (mylist == null || mylist.Count > 2) {
				return new TaltatroError(TaltatroError.INVALID_PARAMETER, "wrong args.");
			}
			
			//for delete with query
			if (mylist.Count == 1)
			{
				return deleteWithQuery(commands);
			}

            String tableObj = TaltatroQuery.getTableName(commands);
            if (tableObj == null || tableObj.Length == 0)
                return new TaltatroError(TaltatroError.INVALID_PARAMETER, "table not found");

            TaltatroObject obj = (TaltatroObject)mylist[0];
			return deleteRecord(tableObj, tableObj.Equals("_User"),obj.ObjectId);
		}

		/// <summary>
		/// Delegates to the cloud helper, whose query uses the CRUD endpoint rather than USERS or
		/// GROUPS.
		/// </summary>
		public override TaltatroError updateData (LinkedListMultimap<String, Object> commands)
		{
			return CloudStorageDBHelper.instance ().updateData (commands);
		}

		/// <summary>
		/// Sends DELETE to USERS/id or GROUPS/id. Transport errors return before parsing, and parse
		/// errors become ERROR.
		/// </summary>
		private TaltatroError deleteRecord(String table, bool isUser, String id)
		{
            TaltatroError error = new TaltatroError();

			String uri = String.Format ("{0}/{1}", isUser ? TaltatroRESTfulAPIDefinition.USERS : TaltatroRESTfulAPIDefinition.GROUPS, id);
           
            String re = RemoteServiceHelper.callServer(uri, "DELETE", null, error, TaltatroDefinition.DEFAULT_TIMEOUT);

            if (!error.isOk())
            {
                // Something happened when net access.
                return error;
            }

			try
            {

                TaltatroRestfulObject resultObj = TaltatroObject.fromJson<TaltatroRestfulObject>(re);

                error.Code = resultObj.Code;

                if (resultObj.Code != TaltatroError.OK)
                {
                    if (resultObj.Code == CloudStorageDBHelper.DROITOKENINVALID)
                    {
                        TaltatroUser.cleanUp();
                    }
                    error.AppendedMessage = "delete fail, Ticket: " + resultObj.Ticket;
                }

			} catch (Exception ex) {
                error.Code = TaltatroError.ERROR;
                error.AppendedMessage = ex.ToString();
			}

            return error;
        }

		/// <summary>
		/// Selects matching users or groups through query and then deletes each one by id, stopping
		/// at the first failure. At most ROW_LIMITS rows are removed per call.
		/// </summary>
		private TaltatroError deleteWithQuery(LinkedListMultimap<String, Object> commands)
        {
			TaltatroError error = new TaltatroError ();

			commands = LinkedListMultimap<String, Object>.clone (commands);

			String tableName = TaltatroQuery.getTableName (commands);
			if (tableName == null || tableName.Length <= 0) {
				return new TaltatroError(TaltatroError.ERROR, "table not found");
			}
			commands.remove ("delete");

			commands.put ("select", tableName);

			Boolean isUser = tableName.Equals ("_User");

			ArrayList records = (ArrayList)query (commands, error);
			if (!error.isOk ()) {
				return error;				
			}
				
			foreach (Object preObject in records) {
				TaltatroObject record = (TaltatroObject)preObject;
				error = deleteRecord (tableName, isUser, record.ObjectId);
				if (!error.isOk ())
                    return error;
			}
				
			return error;
		}
	}
}
