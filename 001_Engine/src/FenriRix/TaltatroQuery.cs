/*
 * Builds a query as a multimap of command keys to values, validates it, and runs it against a
 * storage provider. A Builder collects the commands; build checks how they combine and picks the
 * action, and the resulting TaltatroQuery runs it. Each run goes through runQueryStatement, which
 * picks local, cloud-user or cloud storage, and then through runQueryInDataProvider, which hands
 * an OPTask to one named operation dispatcher and blocks until the task signals. The InBackground
 * methods move this blocking work to a background dispatcher and post the result to the caller's
 * dispatcher; the Coroutine methods wrap those for iterator use.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Threading;

namespace FenriRix
{
	public class TaltatroQuery
	{
		public delegate void TaltatroQueryDelegate<T> (T res, TaltatroError error);

		protected Builder mBuilder;

		public const string LOCALSTORAGE = "local_storage";
		public const string CLOUDSTORAGE = "cloud_storage";

		public const string SELECT = "select";
		public const string INSERT = "insert";
		public const string COUNT = "count";
		public const string DELETE = "delete";
		public const string UPDATE = "update";
		public const string UPDATE_DATA = "updateData";

		public const string WHERE = "where";
		public const string COND = "cond";
		public const string VALUES = "values";	

		public const string OR = "$or";	
		public const string AND = "$and";	

		public const string INC = "inc";	
		public const string DEC = "dec";	
		public const string SET = "set";	
		internal const string ADD = "add";
		internal const string SUB = "sub";
		internal const string ATOMIC = "atomic";

		public const string ORDERBY = "orderby";
		public const string ASC = "ASC";
		public const string DESC = "DESC";

		public const string LIMIT = "limit";
		public const string OFFSET = "offset";

		/// <summary>
		/// Order matters: build takes the first of these keys that is present as queryAction.
		/// </summary>
		private static string[] queryActionList = new String[] { SELECT, INSERT, COUNT, DELETE, UPDATE,UPDATE_DATA };

		const string OPQueueThread = "TaltatroQueryOPQueue";
		const string BackgroundQueueThread = "BackgroundQueueThread";

		/// <summary>
		/// Carries one operation to the operation dispatcher. run stores the result and the error
		/// in fields, and the caller reads them after the locker is signalled.
		/// </summary>
		class OPTask
		{

			private TaltatroDataProvider provider;
			private IList res = null;
			private TaltatroError error;
			private AutoResetEvent mLocker = null;
			private Builder builder;

			public OPTask (Builder builder, TaltatroDataProvider provider, AutoResetEvent locker)
			{
				this.provider = provider;
				this.builder = builder;
				this.mLocker = locker;
				error = new TaltatroError ();
			}

			/// <summary>
			/// UPDATE_DATA goes to updateData with the command untouched. Every other action first
			/// strips INC, DEC, SET and UPDATE_DATA from the builder's own command, so these
			/// removals stay on the builder after the run.
			/// </summary>
			public void run ()
			{
				try {
					if (builder.queryAction.Equals (UPDATE_DATA)) {
						error = provider.updateData (builder.queryCommand);
					} else {
						builder.queryCommand.remove (INC);
						builder.queryCommand.remove (DEC);
						builder.queryCommand.remove (SET);
						builder.queryCommand.remove (UPDATE_DATA);
						if (builder.queryAction.Equals (SELECT)) {
							res = provider.query (builder.queryCommand, error);
						} else if (builder.queryAction.Equals (INSERT)) {
							error = provider.insert (builder.queryCommand);
						} else if (builder.queryAction.Equals (DELETE)) {
							error = provider.delete (builder.queryCommand);
						} else if (builder.queryAction.Equals (UPDATE)) {
							error = provider.update (builder.queryCommand);
						}
					}
				} catch (Exception t) {
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = t.ToString ();
				} finally {
					// Signalled in finally so the waiting caller wakes even when the provider
					// throws.
					mLocker.Set ();
				}
			}

			public IList getResult ()
			{
				return res;
			}

			public TaltatroError getError ()
			{
				return error;
			}
		}

		private TaltatroQuery()
		{
		}

		private TaltatroQuery (Builder builder)
		{
			mBuilder = builder;
		}

		public static Builder createBuilder ()
		{
			return Builder.createBuilder ();
		}

		public class Builder
		{
			public string queryAction;

			/// <summary>
			/// Holds every command, keyed by the constants above. The action, condition, ordering
			/// and paging methods all add to it, and getTableName reads the first value stored
			/// under an action key.
			/// </summary>
			internal LinkedListMultimap<string, object> queryCommand = LinkedListMultimap<string, object>.create ();

			private Builder ()
			{
			}

			public static Builder createBuilder ()
			{
				return new Builder ();
			}

			public TaltatroQuery build ()
			{
				throwIfTheCommandInvalid ();
				return new TaltatroQuery (this);
			}

			/// <summary>
			/// Example: a builder with only where(...) has no action key, so SELECT "*" is added
			/// and queryAction becomes select. query("A") plus insert(obj) counts two actions and
			/// throws. update&lt;T&gt;() followed by inc("a") and dec("b") still counts one atomic
			/// command, because inc and dec both store under ADD and each key is counted once.
			/// </summary>
			public void throwIfTheCommandInvalid ()
			{
				if (queryCommand.containsKey (LOCALSTORAGE) && queryCommand.containsKey (CLOUDSTORAGE)) {
					throw new InvalidOperationException ("A query runs on local storage or on cloud storage, not both.");
				}

				int queryActionCount = (queryCommand.containsKey (SELECT) ? 1 : 0) + (queryCommand.containsKey (INSERT) ? 1 : 0) + (queryCommand.containsKey (DELETE) ? 1 : 0) + (queryCommand.containsKey (UPDATE) ? 1 : 0) +(queryCommand.containsKey (UPDATE_DATA) ? 1 : 0);
				if (queryActionCount > 1) {
					throw new InvalidOperationException ("A query has one action.");
				} else if (queryActionCount == 0) {
					queryCommand.put (SELECT, "*");
				}

				foreach (string action in queryActionList) {
					if (queryCommand.containsKey (action)) {
						this.queryAction = action;
						break;
					}
				}

				if (queryCommand.containsKey (INSERT) && (queryCommand.containsKey (OR) || queryCommand.containsKey (AND) || queryCommand.containsKey (WHERE) || queryCommand.containsKey (INC) || queryCommand.containsKey (DEC) || queryCommand.containsKey (SET))) {
					throw new InvalidOperationException ("An insert takes no condition or update command.");
				} else if ((queryCommand.containsKey (OR) || queryCommand.containsKey (AND)) && !queryCommand.containsKey (WHERE)) {
					throw new InvalidOperationException ("And/or needs a where condition.");
				}

				int atomicCommands = (queryCommand.containsKey (INC) ? 1 : 0) + (queryCommand.containsKey (DEC) ? 1 : 0) + (queryCommand.containsKey (SET) ? 1 : 0) + (queryCommand.containsKey (ADD) ? 1 : 0);
				if (queryCommand.containsKey (UPDATE_DATA) && atomicCommands != 1) {
					throw new InvalidOperationException ("An update by query takes one of inc, dec, add or set.");
				}
			}

			public Builder localStorage ()
			{
				queryCommand.put (LOCALSTORAGE, LOCALSTORAGE);
				return this;
			}
		
			public Builder cloudStorage ()
			{
				queryCommand.put (CLOUDSTORAGE, CLOUDSTORAGE);
				return this;
			}

			/// <summary>
			/// Query with TaltatroObject's name.
			/// </summary>
			/// <returns>The builder.</returns>
			/// <param name="fromName">From name.</param>
			public Builder query (string fromName)
			{
				queryCommand.put (SELECT, fromName);
				return this;
			}

			/// <summary>
			/// Uses the table name the reflection helper reports for T and falls back to the type
			/// name when that is null or empty.
			/// </summary>
			public Builder query<T> () where T:TaltatroObject
			{
				string tableName = ReflectiveFieldHelper.getTableName (typeof(T));
				if (tableName != null && tableName.Length > 0)
					queryCommand.put (SELECT, tableName);
				else
					queryCommand.put (SELECT, typeof(T).Name);
				return this;
			}

			/// <summary>
			/// insert, delete and update store an ArrayList of [object, class name]. The
			/// parameterless delete&lt;T&gt; stores only [class name], and getTableName tells the
			/// two forms apart by the list's count.
			/// </summary>
			public Builder insert<T> (T obj, string className) where T:TaltatroObject
			{
				ArrayList array = new ArrayList ();
				array.Add (obj);
				array.Add (className);
				queryCommand.put (INSERT, array);
				return this;
			}

			public Builder insert<T> (T obj) where T:TaltatroObject
			{
				ArrayList array = new ArrayList ();
				array.Add (obj);
				array.Add (typeof(T).Name);
				queryCommand.put (INSERT, array);
				return this;
			}

			public Builder delete<T> (T obj, string className) where T:TaltatroObject
			{
				ArrayList array = new ArrayList ();
				array.Add (obj);
				array.Add (className);
				queryCommand.put (DELETE, array);
				return this;
			}

			public Builder delete<T> (T obj) where T:TaltatroObject
			{
				ArrayList array = new ArrayList ();
				array.Add (obj);
				array.Add (typeof(T).Name);
				queryCommand.put (DELETE, array);
				return this;
			}

			public Builder delete<T> () where T:TaltatroObject
			{
				ArrayList array = new ArrayList ();
				array.Add (typeof(T).Name);
				queryCommand.put (DELETE, array);
				return this;
			}

			public Builder update<T> (T obj, string className) where T:TaltatroObject
			{
				ArrayList array = new ArrayList ();
				array.Add (obj);
				array.Add (className);
				queryCommand.put (UPDATE, array);
				return this;
			}

			public Builder update<T> (T obj) where T:TaltatroObject
			{
				ArrayList array = new ArrayList ();
				array.Add (obj);
				array.Add (typeof(T).Name);
				queryCommand.put (UPDATE, array);
				return this;
			}

			/// <summary>
			/// Marks an update by query whose value is a one-element list holding the class name.
			/// build then requires exactly one of inc, dec, set or add.
			/// </summary>
			public Builder update<T> () where T:TaltatroObject
			{
				queryCommand.put (UPDATE_DATA, new ArrayList (new string[]{ typeof(T).Name }));
				return this;
			}

			internal Builder update (string className)
			{
				queryCommand.put (UPDATE_DATA, new ArrayList (new string[]{ className }));
				return this;
			}

			/// <summary>
			/// Only the first where is kept; later calls return the builder unchanged, so several
			/// conditions have to arrive as one TaltatroCondition.
			/// </summary>
			public Builder where (string arg1, string type, object arg2)
			{
				if (queryCommand.containsKey (WHERE)) {
					return this;
				}
				TaltatroCondition cond = TaltatroCondition.cond (arg1, type, arg2);
				queryCommand.put (WHERE, cond);
				return this;
			}

			public Builder where (TaltatroCondition cond)
			{
				if (queryCommand.containsKey (WHERE)) {
					return this;
				}
				queryCommand.put (WHERE, cond);
				return this;
			}

			/// <summary>
			/// inc and dec store an ADD entry of +1 or -1, not the INC or DEC keys.
			/// </summary>
			public Builder inc (string key)
			{
				return add (key, 1);
			}

			public Builder dec (string key)
			{
				return add (key, -1);
			}

			public Builder set (string key, object value)
			{
				queryCommand.put (SET, new ArrayList (new object[]{ key, value }));
				return this;
			}

			public Builder orderBy (string arg, bool ascendingSort)
			{
				ArrayList array = new ArrayList ();
				array.Add (arg);
				array.Add (ascendingSort ? ASC : DESC);
				queryCommand.put (ORDERBY, array);
				return this;
			}

			/// <summary>
			/// The first call wins and the value is capped at 1000: limit(5000) stores 1000,
			/// limit(20) stores 20, and a negative value passes through unchanged.
			/// </summary>
			public Builder limit (int limitSize)
			{
				if (queryCommand.containsKey (LIMIT)) {
					return this;
				}
				limitSize = Math.Min (limitSize, 1000);
				queryCommand.put (LIMIT, limitSize);
				return this;
			}
		
			/// <summary>
			/// Same rule as limit: the first call wins and the position is capped at 1000.
			/// </summary>
			public Builder offset (int position)
			{
				if (queryCommand.containsKey (OFFSET)) {
					return this;
				}
				position = Math.Min (position, 1000);
				queryCommand.put (OFFSET, position);
				return this;
			}

			internal Builder sub (string key, int amount)
			{
				return add (key, -amount);
			}

			internal Builder add (string key, int amount)
			{
				queryCommand.put (ADD, new ArrayList (new object[]{ key, amount }));
				return this;
			}

			internal Builder atomic (TaltatroObject target)
			{
				queryCommand.put (ATOMIC, target);
				return this;
			}
		}

		public TaltatroError run ()
		{
			TaltatroError error = new TaltatroError ();
			runQuery (error);
			return error;
		}

		/// <summary>
		/// Runs through runQuery on the background dispatcher and posts the callback to the
		/// dispatcher that was current at call time. The returned handle is the hash of the GUID
		/// used as the task name.
		/// </summary>
		public int runInBackground (TaltatroQueryDelegate<bool> callback)
		{
			string id = Guid.NewGuid ().ToString ();
			int taskHandle = id.GetHashCode ();
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			TaltatroTaskDispatcher backgroundDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher (BackgroundQueueThread);
			backgroundDispatcher.enqueueTask (() => {
			
				TaltatroError error = new TaltatroError ();
			
				runQuery (error);

				if (callback != null) {
					currentDispatcher.enqueueTask(()=> {
						callback (error.isOk (), error);
					});
				}
			}, 0, id);

			return taskHandle;
		}

		/// <summary>
		/// Refuses to run on the main thread because the query blocks on WaitOne until the
		/// operation dispatcher finishes. In that case the error gets
		/// OPERATION_NOT_ALLOWED_IN_MAINTHREAD and null is returned.
		/// </summary>
		public IList runQuery (TaltatroError error)
		{
			if (TaltatroCore.isInMainThread ()) {
				if (error != null)
					error.Code = TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD;
				return null;
			}

			return runQueryStatement (error);
		}

		/// <summary>
		/// Adds COUNT to the command, runs the query and converts its first element to int. COUNT
		/// is removed in finally so the builder runs as a plain select again afterwards. A builder
		/// built with no action holds SELECT "*", so it passes the SELECT check.
		/// </summary>
		public int count (TaltatroError error)
		{
			if (error != null)
				error.Code = TaltatroError.OK;

			if (!mBuilder.queryCommand.containsKey (SELECT)) {
				string msg = "Only support query in builder.";
				if (error != null) {
					error.Code = TaltatroError.INVALID_PARAMETER;
					error.AppendedMessage = msg;
				}
				return 0;
			}

			mBuilder.queryCommand.put(COUNT,1);
			try{
				TaltatroError err = new TaltatroError(TaltatroError.OK,null);
				IList list =this.runQuery (err);
				if(!err.isOk()){
					if(error != null)
						error.copy(err);
					return 0;
				}
				return System.Convert.ToInt32(list[0]);
			} finally {
				mBuilder.queryCommand.remove(COUNT);
			}
		}

		/// <summary>
		/// Same scheme as runInBackground, but runs count. On failure the callback receives 0,
		/// since count returns 0 in those cases.
		/// </summary>
		public int countInBackground (TaltatroQueryDelegate<int> callback)
		{
			string id = Guid.NewGuid ().ToString ();
			int taskHandle = id.GetHashCode ();
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			TaltatroTaskDispatcher backgroundDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher (BackgroundQueueThread);
			backgroundDispatcher.enqueueTask (() => {

				TaltatroError error = new TaltatroError ();

				int res = count (error);

				if (callback != null) {
					currentDispatcher.enqueueTask(()=> {
						callback (res, error);
					});
				}
			});
			return taskHandle;
		}

		/// <summary>
		/// The internal callback fills a status object, the coroutine yields until WaitForEnd sees
		/// it done, and then the stored result and error go to the user callback.
		/// </summary>
		public IEnumerator countCoroutine (TaltatroQueryDelegate<int> userCallback)
		{
			TaltatroCoroutine.Status<int> status = new TaltatroCoroutine.Status<int> ();
			TaltatroQueryDelegate<int> callback = (int dRes, TaltatroError err) => {
				status.isDone = true;
				status.res = dRes;
				status.error = err;
			};
			countInBackground (callback);
			yield return new TaltatroCoroutine.WaitForEnd<int> (status);
			if (userCallback != null)
				userCallback (status.res, status.error);
		}

		/// <summary>
		/// Calls runQueryStatement directly, not runQuery, so there is no main-thread check. The
		/// callback gets an empty list instead of null.
		/// </summary>
		public int runQueryInBackground (TaltatroQueryDelegate<IList> callback)
		{
			string id = Guid.NewGuid ().ToString ();
			int taskHandle = id.GetHashCode ();
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher ();
			TaltatroTaskDispatcher backgroundDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher (BackgroundQueueThread);
			backgroundDispatcher.enqueueTask (() => {

				IList res = null;
				TaltatroError error = new TaltatroError ();

				res = runQueryStatement (error);

				if (res == null)
					res = new ArrayList ();

				if (callback != null) {
					currentDispatcher.enqueueTask(()=> {
						callback (res, error);
					});
				}

			});
			return taskHandle;
		}

		/// <summary>
		/// Same pattern as countCoroutine, over runInBackground.
		/// </summary>
		public IEnumerator runCoroutine (TaltatroQueryDelegate<bool> userCallback)
		{
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool> ();
			TaltatroQueryDelegate<bool> callback = (bool dRes, TaltatroError err) => {
				status.isDone = true;
				status.res = dRes;
				status.error = err;
			};
			runInBackground (callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool> (status);
			if (userCallback != null)
				userCallback (status.res, status.error);
		}

		/// <summary>
		/// Same pattern as countCoroutine, over runQueryInBackground.
		/// </summary>
		public IEnumerator runQueryCoroutine (TaltatroQueryDelegate<IList> userCallback)
		{
			TaltatroCoroutine.Status<IList> status = new TaltatroCoroutine.Status<IList> ();
			TaltatroQueryDelegate<IList> callback = (IList dRes, TaltatroError err) => {
				status.isDone = true;
				status.res = dRes;
				status.error = err;
			};
			runQueryInBackground (callback);
			yield return new TaltatroCoroutine.WaitForEnd<IList> (status);
			if (userCallback != null)
				userCallback (status.res, status.error);
		}
		
		/// <summary>
		/// Resets the error to OK, chooses a provider, and never returns null: an empty ArrayList
		/// stands in for no result.
		/// </summary>
		private IList runQueryStatement (TaltatroError error)
		{
			if (error != null)
				error.Code = TaltatroError.OK;

			IList res = null;

			TaltatroDataProvider provider = null;
			if (mBuilder.queryCommand.containsKey (LOCALSTORAGE)) {
				provider = LocalStorageDBHelper.instance ();
			} else {
				// Tables named _User or _Group go to the cloud user provider. Every other
				// non-local query goes to the cloud provider, including one with no resolvable
				// table name.
				string className = getTableName(mBuilder.queryCommand);
				if(className != null && className == "_User" || className == "_Group")
					provider = CloudUserStorageDBHelper.instance ();
				else
					provider = CloudStorageDBHelper.instance ();
			}
			res = runQueryInDataProvider (provider, error);
			if (res == null)
				res = new ArrayList ();

			return res;
		}

		/// <summary>
		/// Reads the raw name from SELECT, then UPDATE, then DELETE. INSERT and UPDATE_DATA are not
		/// read, so those commands yield null. A name that maps to a registered custom type becomes
		/// that type's table name, or its type name if it has none; an unknown name is returned as
		/// is.
		/// </summary>
		internal static string getTableName(LinkedListMultimap<string,object> commands)
		{
			string originaltbName = null;
			if (commands.containsKey (SELECT)) {
				LinkedList<object> v = commands.get (SELECT);
				originaltbName = (string)v.First.Value;
			} else if (commands.containsKey (UPDATE)) {
				LinkedList<object> v = commands.get (UPDATE);
				ArrayList params1 = (ArrayList)v.First.Value;
				if (params1.Count == 1)
					originaltbName = (string)params1 [0];
				else
					originaltbName = (string)params1 [1];
			} else if (commands.containsKey (DELETE)) {
				LinkedList<object> v = commands.get (DELETE);
				ArrayList params1 = (ArrayList)v.First.Value;
				if (params1.Count == 1)
					originaltbName = (string)params1 [0];
				else
					originaltbName = (string)params1 [1];
			}

			if (originaltbName == null)
				return null;

			Type type = TaltatroObject.getCustomTypeWithTypeName (originaltbName);
			string tbName = "";
			if (type == null) {
				tbName = originaltbName;
			} else {
				tbName = ReflectiveFieldHelper.getTableName (type);
				if (tbName == null || tbName.Length == 0)
					tbName = type.Name;
			}

			return tbName;
		}

		/// <summary>
		/// Every operation goes through one named dispatcher. When the caller is already on that
		/// dispatcher the task runs inline rather than being queued and waited on from the same
		/// dispatcher. Otherwise the caller blocks on the AutoResetEvent until run signals.
		/// </summary>
		private IList runQueryInDataProvider (TaltatroDataProvider provider, TaltatroError error)
		{
			TaltatroTaskDispatcher opDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher (OPQueueThread);

			IList res = null;
			using (AutoResetEvent locker = new AutoResetEvent(false)) {
				OPTask task = new OPTask (mBuilder, provider, locker);

				if (opDispatcher == TaltatroTaskDispatcher.currentTaskDispatcher ()) {
					task.run ();
				} else {
					opDispatcher.enqueueTask (() => task.run ());
					locker.WaitOne ();
				}

				// The result and error are read only after the task has finished, either inline or
				// after the signal.
				res = task.getResult ();
				if (error != null)
					error.copy (task.getError ());
			}
			return res;
		}
	}

}
