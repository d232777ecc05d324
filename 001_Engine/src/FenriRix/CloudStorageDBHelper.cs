/*
 * Turns command multimaps into REST calls on the CRUD endpoint for cloud-stored objects. query
 * reads the select, where, orderby, offset, limit and count entries, builds a URL through
 * generateWhere, generateOrder and combineQuery, calls the server and converts the JSON rows into
 * TaltatroObject instances. query, update and delete first sign in an anonymous user when that
 * mode is on and the current user is not logged in. update saves dirty referenced objects through
 * processReferenceObject before the PUT in save. Query-based deletes and updateData reuse query
 * and then act on each returned record, while createTable and insert always throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using FenriRix;

namespace FenriRix
{
    /// <summary>
    /// The cloud user helper calls this class's static where, order and query-string builders, its
    /// row cap and its token code.
    /// </summary>
    internal class CloudStorageDBHelper : TaltatroDataProvider
    {
        /// <summary>
        /// Set by instance() on its first call and reused after that.
        /// </summary>
        private static CloudStorageDBHelper _instance = null;

        /// <summary>
        /// Upper bound on how many rows query converts from one response, whatever limit the caller
        /// sent.
        /// </summary>
        internal static readonly int ROW_LIMITS = 1000;
        /// <summary>
        /// Server response code that makes query, save and delete call TaltatroUser.cleanUp before
        /// they return the error.
        /// </summary>
        internal static readonly int DROITOKENINVALID = 1040006;

        /// <summary>
        /// Returns the one shared helper, creating it on first use; later calls return the same
        /// object.
        /// </summary>
        public static CloudStorageDBHelper instance()
        {
            if (_instance == null)
            {
                _instance = new CloudStorageDBHelper();
            }

            return _instance;
        }

        public CloudStorageDBHelper()
        {
        }

        /// <summary>
        /// Table creation is not supported by this provider, so the call always throws a
        /// SystemException.
        /// </summary>
        public override TaltatroError createTable(Object obj, String className)
        {
            throw new System.SystemException("Not allowed to call insert");
        }

        /// <summary>
        /// Always throws, so rows cannot be inserted through this provider.
        /// </summary>
        public override TaltatroError insert(LinkedListMultimap<String, Object> commands)
        {
            throw new System.SystemException("Not allowed to call insert");
        }

        /// <summary>
        /// Runs a select and returns TaltatroObject rows, or a one-element list holding the count
        /// when count is 1. Failures are reported through error, and the returned list keeps
        /// whatever rows were converted before the failure. A missing select key is the only case
        /// that returns null.
        /// </summary>
        public override IList query(LinkedListMultimap<String, Object> commands, TaltatroError error)
        {
            String tableName = null;
            ArrayList result = new ArrayList();

            // If an error object is not provided by the caller, create one here to avoid crash caused by NULL pointer
            // access.
            if (error == null)
                error = new TaltatroError();

            // When auto-anonymous mode is on and a current user exists but is not logged in, the
            // method signs in anonymously first. If that fails, it returns the empty result
            // carrying the login error.
            TaltatroUser user = TaltatroUser.getCurrentUser();
            if (user != null)
            {
                if (TaltatroUser.isAutoAnonymousUserEnabled() && !user.isLoggedIn())
                {
                    user = TaltatroUser.loginWithAnonymous(error);
                    if (!error.isOk()) return result;
                }
            }

            if (commands.containsKey("select"))
            {
                LinkedList<Object> sl = commands.get("select");
                // Exactly one table name is accepted; zero or several select entries give
                // INVALID_PARAMETER and an empty list.
                if (sl.Count != 1)
                {
                    error.Code = TaltatroError.INVALID_PARAMETER;
                    return result;
                }

                tableName = (String)LinkedListHelper.get(0, sl);
            }
            else
            {
                // Without a select key the method returns null rather than an empty list, so
                // callers must check error before using the result.
                error.Code = TaltatroError.INVALID_PARAMETER;
                return null;
            }

            // Null when the table name is not a registered custom type; rows are then built as
            // generic TaltatroObject instances.
            Type type = TaltatroObject.getCustomTypeWithTypeName(tableName);

            try
            {
                // The path is the CRUD base followed by the table name as passed, e.g. CRUD/Score.
                // Unlike update, the name is not mapped to a type Name here.
                String uri = String.Format("{0}/{1}", getRestURI("select"), tableName);

                String where = generateWhere(commands);
                String order = generateOrder(commands);

                // int.MinValue marks offset and limit as not given; combineQuery leaves them out
                // in that case.
                int offset = int.MinValue;
                int limit = int.MinValue;
                bool isCount = false;

                if (commands.containsKey("offset"))
                    offset = (int)getFirstElement(commands, "offset");

                if (commands.containsKey("limit"))
                    limit = (int)getFirstElement(commands, "limit");

                // Only a count value of 1 asks for a count; any other value leaves a normal row
                // query.
                if (commands.containsKey("count"))
                {
                    int c = (int)getFirstElement(commands, "count");
                    isCount = (c == 1) ? true : false;
                }

                // combineQuery returns null only when URL encoding throws NotSupportedException.
                // It returns an empty string when no option is set, and then no question mark is
                // appended.
                String query = combineQuery(where, order, offset, limit, isCount);
                if (query == null)
                {
                    error.Code = TaltatroError.ERROR;
                    error.AppendedMessage = "make query fail.";
                    return result;
                }

                if (query.Length != 0)
                    uri = String.Format("{0}?{1}", uri, query);

                // Transport failures are signalled through error rather than by an exception, and
                // the still-empty result is returned.
                String re = RemoteServiceHelper.callServer(uri, TaltatroRESTfulAPIDefinition.GET, null, error, TaltatroDefinition.DEFAULT_TIMEOUT);
                if (!error.isOk())
                {
                    return result;
                }

                // A response that is not a JSON object makes this cast throw, and the catch below
                // turns that into ERROR.
                SimpleJson.JsonObject queryResultObj = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(re);

                // Code is the server's own status, separate from the transport status that was
                // already checked.
                int code = queryResultObj.getInt("Code");

                if (code == TaltatroError.OK)
                {
                    int resultSize = 0;

                    if (isCount)
                    {
                        // In count mode the result is a single boxed int, e.g. [42], and no rows
                        // are read.
                        resultSize = queryResultObj.getInt("Count");
                        result.Add(resultSize);
                        return result;
                    }

                    // Result must be an array of row objects; any other element type makes the
                    // foreach cast throw, which ends in the catch below.
                    SimpleJson.JsonArray resultArray = (SimpleJson.JsonArray)queryResultObj["Result"];

                    // Caps conversion at ROW_LIMITS rows. With 1500 rows returned, resultSize is
                    // 1000 and the loop stops after the 1000th object.
                    resultSize = (resultArray.Count > ROW_LIMITS) ? ROW_LIMITS : resultArray.Count; // API for Get(by key) doesn't parse the query limit.


                    int i = 0;
                    foreach (SimpleJson.JsonObject resultObj in resultArray)
                    {
                        TaltatroObject retTaltatroObject;

                        // A registered type is built as that type; otherwise a generic
                        // TaltatroObject is built.
                        if (type == null)
                            retTaltatroObject = TaltatroObject.fromJson(resultObj);
                        else
                            retTaltatroObject = TaltatroObject.fromJson(resultObj, type);

                        if (retTaltatroObject != null)
                            result.Add(retTaltatroObject);
                        else
                        {
                            // A row that cannot be converted stops the loop with ERROR, and rows
                            // already added stay in the returned list.
                            String err = String.Format("Form TaltatroObject fail, class: {0}", (type == null ? "TaltatroObject" : type.FullName));
                            error.Code = TaltatroError.ERROR;
                            error.AppendedMessage = err;
                            return result;
                        }

                        // i counts added rows. With an empty array resultSize is 0 and the loop
                        // body never runs, so this check is only reached for real rows.
                        i++;
                        if (i >= resultSize)
                            break;
                    }
                }
                else
                {
                    // On the token code the current user state is cleared first. The server's
                    // status is then copied into error, with its Ticket value in the message.
                    if (code == DROITOKENINVALID)
                        TaltatroUser.cleanUp();

                    error.Code = code;
                    error.AppendedMessage = "Ticket: " + queryResultObj.getString("Ticket");
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception from building the where clause, parsing or casting ends up here.
                // The partial result is still returned, with ERROR set.
                TaltatroLog.log(ex.ToString());
                if (error != null)
                {
                    error.Code = TaltatroError.ERROR;
                    error.AppendedMessage = ex.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Saves one object given as update = [object, tableName]. Dirty referenced objects are
        /// saved first. An object whose body is not dirty is only marked with LocalStorage false,
        /// and OK is returned without a request.
        /// </summary>
        public override TaltatroError update(LinkedListMultimap<String, Object> commands)
        {
            TaltatroError error = new TaltatroError();

            TaltatroUser user = TaltatroUser.getCurrentUser();
            if (user != null)
            {
                if (TaltatroUser.isAutoAnonymousUserEnabled() && !user.isLoggedIn())
                {
                    user = TaltatroUser.loginWithAnonymous(error);
                    if (!error.isOk()) return error;
                }
            }

            // The first update entry must be a two-element list of the object and its table or
            // type name; anything else gives INVALID_PARAMETER.
            ArrayList mylist = (ArrayList)getFirstElement(commands, "update");

            if (mylist == null || mylist.Count != 2)
            {
                error.Code = TaltatroError.INVALID_PARAMETER;
                return error;
            }

            TaltatroObject obj = (TaltatroObject)mylist[0];
            TaltatroError referenceError = null;
            // processReferenceObject runs only when reference data is dirty. If any nested save
            // fails, its error is returned as is and the body is not saved.
            if (obj.isReferenceDataDirty() && !(referenceError = processReferenceObject(obj)).isOk())
            {
                return referenceError;
            }

            // LocalStorage is cleared here even though no request is made.
            if (!obj.isBodyDirty())
            {
                obj.LocalStorage = false;
                return error;
            }

            String tableName = (String)mylist[1];

            // Retrieve type info and set table name based on the type.
            String table;
            // A registered custom type maps to its class Name; otherwise the given string is used
            // as the table.
            Type type = TaltatroObject.getCustomTypeWithTypeName(tableName);
            if (type != null)
                table = type.Name;
            else
                table = tableName;

            // Save object
            obj.LocalStorage = false;
            // LocalStorage is cleared before save runs, so it stays false even if the request then
            // fails.
            return save(obj, table, "update");
        }

        /// <summary>
        /// Deletes one object, given as delete = [object, tableName], or every row matching the
        /// query, given as delete = [tableName]. An empty list or more than two entries gives
        /// INVALID_PARAMETER.
        /// </summary>
        public override TaltatroError delete(LinkedListMultimap<String, Object> commands)
        {
            TaltatroError error = new TaltatroError();

            TaltatroUser user = TaltatroUser.getCurrentUser();
            if (user != null)
            {
                if (TaltatroUser.isAutoAnonymousUserEnabled() && !user.isLoggedIn())
                {
                    user = TaltatroUser.loginWithAnonymous(error);
                    if (!error.isOk()) return error;
                }
            }

            ArrayList mylist = (ArrayList)getFirstElement(commands, "delete");
            if (mylist == null || mylist.Count == 0 || mylist.Count > 2)
            {
                error.Code = TaltatroError.INVALID_PARAMETER;
                return error;
            }

            TaltatroObject obj = null;
            String tableObj = null;
            String tableName = null;

            if (mylist.Count == 2)
            {
                obj = (TaltatroObject)mylist[0];
                tableObj = (String)mylist[1];
            }
            else
            {
                tableObj = (String)mylist[0];
            }

            // The mapped table name is used only for the single-object delete; deleteWithQuery
            // reads the table name from the commands again.
            Type type = TaltatroObject.getCustomTypeWithTypeName(tableObj);
            if (type != null)
            {
                // User defined type
                tableName = type.Name;
            }
            else
            {
                tableName = tableObj;
            }

            return obj == null ? deleteWithQuery(commands) : delete(obj.ObjectId, tableName);
        }

        /// <summary>
        /// Applies a set or an add to rows. With an atomic target the add is applied to that one
        /// object; otherwise the where clause selects the rows and each one is updated. Only the
        /// first set or add entry is used, and add wins when both are present.
        /// </summary>
        public override TaltatroError updateData(LinkedListMultimap<String, Object> commands)
        {
            TaltatroError error = new TaltatroError();

            // The set, add and atomic keys are removed from this cloned multimap and a select key
            // is added. That turns it into a query command that query can run.
            commands = LinkedListMultimap<String, Object>.clone(commands);

            LinkedList<Object> tablelist = commands.get("updateData");
            if (tablelist.Count != 1)
            {
                return new TaltatroError(TaltatroError.INVALID_PARAMETER, null);
            }
            // The updateData entry is a list whose first element is the table or type name; more
            // than one updateData entry gives INVALID_PARAMETER.
            String tableObj = (String)((ArrayList)tablelist.First.Value)[0];

            Type type = TaltatroObject.getCustomTypeWithTypeName(tableObj);
            String tableName = type != null ? type.Name : tableObj;

            LinkedList<Object> setc = commands.get("set");
            LinkedList<Object> addc = commands.get("add");
            LinkedList<Object> qc = commands.get("atomic");

            commands.remove("set");
            commands.remove("add");
            commands.remove("atomic");

            commands.put("select", tableName);

            // The atomic entry holds the single object to change. When it is present no query
            // runs, so a set without an add does nothing and returns OK.
            TaltatroObject atomicTarget = qc != null ? (TaltatroObject)qc.First.Value : null;
            if (atomicTarget != null)
            {
                if (addc != null)
                {
                    ArrayList keyValue = (ArrayList)addc.First.Value;
                    String key = (String)keyValue[0];
                    // The increment must be a boxed int; any other boxed numeric type makes this
                    // unboxing cast throw.
                    int value = (int)keyValue[1];

                    // The server applies the increment. The local field then takes the value under
                    // key in the server's reply, rather than the local value plus the increment.
                    SimpleJson.JsonObject resultobj = RemoteServiceHelper.callAtomicAPI(tableName, atomicTarget.ObjectId, key, value, error);
                    if (!error.isOk())
                        return error;
                    int rvalue = resultobj.getInt(key);
                    setValue(key, atomicTarget, rvalue);
                }
            }
            else
            {
                // query caps rows at ROW_LIMITS, so at most 1000 records are updated per call.
                ArrayList records = (ArrayList)query(commands, error);

                if (!error.isOk())
                {
                    return error;
                }

                if (addc != null)
                {
                    ArrayList keyValue = (ArrayList)addc.First.Value;
                    String key = (String)keyValue[0];
                    int value = (int)keyValue[1];

                    // Records are updated one at a time. A failure stops the loop, and earlier
                    // records keep their new values.
                    foreach (Object precord in records)
                    {
                        SimpleJson.JsonObject resultobj = RemoteServiceHelper.callAtomicAPI(tableName, ((TaltatroObject)precord).ObjectId, key, value, error);
                        if (!error.isOk())
                            return error;
                        int rvalue = resultobj.getInt(key);

                        setValue(key, precord, rvalue);
                    }
                }
                else if (setc != null)
                {
                    ArrayList keyValue = (ArrayList)setc.First.Value;
                    String key = (String)keyValue[0];
                    Object value = keyValue[1];

                    foreach (Object precord in records)
                    {
                        // Records whose field cannot be set are skipped without a save; a save
                        // failure ends the loop with that error.
                        if (setValue(key, precord, value))
                        {
                            error = ((TaltatroObject)precord).save();
                            if (!error.isOk())
                                return error;
                        }
                    }
                }
            }
            return error;
        }


        /// <summary>
        /// Reads a column by name. A plain TaltatroObject uses its key-value store, while a
        /// subclass uses a matching reflected field or property and falls back to the store. Any
        /// other type gives null.
        /// </summary>
        static internal Object getValue(String keyName, Object instance)
        {
            Type klass = instance.GetType();
            Object value = null;

            if (klass == typeof(TaltatroObject))
            {
                TaltatroObject taltatroObject = (TaltatroObject)instance;
                value = taltatroObject.get(keyName);
            }
            else if (typeof(TaltatroObject).IsAssignableFrom(klass))
            {
                // User defined type inherits from TaltatroObject.
                // We only assign columns (fields/properties) with setter declared in child type.

                InternalValueType taltatroValueType = ReflectiveFieldHelper.getProperty(klass, keyName);

                if (taltatroValueType != null)
                {
                    value = taltatroValueType.GetValue(instance);
                }
                else
                {
                    TaltatroObject taltatroObject = (TaltatroObject)instance;
                    value = taltatroObject.get(keyName);
                }
            }

            return value;
        }

        /// <summary>
        /// Writes a column using the same lookup as getValue and returns whether it was stored. A
        /// reflected setter that throws is logged and gives false, and instances that are not
        /// TaltatroObject also give false.
        /// </summary>
        static internal bool setValue(String keyName, Object instance, Object newValue)
        {
            Type klass = instance.GetType();
            bool ret = false;

            // The exact type check matters: subclasses go through reflection first, so their
            // declared members are set instead of the key-value store.
            if (klass == typeof(TaltatroObject))
            {
                TaltatroObject taltatroObject = (TaltatroObject)instance;
                taltatroObject.put(keyName, newValue);

                ret = true;
            }
            else if (typeof(TaltatroObject).IsAssignableFrom(klass))
            {
                // User defined type inherits from TaltatroObject.
                // We only assign columns (fields/properties) with setter declared in child type.

                InternalValueType taltatroValueType = ReflectiveFieldHelper.getProperty(klass, keyName);

                if (taltatroValueType != null)
                {
                    try
                    {
                        taltatroValueType.SetValue(instance, newValue);
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        TaltatroLog.log(ex.ToString());
                        ret = false;
                    }
                }
                else
                {
                    TaltatroObject taltatroObject = (TaltatroObject)instance;
                    taltatroObject.put(keyName, newValue);
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// The four CRUD actions all map to the same CRUD base path; any other action gives null.
        /// </summary>
        private String getRestURI(String queryAction)
        {
            switch (queryAction)
            {
                case "insert":
                case "select":
                case "update":
                case "delete":
                    return TaltatroRESTfulAPIDefinition.CRUD;
            }

            return null;
        }

        /// <summary>
        /// Builds the JSON where clause, or returns null when there is no where entry. A single
        /// condition [col, op, v] becomes {col:{op:v}}, and [col, ISNULL] becomes
        /// {col:{$exists:false}}. Compound conditions go through travel.
        /// </summary>
        static internal String generateWhere(LinkedListMultimap<String, Object> commands)
        {
            TaltatroCondition d;
            if (commands.containsKey("where"))
                d = (TaltatroCondition)getFirstElement(commands, "where");
            else
                return null;

            try
            {
                SimpleJson.JsonObject jsonSelect;
                if (TaltatroConditionHelper.getType(d).Equals("cond"))
                {
                    SimpleJson.JsonObject jcon = new SimpleJson.JsonObject();
                    ArrayList expr = (ArrayList)TaltatroConditionHelper.getValue(d)[0];
                    expr = convertArgumentsFormat(expr);
                    
                    // Two-element conditions carry only a column and ISNULL or ISNOTNULL; any
                    // other operator here leaves the inner object empty, giving {col:{}}.
                    if (expr.Count < 3)
                    {
                        //null and not null
                        String op = (String)expr[1];
                        if ("ISNULL".CompareTo(op) == 0)
                            jcon.Add("$exists", false);
                        else if ("ISNOTNULL".CompareTo(op) == 0)
                            jcon.Add("$exists", true);
                    }
                    else
                    {
                        //other operation
                        jcon.Add((String)expr[1], expr[2]);
                    }
                    jsonSelect = new SimpleJson.JsonObject();
                    jsonSelect.Add((String)expr[0], jcon);
                }
                else
                {
                    jsonSelect = travel(d);
                }

                return jsonSelect.ToString();
            }
            catch (Exception e)
            {
                TaltatroLog.log(e.ToString());
                // Exceptions are logged and rethrown, so query's catch reports them as ERROR.
                throw;
            }

            return null;
        }

        /// <summary>
        /// Joins orderby entries into a comma-separated list, prefixing a minus for DESC: [[score,
        /// DESC], [name, ASC]] gives -score,name. Returns null when there is no orderby key.
        /// </summary>
        static internal String generateOrder(LinkedListMultimap<String, Object> commands)
        {
            if (!commands.containsKey("orderby"))
                return null;

            LinkedList<Object> ss = commands.get("orderby");

            StringBuilder sb = new StringBuilder();
            if (ss != null)
            {
                foreach (Object s in ss)
                {
                    ArrayList order = (ArrayList)s;
                    if ("DESC".Equals(order[1]))
                        sb.Append("-");
                    sb.Append((String)order[0]);
                    sb.Append(",");
                }
            }
            // Drops the trailing comma left by the loop.
            sb.Remove(sb.Length - 1, 1);

            return sb.ToString();
        }

        /// <summary>
        /// Returns the first value stored under keyName, or null when that key's list is empty.
        /// </summary>
        static internal Object getFirstElement(LinkedListMultimap<String, Object> commands, String keyName)
        {
            LinkedList<Object> ret = commands.get(keyName);
            if (ret.Count < 1)
                return null;

            return ret.First.Value;
        }

        /// <summary>
        /// Rewrites the value of a [column, op, value] condition inside the list itself so it can
        /// be serialized. A DateTime becomes an ISO 8601 string, and an ArrayList becomes a
        /// JsonArray. Lists with fewer than three items are returned unchanged.
        /// </summary>
        private static ArrayList convertArgumentsFormat(ArrayList args)
        {
            if (args.Count < 3)
                return args;

            Object o = args[2];
            if (args.Count >= 2 && o is DateTime)
            {
                //transform to 8601 time and replace the old col
                String time = TaltatroDateUtils.toIso8601((DateTime)o);
                args.RemoveAt(2);
                args.Insert(2, time);
            }

            if (o is ArrayList)
            {
                SimpleJson.JsonArray j = new SimpleJson.JsonArray();
                foreach (Object v in ((ArrayList)o))
                {
                    j.Add(v);
                }
                args.RemoveAt(2);
                args.Insert(2, j);
            }

            return args;
        }

        /// <summary>
        /// Converts a condition tree recursively. A leaf becomes {column:{op:value}}. Any other
        /// node becomes {type:[...]}, with child conditions converted the same way and plain lists
        /// copied into JSON arrays. Unlike generateWhere, a two-element leaf always sets $exists,
        /// true only for ISNOTNULL.
        /// </summary>
        private static SimpleJson.JsonObject travel(TaltatroCondition cond)
        {
            SimpleJson.JsonObject jsonSelect = new SimpleJson.JsonObject();
            try
            {
                String type = TaltatroConditionHelper.getType(cond);
                ArrayList conds = TaltatroConditionHelper.getValue(cond);

                if (type.Equals("cond"))
                {
                    ArrayList expr = (ArrayList)conds[0];
                    expr = convertArgumentsFormat(expr);

                    SimpleJson.JsonObject jcon = new SimpleJson.JsonObject();
                    if (expr.Count < 3)
                        jcon.Add("$exists", "ISNOTNULL".Equals(expr[1]));
                    else
                        jcon.Add((String)expr[1], expr[2]);
                    jsonSelect.Add((String)expr[0], jcon);

                }
                else
                {
                    SimpleJson.JsonArray jsonarray = new SimpleJson.JsonArray();
                    foreach (Object con in conds)
                    {
                        if (con is ArrayList)
                        {
                            SimpleJson.JsonArray j = new SimpleJson.JsonArray();
                            foreach (Object v in ((ArrayList)con))
                            {
                                j.Add(v);
                            }
                            jsonarray.Add(j);
                        }
                        else
                            jsonarray.Add(travel((TaltatroCondition)con));
                    }
                    jsonSelect.Add(type, jsonarray);
                }

            }
            catch (Exception e)
            {
                TaltatroLog.log(e.ToString());
                throw;
            }

            return jsonSelect;
        }

        /// <summary>
        /// Builds the URL query string from the parts that are set, URL-encoding where and order.
        /// For example, where null, order set, offset 10 and no limit gives order=&lt;encoded
        /// order&gt;&amp;offset=10. Returns an empty string when nothing is set, and null if
        /// encoding throws NotSupportedException.
        /// </summary>
        static internal String combineQuery(String where, String order, int offset, int limit, bool count)
        {
            StringBuilder queryBuilder = new StringBuilder();

            if (where == null && order == null && offset == int.MinValue && limit == int.MinValue && (count == false))
                return "";

            try
            {
                if (where != null)
                {
                    queryBuilder.Append("where=");
                    queryBuilder.Append(Utils.URLEncode(where));
                    queryBuilder.Append("&");
                }
                if (order != null)
                {
                    queryBuilder.Append("order=");
                    queryBuilder.Append(Utils.URLEncode(order));
                    queryBuilder.Append("&");
                }
                if (offset != int.MinValue)
                {
                    queryBuilder.Append("offset=");
                    queryBuilder.Append(Convert.ToString(offset));
                    queryBuilder.Append("&");
                }
                if (limit != int.MinValue)
                {
                    queryBuilder.Append("limit=");
                    queryBuilder.Append(Convert.ToString(limit));
                    queryBuilder.Append("&");
                }

                if (count == true)
                {
                    queryBuilder.Append("count=true&");
                }

                // Removes the trailing & left by the last appended part; at least one part exists
                // because the all-empty case returned earlier.
                queryBuilder.Remove(queryBuilder.Length - 1, 1);

                return queryBuilder.ToString();
            }
            catch (NotSupportedException e)
            {
                TaltatroLog.log(e.ToString());
            }

            return null;
        }


        /// <summary>
        /// Saves the dirty objects reachable from root. It first walks reflected members marked as
        /// exposed or as references, handling single objects and lists, and then walks the dynamic
        /// keys, handling reference wrappers and files. The first failure is returned; when nothing
        /// needs saving the result is OK.
        /// </summary>
        static internal TaltatroError processReferenceObject(TaltatroObject root)
        {
            TaltatroError error = new TaltatroError(TaltatroError.OK, "");

            Type contentType = root.GetType();

            InternalValueType[] columns = ReflectiveFieldHelper.GetFieldsAndProperties(contentType);

            foreach (InternalValueType taltatroFieldValueType in columns)
            {
                // Members with neither the expose nor the reference marker are skipped.
                if (!taltatroFieldValueType.IsTaltatroExpose && !taltatroFieldValueType.IsTaltatroReference)
                {
                    continue;
                }

                Type fieldType = taltatroFieldValueType.DataType;
                Object fieldValue = taltatroFieldValueType.GetValue(root);
                if (fieldValue == null)
                {
                    continue;
                }

                if (fieldValue is TaltatroObject || fieldValue is TaltatroReferenceObject)
                {
                    // Item: TaltatroObject for 1-to-1 relationship.
                    error = processReferenceObjectItem(fieldValue);
                    if (!error.isOk()) return error;
                }
                else if (fieldValue is System.Collections.IList)
                {
                    // List
                    foreach (Object item in (System.Collections.IList)fieldValue)
                    {
                        // Item: TaltatroObject
                        if ((item is TaltatroReferenceObject) || (item is TaltatroObject) ||
                            (taltatroFieldValueType.IsTaltatroReference && item is TaltatroObject))
                        {
                            error = processReferenceObjectItem(item);
                            if (!error.isOk()) return error;
                        }
                    }
                }
            }

            // Dynamic keys only pick up TaltatroReferenceObject and TaltatroFile values, directly
            // or inside lists; a bare TaltatroObject stored under a key is not saved here.
            System.Collections.Generic.ICollection<String> keyset = root.getKeys();
            if (keyset != null)
                foreach (String keyName in keyset)
                {
                    Object fieldValue = root.get(keyName);
                    if (fieldValue is TaltatroReferenceObject || fieldValue is TaltatroFile)
                    {
                        // Item: TaltatroObject or TaltatroFile
                        error = processReferenceObjectItem(fieldValue);
                        if (!error.isOk()) return error;
                    }
                    else if (fieldValue is System.Collections.IList)
                    {
                        // List
                        foreach (Object item in (System.Collections.IList)fieldValue)
                        {
                            if (item is TaltatroReferenceObject || item is TaltatroFile)
                            {
                                // Item: TaltatroObject or TaltatroFile
                                error = processReferenceObjectItem(item);
                                if (!error.isOk()) return error;
                            }
                        }
                    }
                }

            return error;
        }

        /// <summary>
        /// Saves one referenced item. It unwraps a TaltatroReferenceObject, skips null or clean
        /// objects, processes the item's own references, and then saves its body to the cloud.
        /// </summary>
        private static TaltatroError processReferenceObjectItem(Object item)
        {
            TaltatroObject itemValue;
            TaltatroError error = new TaltatroError();
	       if (item is TaltatroReferenceObject)
	           itemValue = ((TaltatroReferenceObject)item).taltatroObject;
	       else
	           itemValue = (TaltatroObject)item;
		
            if (itemValue == null || !itemValue.isDirty())
            {
                TaltatroLog.log("itemValue empty or not dirty. " + itemValue);
                return error; // Weird, but we can safely skip it.
            }

            // Nested references are processed before the item's own save, so the deepest objects
            // are written first.
            if (itemValue.isReferenceDataDirty())
            {
                error = processReferenceObject(itemValue);
                if (!error.isOk()) return error;
            }

            if (itemValue.isBodyDirty())
            {
                //cloud object
                itemValue.LocalStorage = false;
                error = itemValue.save();

                if (!error.isOk()) return error;
            }

            return error;
        }

        /// <summary>
        /// PUTs the object's JSON to CRUD/table/objectId. A current user with a session token is
        /// required: with no user it returns ERROR, and with no token USER_NOT_AUTHORIZED, both
        /// before any request is made.
        /// </summary>
        private TaltatroError save(TaltatroObject obj, String tableName, String queryAction)
        {
            //save object
            TaltatroError error = new TaltatroError();

            try
            {
                TaltatroUser taltatroUser = TaltatroUser.getCurrentUser();

                if (taltatroUser == null)
                {
                    return new TaltatroError(TaltatroError.ERROR, "No logged in user. Please login valid user.");
                }

                String sessionToken = taltatroUser.getSessionToken();

                if (sessionToken == null)
                {
                    return new TaltatroError(TaltatroError.USER_NOT_AUTHORIZED, "The current user is not authorized.");
                }
                SimpleJson.JsonObject jObj = obj.toJson(error);

                // A serialization failure reported by toJson ends the save before any request is
                // made.
                if (!error.isOk())
                    return error;

                String uri = String.Format("{0}/{1}/{2}", getRestURI(queryAction), tableName, obj.ObjectId);

                String re = RemoteServiceHelper.callServer(uri, TaltatroRESTfulAPIDefinition.PUT, jObj.ToString(), error, TaltatroDefinition.DEFAULT_TIMEOUT);

                if (!error.isOk())
                {
                    // Something happened when net access.
                    return error;
                }

                SimpleJson.JsonObject resultObj = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(re);

                // The reply is read as a code plus ticket. A non-OK code is copied into error,
                // with the ticket in the message.
                TaltatroRestfulObject restObj = TaltatroObject.fromJson<TaltatroRestfulObject>(resultObj);

                error.Code = restObj.Code;

                if (restObj.Code != TaltatroError.OK)
                {
                    if (restObj.Code == DROITOKENINVALID)
                    {
                        TaltatroUser.cleanUp();
                    }

                    error.AppendedMessage = "Ticket: " + restObj.Ticket;
                }

            }
            catch (Exception e)
            {
                // Any exception from the request or from parsing becomes ERROR with the exception
                // text.
                error.Code = TaltatroError.ERROR;
                error.AppendedMessage = e.ToString();
            }

            return error;
        }

        /// <summary>
        /// Sends DELETE to CRUD/table/id after the same user and session token checks as save; an
        /// empty or null table name gives INVALID_PARAMETER first.
        /// </summary>
        private TaltatroError delete(String id, String tableName)
        {
            if (tableName == null || tableName.Length == 0)
            {
                return new TaltatroError(TaltatroError.INVALID_PARAMETER, null);
            }

            TaltatroUser taltatroUser = TaltatroUser.getCurrentUser();

            if (taltatroUser == null)
            {
                return new TaltatroError(TaltatroError.ERROR, "No logged in user. Please login valid user.");
            }

            String sessionToken = taltatroUser.getSessionToken();

            if (sessionToken == null)
            {
                return new TaltatroError(TaltatroError.USER_NOT_AUTHORIZED, "The current user is not authorized.");
            }

            TaltatroError error = new TaltatroError();

            try
            {
                String uri = String.Format("{0}/{1}/{2}", getRestURI("delete"), tableName, id);

                String re = RemoteServiceHelper.callServer(uri, TaltatroRESTfulAPIDefinition.DELETE, null, error, TaltatroDefinition.DEFAULT_TIMEOUT);
                if (!error.isOk())
                {
                    // Something happened when net access.
                    return error;
                }

                SimpleJson.JsonObject resultObj = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(re);

                TaltatroRestfulObject restObj = TaltatroObject.fromJson<TaltatroRestfulObject>(resultObj);

                error.Code = restObj.Code;

                if (restObj.Code != TaltatroError.OK)
                {
                    if (restObj.Code == DROITOKENINVALID)
                        TaltatroUser.cleanUp();
                }

            }
            catch (Exception e)
            {
                error.Code = TaltatroError.ERROR;
                error.AppendedMessage = e.ToString();
            }

            return error;
        }

        /// <summary>
        /// Deletes every row that the where clause selects, with one request per row. The delete
        /// key is swapped for a select key so query can reuse the commands. Because query stops at
        /// ROW_LIMITS rows, one call deletes at most 1000 rows, and a failure leaves earlier
        /// deletions in place.
        /// </summary>
        private TaltatroError deleteWithQuery(LinkedListMultimap<String, Object> commands)
        {
            TaltatroError error = new TaltatroError();

            commands = LinkedListMultimap<String, Object>.clone(commands);

            String tableName = TaltatroQuery.getTableName(commands);
            if (tableName == null)
            {
                return new TaltatroError(TaltatroError.ERROR, "table not found");
            }
            commands.remove("delete");

            commands.put("select", tableName);

            ArrayList records = (ArrayList)query(commands, error);
            if (!error.isOk())
            {
                return error;
            }

            foreach (Object preObject in records)
            {
                TaltatroObject record = (TaltatroObject)preObject;
                error = delete(record.ObjectId, tableName);
                if (!error.isOk())
                    return error;
            }

            return error;
        }
    }
}
