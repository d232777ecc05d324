/*
 * Represents a storable record: either a plain named bag of key/value pairs, or an instance of a
 * registered subclass whose reflected properties are stored alongside the bag. toJson turns an
 * object into a SimpleJson object with reserved class-name, time, id and permission keys. The
 * static fromJson overloads pick a class from the static name registry filled by
 * registerCustomClass, then rebuild objects, nested objects, lists and dictionaries. save, delete,
 * fetch and atomicAdd run a query synchronously; each has a background variant that runs it on a
 * named dispatcher and posts the callback to the caller's dispatcher, plus a coroutine wrapper. A
 * save sends an update only when the dirty flags, refreshed by hashing the serialized content, are
 * set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using SimpleJson;

namespace FenriRix
{
	/// <summary>
	/// This class defines a generic object that can be stored in the storage cloud. It has a collection of key/value pairs, where
	/// each key is a string, and each value may be any one of the following the following type:string,int,long,float,double,byte[].
	/// Preserved keys are objectId, createTime and updateTime.
	/// </summary>
	public class TaltatroObject
	{
		/// <summary>
		/// Filled by assignObjectId in both constructors. It is later overwritten only when the
		/// reserved objectId key is read by fromJson or by copyFrom; fetch keeps it.
		/// </summary>
		private string mObjectId;
		/// <summary>
		/// Set only by the public constructor. Subclasses built through the protected constructor
		/// leave it null, and toJson and getDepth read a null or empty value as "registered
		/// subclass whose reflected properties must be serialized".
		/// </summary>
		private string mTableName;
		/// <summary>
		/// UTC plus TaltatroHttp.TIME_SHIFT milliseconds, the same offset applied whenever save or
		/// delete stamps the modified time.
		/// </summary>
		private DateTime mCreationTime;
		/// <summary>
		/// Not part of the hash buffer built by toJson, so restamping it during save does not by
		/// itself make the object dirty.
		/// </summary>
		private DateTime mModifiedTime;
		/// <summary>
		/// Chooses the local-storage or cloud-storage query builder in save, delete and atomicAdd.
		/// It also decides whether reference stubs carry an embedded value and reference dirty
		/// flag, and whether the hash and dirty flag are written into the JSON.
		/// </summary>
		private bool mLocalStorage;
		/// <summary>
		/// Bit set where DIRTY_FLAG_BODY (1) marks changed own content and DIRTY_FLAG_REFERENCE (2)
		/// marks a changed referenced object. Zero means clean, and 3 means both bits are set.
		/// </summary>
		private int mDirtyFlags;
		/// <summary>
		/// Replaced by every call to toJson(bool, TaltatroError) with the concatenated pieces that
		/// checkDirtyFlag hashes; it holds only the most recent serialization.
		/// </summary>
		private StringBuilder hashCodeBuffer;

		/// <summary>
		/// Naming the table here makes the object a plain bag: toJson then writes the bag entries
		/// at top level instead of walking reflected properties.
		/// </summary>
		public TaltatroObject(string tableName)
		{
			mTableName = tableName;
			// The same shifted clock is used for the creation time, the initial modified time and
			// later modified-time stamps, so all three stay comparable.
			mCreationTime = DateTime.UtcNow.AddMilliseconds(TaltatroHttp.TIME_SHIFT);
			mModifiedTime = mCreationTime;
            mLocalStorage = false;
            mDirtyFlags = 0;
			// Must run after the fields above; the id is generated locally, so a new object
			// already has an id before any save.
			assignObjectId();
		}

		public string ObjectId
		{
			get { return mObjectId; }
		}

		public DateTime CreationTime
		{
			get { return mCreationTime; }
		}

		public DateTime ModifiedTime
		{
			get { return mModifiedTime; }
		}

		/// <summary>
		/// This field means that this particular object is stored at local storage.
		/// </summary>
		public virtual bool LocalStorage
		{
			get { return mLocalStorage; }
		    // Propagates the storage choice through the object graph. The body dirty bit is set
		    // only when the value actually changes, and this object keeps the new value before the
		    // depth check. When the graph is deeper than REF_LIMIT, only the error is logged and
		    // no child is touched. Otherwise every non-null reflected member that is a
		    // TaltatroObject, or a list or dictionary holding objects or reference wrappers,
		    // receives the same value through this setter. That recursion repeats the walk one
		    // level down.
		    set
		    {
		        bool tLocalStorage = value;
		        if (LocalStorage != value)
		            setBodyDirtyFlag(true);
		        mLocalStorage = tLocalStorage;
		        // getDepth(0) measures how many reference levels hang below this object; the
		        // worked example in getDepth shows which chains exceed the limit of 3.
		        if (getDepth(0) > TaltatroObject.REF_LIMIT)
		        {
		            TaltatroLog.e("Cannot reference more than {0}", new object[]
		            {
		                TaltatroObject.REF_LIMIT
		            });
		        }
		        else
		        {
		            try
		            {
		                Type clazz = base.GetType();
		                // Only reflected members are walked here; values stored through put in the
		                // bag are not propagated by this setter.
		                ArrayList itemList = ReflectiveFieldHelper.getPropertyType(clazz);
		                if (itemList != null)
		                {
		                    foreach (InternalValueType item in itemList)
		                    {
		                        bool isReferenced = ReflectiveFieldHelper.isReferenceType(clazz, item.Name);
		                        object itemValue = item.GetValue(this);
		                        if (itemValue != null)
		                        {
		                            Type itemType = item.DataType;
		                            // Uses the declared member type rather than the runtime type,
		                            // so a member declared as object holding a TaltatroObject is
		                            // not followed.
		                            if (itemType == typeof (TaltatroObject) || TaltatroObject.isExtendedClass(itemType))
		                            {
		                                TaltatroObject obj = (TaltatroObject) itemValue;
		                                if (obj != null)
		                                {
		                                    obj.LocalStorage = tLocalStorage;
		                                }
		                            }
		                            else if (typeof (IList).IsAssignableFrom(itemType))
		                            {
		                                IList items = (IList) itemValue;
		                                foreach (object sub in items)
		                                {
		                                    TaltatroObject obj = null;
		                                    if (sub is TaltatroReferenceObject)
		                                    {
		                                        obj = ((TaltatroReferenceObject) sub).taltatroObject;
		                                    }
		                                    else
		                                    {
		                                        if (sub is TaltatroObject)
		                                        {
		                                            obj = (TaltatroObject) sub;
		                                        }
		                                    }
		                                    if (obj != null)
		                                        obj.LocalStorage = tLocalStorage;
		                                }
		                            }
		                            else
		                            {
		                                // Dictionary values get the same treatment as list
		                                // elements; keys are enumerated as strings.
		                                if (typeof (IDictionary).IsAssignableFrom(itemType))
		                                {
		                                    IDictionary dict = (IDictionary) itemValue;
		                                    foreach (string key in dict.Keys)
		                                    {
		                                        TaltatroObject obj = null;
		                                        object sub = dict[key];
		                                        if (sub is TaltatroReferenceObject)
		                                            obj = ((TaltatroReferenceObject) sub).taltatroObject;
		                                        else
		                                        {
		                                            if (sub is TaltatroObject)
		                                            {
		                                                obj = (TaltatroObject) sub;
		                                            }
		                                        }
		                                        if (obj != null)
		                                            obj.LocalStorage = tLocalStorage;
		                                    }
		                                }
		                            }
		                        }
		                    }
		                }
		            }
		            catch (Exception e)
		            {
		                TaltatroLog.e("setLocalStorage fail {0}", new object[]
		                {
		                    e
		                });
		            }
		        }
		    }
		}

		/// <summary>
		/// Each TaltatroObject has an instance of TaltatroPermission so that the permission settings can be saved with the TaltatroObject
		/// when saving.
		/// </summary>
		public TaltatroPermission Permission
		{
			get { return mPermission; }
			set { mPermission = value; }
		}

		public string TableName
		{
			get
			{
				// A plain bag returns its constructor name. A subclass uses its TaltatroObjectName
				// attribute if present, otherwise whatever ReflectiveFieldHelper derives for the
				// type.
				if (null == mTableName)
				{
					object[] nameAttribute = GetType().GetCustomAttributes(typeof (TaltatroObjectName), false);
					if (nameAttribute != null && nameAttribute.Length > 0)
					{
						TaltatroObjectName name = (TaltatroObjectName) nameAttribute[0];
						return name.ObjectName;
					}
					return ReflectiveFieldHelper.getTableName(GetType());
				}
				return mTableName;
			}
		}

		/// <summary>
		/// Adds a key/value pair to this TaltatroObject. If the "key" is already specified within this instance, then the old key/value
		/// pair will be outdated.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void put(string key, object value)
		{
			// Rejected input returns silently with no error: null key or value, a blank key, keys
			// containing '$', '.' or '@', and the reserved class-name key.
			if (null == key || null == value || (0 == key.Trim().Length)) return;
			if (key.Contains("$") || key.Contains(".") || key.Contains("@")) { return; }
			if (TaltatroDefinition.KEY_JSON_CLASSNAME == key) return;
			// Reference wrappers skip type validation so that fromJson can store references in the
			// bag of a plain object.
			if (value.GetType() != typeof (TaltatroReferenceObject))
			{
				if (!ReflectiveFieldHelper.isValidType(value.GetType()))
				{
					TaltatroLog.log("Value may be numerical, JSONObject, String, TaltatroObject .... the value type is " +
					            value.GetType().Name);
					return;
				}
				//Check the inner properties
				if (GetType() != typeof (TaltatroObject))
				{
					ArrayList itemList = ReflectiveFieldHelper.getPropertyType(GetType());
					if (itemList != null)
					{
						foreach (InternalValueType item in itemList)
						{
							if (item.Name == key)
							{
								return;
							}
						}
					}
				}
			}

			// Replacing an entry does not touch the dirty flags. The change is noticed later, when
			// checkDirtyFlag rehashes the serialized content.
			if (mTaltatroObjectValueSet.ContainsKey(key))
				mTaltatroObjectValueSet.Remove(key);
			mTaltatroObjectValueSet.Add(key, value);
		}

		/// <summary>
		/// Gets a object by its key. object can not be null.
		/// </summary>
		/// <param name="key">Key of which value to get</param>
		/// <returns>The associated value or null if there is no such key/value pair.</returns>
		public object get(string key)
		{
			// Keys absent from the bag yield null, the same result as a key whose stored value was
			// rejected by put.
			object value = null;
			if (!mTaltatroObjectValueSet.TryGetValue(key, out value)) return null;
			return value;
		}

		/// <summary>
		/// Gets all the keys of this TaltatroObject.
		/// </summary>
		public ICollection<string> getKeys()
		{
			// Returns the bag's live key collection, so later put calls show up in it.
			if (null == mTaltatroObjectValueSet) return null;
			return mTaltatroObjectValueSet.Keys;
		}

		/// <summary>
		/// This factory function creates an TaltatroObject.
		/// Typical usage is mTaltatroObj = TaltatroObject.create("Class");
		/// </summary>
		/// <param name="className"></param>
		/// <returns></returns>
		public static TaltatroObject create(string className)
		{
			// Looks up the name in the registry filled by registerCustomClass. An unregistered
			// name, including the base class name unless registered, yields a plain bag object
			// that uses the name as its table.
			TaltatroObject obj;
			Type type;
			if (!classTypeTable.TryGetValue(className, out type))
			{
				obj = new TaltatroObject(className);
				return obj;
			}
			
				obj = null;
				// TaltatroFile is built directly; every other registered type goes through
				// Activator and so needs a public parameterless constructor.
				if (type == typeof (TaltatroFile)) obj = new TaltatroFile();
				else
				{
					try
					{
						
						obj = (TaltatroObject) Activator.CreateInstance(type);
					}
					catch (Exception e)
					{
						// Construction failures are logged and the method returns null, so callers
						// such as fromJson must check the result.
						TaltatroLog.e(String.Format("Cannot create instance. Exception: {0}", e.ToString()));
					}
				}
				return obj;
			
		}

		/// <summary>
		/// Create subclass instance
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public static T create<T>() where T : TaltatroObject
		{
			// Unlike create(string), this overload needs no registration. An exception from
			// Activator.CreateInstance<T>, such as a missing public parameterless constructor,
			// reaches the caller.
			if (typeof (T) == typeof (TaltatroFile))
			{
				TaltatroObject file = new TaltatroFile();
				return (T) file;
			}
			T obj;
			
			obj = Activator.CreateInstance<T>();
			
			return obj;
		}

		/// <summary>
		/// Convert the TaltatroObject to json string.
		/// </summary>
		/// <returns>json string</returns>
		public string ToJsonString()
		{
			// Serializes in non-serialize mode, so referenced objects appear as reference stubs.
			// The error result is discarded. The call also replaces hashCodeBuffer, may set the
			// reference dirty bit, and overwrites the LocalStorage of nested objects, so ToString
			// has the same side effects.
			TaltatroError error = new TaltatroError();
			JsonObject json = this.toJson(error);
			return SimpleJson.SimpleJson.SerializeObject(json);
		}

		override public string ToString()
		{
			return ToJsonString();
		}

		/// <summary>
		/// Resets the dirty flags.
		/// </summary>
		
			internal void  resetDirtyFlags()
			{
				// Called after a successful save and at the end of fromJson, leaving the object
				// clean with respect to its last hash.
				mDirtyFlags = 0;
			}
		/// <summary>
		/// Sets the body dirty flag.
		/// 
		/// </summary>
		/// <param name="flag">If set to <c>true</c> flag.</param>
		internal void  setBodyDirtyFlag(bool flag)
		{
			setFlag(flag, DIRTY_FLAG_BODY);
		}
		
		/// <summary>
		/// Sets the reference data dirty flag.
		/// 
		/// </summary>
		/// <param name="flag">If set to <c>true</c> flag.</param>
		internal void  setReferenceDataDirtyFlag(bool flag)
		{
			setFlag(flag, DIRTY_FLAG_REFERENCE);
		}
		
		/// <summary>
		/// Sets the flag.
		/// 
		/// </summary>
		/// <param name="flag">If set to <c>true</c> flag.</param>
		/// <param name="mask">Mask.</param>
		private void  setFlag(bool flag, int mask)
		{
			// Sets or clears only the bits in mask. For example, flags 3 with mask 1 and flag
			// false gives 3 & ~1 = 2, so the reference bit stays set.
			if (flag)
				mDirtyFlags |= mask;
			else
				mDirtyFlags &= ~ mask;
		}
		
		/// <summary>
		/// Determines if is body dirty.
		/// 
		/// </summary>
		/// <returns><c>true</c> if is base dirty; otherwise, <c>false</c>.</returns>
		internal bool isBodyDirty()
		{
		    // True when bit 1 is set, whatever the reference bit holds.
		    return (((mDirtyFlags & DIRTY_FLAG_BODY) != 0) ? true : false);
		}
		
		/// <summary>
		/// Determines if is reference data dirty.
		/// 
		/// </summary>
		/// <returns><c>true</c> if is reference data dirty; otherwise, <c>false</c>.</returns>
		internal bool isReferenceDataDirty()
		{
		    return (((mDirtyFlags & DIRTY_FLAG_REFERENCE) != 0) ? true : false);
		}
		
		/// <summary>
		/// Determines if is dirty.
		/// 
		/// </summary>
		/// <returns><c>true</c> if is dirty; otherwise, <c>false</c>.</returns>
		internal bool isDirty()
		{
		    // Any set bit counts; saveToStorage applies the same test inline after checkDirtyFlag.
		    return ((mDirtyFlags != 0) ? true : false);
		}
		
		/// <summary>
		/// Check the object content to see if it's dirty.
		/// 
		/// </summary>
		private void  checkDirtyFlag()
		{
		    // When both bits are already set, nothing can be added, so the serialization is
		    // skipped and the stored hash is left as it was.
		    if (mDirtyFlags == (DIRTY_FLAG_BODY | DIRTY_FLAG_REFERENCE))
		        return;
		    // Works by serializing again to rebuild hashCodeBuffer and comparing its string hash
		    // with the stored one. The stored hash is updated even when they match. A brand-new
		    // object starts with a stored hash of 0, so its first check almost always sets the
		    // body bit.
		    int oldHashCodeForTaltatroObject = hashCodeForTaltatroObject;
		    TaltatroError taltatroErr = new TaltatroError();
		    // The JSON result is not needed; the call runs for its side effect of refilling
		    // hashCodeBuffer, and it may set the reference bit through reference stubs.
		    toJson(taltatroErr);
		    hashCodeForTaltatroObject = hashCodeBuffer.ToString().GetHashCode();
		    if (oldHashCodeForTaltatroObject != hashCodeForTaltatroObject)
		        mDirtyFlags |= DIRTY_FLAG_BODY;
		}

		protected internal JsonObject toJson(TaltatroError err)
		{
			// Non-serialize mode: referenced objects become reference stubs rather than full
			// bodies.
			return this.toJson(false, err);
		}

		/// <summary>
		/// It performs synchronous operation to save current TaltatroObject to TaltatroCloud. It canNOT be called in the UI thread(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD will be returned)
		/// </summary>
		/// <returns>TaltatroError to tell if the save operation is success. Check TaltatroError.isOk to see if such operation is success</returns>
		public virtual TaltatroError save()
		{
			// The check comes first, so calling from the main thread returns
			// OPERATION_NOT_ALLOWED_IN_MAINTHREAD without touching storage or flags.
			if (TaltatroCore.isInMainThread())
				return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);

            bool isUploadSuccess = true;
			if (isUploadSuccess)
			{
			    // An object whose flags stay clean after checkDirtyFlag sends no request, and the
			    // error it returns is OK.
			    TaltatroError err = saveToStorage();
				if (err.isOk())
				{
				    // The creator permission is attached only after a successful save, so it is
				    // not in the data just written. It becomes part of the permission JSON, and of
				    // the hash, from the next toJson on.
				    if(Permission == null){
				        TaltatroUser user = TaltatroUser.getCurrentUser();
				        if(user!=null && user.isLoggedIn()){
                            TaltatroPermission per = new TaltatroPermission();
                            per.Creator = user.ObjectId;
                            Permission = per;
                        }
				    }
				}
			    return err;
			}
			return new TaltatroError(TaltatroError.ERROR, "Flush object fail.");
		}
		
		/// <summary>
		/// The same functionality as save(TaltatroObjectDelegate<bool,TaltatroError> callback), but you have richer callback parameters here.
		/// </summary>
		/// <param name="callback">callback delegate</param>
		public string saveInBackground(TaltatroObjectDelegate<bool> callback) {
			// The returned id is also the task id handed to the dispatcher.
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher dispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			// Captured on the calling thread, so the callback later runs on the caller's
			// dispatcher rather than on the background one.
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			// save runs on the background dispatcher, which passes its main-thread check. The
			// callback receives error.isOk() as its result along with the error itself.
			dispatcher.enqueueTask(() => {
				var error = save ();
				if (null != callback) {
					currentDispatcher.enqueueTask (()=>{
						callback (error.isOk (), error);
					});
				}
			}, 0, taskId);
			return taskId;
		}
		
		/// <summary>
		/// The same functionality as save(TaltatroObjectDelegate<bool,TaltatroError> callback), but you have richer callback parameters here.
		/// </summary>
		/// <param name="userCallback">callback delegate</param>
		public virtual IEnumerator saveCoroutine(TaltatroObjectDelegate<bool> userCallback) {
			// Status is filled by the callback when it runs on the caller's dispatcher. WaitForEnd
			// receives that status, and userCallback is invoked afterwards with the stored result
			// and error.
			TaltatroCoroutine.Status <bool>status = new TaltatroCoroutine.Status<bool>();
			TaltatroObjectDelegate<bool> callback = (res, err) =>{
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			saveInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if (null != userCallback)
				userCallback(status.res, status.error);
		}

		/// <summary>
		/// It performs synchronous operation to delete current TaltatroObject to TaltatroCloud. It canNOT be called in the UI thread(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD will be returned)
		/// </summary>
		/// <returns>TaltatroError to tell if the delete operation is success. Check TaltatroError.isOk to see if such operation is success</returns>
		public virtual TaltatroError delete()
		{
			// Same main-thread guard as save; no dirty check applies, so every call off the main
			// thread reaches deleteFromStorage.
			if (TaltatroCore.isInMainThread())
				return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);
			
			bool isUploadSuccess = true;

			if (isUploadSuccess)
				return deleteFromStorage();
			else
				return new TaltatroError(TaltatroError.ERROR, null);
		}
		
		/// <summary>
		///  It performs asynchronous operation to delete current TaltatroObject to TaltatroCloud. Callback will be called with detailed delete result
		/// </summary>
		/// <param name="callback"></param>
		public string deleteInBackground(TaltatroObjectDelegate<bool> callback) {
			// Same dispatch pattern as saveInBackground: delete runs on the background dispatcher
			// and the callback is posted back to the calling thread's dispatcher.
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher dispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			dispatcher.enqueueTask(() => {
				var error = delete ();
				if (null != callback) {
					currentDispatcher.enqueueTask (()=>{
						callback (error.isOk (), error);
					});
				}
			}, 0, taskId);
			return taskId;
		}

		/// <summary>
		///  It performs asynchronous operation to delete current TaltatroObject to TaltatroCloud. Callback will be called with detailed delete result
		/// </summary>
		/// <param name="userCallback"></param>
		public virtual IEnumerator deleteCoroutine(TaltatroObjectDelegate<bool> userCallback) {
			// Wraps deleteInBackground the same way saveCoroutine wraps saveInBackground; the task
			// id is ignored.
			TaltatroCoroutine.Status <bool>status = new TaltatroCoroutine.Status<bool>();
			TaltatroObjectDelegate<bool> callback = (res, err) =>{
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			deleteInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if (null != userCallback)
				userCallback(status.res, status.error);
		}

		/// <summary>
		/// This method adds a integer to the TaltatroObject instance. This is a synchronize method, so cannot run
		/// on Unity's main thread.
		/// </summary>
		/// <param name="field">The field to be incremented.</param>
		/// <param name="amount">The amount to be incremented.</param>
		/// <returns>
		/// Return the error code and description.
		/// See: <see cref="FenriRix.TaltatroError"/>
		/// </returns>
		public TaltatroError atomicAdd(string field, int amount)
		{
			// Unlike save and delete, this method makes no main-thread check itself.
			return operateAtomically(field, amount);
		}

		/// <summary>
		/// This method adds a integer to the TaltatroObject instance.
		/// The callback will be: def atomicAddCallback(success, error).
		/// </summary>
		/// <param name="field">The field to be incremented.</param>
		/// <param name="amount">The amount to be incremented.</param>
		/// <param name="userCallback">The callback to return result.</param>
		public IEnumerator atomicAddCoroutine(string field, int amount, TaltatroObjectDelegate<bool> userCallback)
		{
			// Runs the increment through the private background helper and hands the stored result
			// and error to userCallback once the status is filled.
			TaltatroCoroutine.Status <bool>status = new TaltatroCoroutine.Status<bool>();
			TaltatroObjectDelegate<bool> callback = (res, err) =>{
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			operateAtomicallyInBackground(callback, field, amount);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if (null != userCallback)
				userCallback(status.res, status.error);
		}

		/// <summary>
		/// This method adds a integer to the TaltatroObject instance.
		/// The callback will be: def atomicAddCallback(success, error).
		/// </summary>
		/// <param name="callback">The callback delegate</param>
		/// <param name="field">The field to be incremented.</param>
		/// <param name="amount">The amount to be incremented.</param>
		private string operateAtomicallyInBackground(TaltatroObjectDelegate<bool> callback, string field, int amount)
		{
			// Identical in shape to saveInBackground, but runs operateAtomically; its only caller
			// ignores the returned id.
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher dispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			dispatcher.enqueueTask(() => {
				var error = operateAtomically(field, amount);
				if (null != callback) {
					currentDispatcher.enqueueTask (()=>{
						callback (error.isOk (), error);
					});
				}
			}, 0, taskId);
			return taskId;
		}

		/// <summary>
		/// This method is used for getting the value of TaltatroObject which is associated with
		/// ObjectId from the server.
		/// </summary>
		/// <returns>
		/// Return the error code and description.
		/// See: <see cref="FenriRix.TaltatroError"/>
		/// </returns>
		public TaltatroError fetch()
		{
			// Queries the class's table for the row whose objectId equals this object's id. A
			// query error is returned as is, and an empty result gives "objectId not found".
			// Nothing here guards against the main thread.
			TaltatroError err = new TaltatroError();
			string tblname = getTableName(this.GetType());
			TaltatroQuery query = TaltatroQuery.createBuilder()
				.query(tblname)
					.where(TaltatroDefinition.KEY_JSON_OBJECTID, "$eq", this.ObjectId)
					.build();
			IList list = query.runQuery(err);
			if (!err.isOk())
				return err;
			if (list.Count < 1)
			{
				return new TaltatroError(TaltatroError.ERROR, "objectId not found.");
			}
			// Copies every non-null reflected property from the first row into this instance,
			// converting with Convert.ChangeType. Null values from the row leave local values
			// unchanged, and a property that fails to convert is logged and skipped.
			object instanceA = this;
			object instanceB = list[0];
			Type clazz = this.GetType();
			ArrayList propertyList = ReflectiveFieldHelper.getPropertyType(clazz);
			if (null != propertyList) {
				foreach (InternalValueType item in propertyList) {
					try {
						object value = item.GetValue (instanceB);
						if (null == value) {
							continue;
						}
						item.SetValue (instanceA, Convert.ChangeType(value, item.DataType));
					} catch (Exception e) {
						TaltatroLog.log ("Property is " + item.Name + ", Error: " + e.ToString ());
					}
				}
			}
			// Times, permission and the whole bag are taken from the fetched instance. The bag
			// dictionary is shared with it rather than copied, and neither the dirty flags nor the
			// stored hash are refreshed.
			TaltatroObject fetched = instanceB as TaltatroObject;
			mCreationTime = fetched.mCreationTime;
			mModifiedTime = fetched.mModifiedTime;
			mPermission = fetched.mPermission;
			mTaltatroObjectValueSet = fetched.mTaltatroObjectValueSet;
			// When this is the current user, the refreshed user is stored again through
			// TaltatroUser.storeUser, and a failure there is returned.
			if (this == TaltatroUser.getCurrentUser())
			{
				err = TaltatroUser.storeUser((TaltatroUser)this);
				if (!err.isOk())
					return err;
			}
			return new TaltatroError();
		}
		
		/// <summary>
		/// This method is used for getting the value of TaltatroObject which is associated with
		/// ObjectId from the server.
		/// The callback will be: def fetchCallback(success, error).
		/// </summary>
		/// <param name="callback">The callback delegate</param>
		public string fetchInBackground(TaltatroObjectDelegate<bool> callback)
		{
			// Same dispatch pattern as saveInBackground, running fetch on the background
			// dispatcher.
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher dispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher currentDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			dispatcher.enqueueTask(() => {
				var error = fetch();
				if (null != callback) {
					currentDispatcher.enqueueTask (()=>{
						callback (error.isOk (), error);
					});
				}
			}, 0, taskId);
			return taskId;
		}

		/// <summary>
		/// This method is used for getting the value of TaltatroObject which is associated with
		/// ObjectId from the server.
		/// The callback will be: def fetchCallback(success, error).
		/// </summary>
		/// <param name="userCallback">The callback delegate</param>
		public virtual IEnumerator fetchCoroutine(TaltatroObjectDelegate<bool> userCallback) {
			// Wraps fetchInBackground like the other coroutine helpers, passing the stored result
			// and error to userCallback.
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroObjectDelegate<bool> callback = (res, err) =>{
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			fetchInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if (null != userCallback)
				userCallback(status.res, status.error);
		}

		/// <summary>
		/// This method adds a integer to the TaltatroObject instance. This is a synchronize method, so cannot run
		/// on Unity's main thread.
		/// </summary>
		/// <param name="field">The field to be incremented.</param>
		/// <param name="amount">The amount to be incremented.</param>
		private TaltatroError operateAtomically(string field, int amount)
		{
		    // Builds an atomic add of amount to field on this object's table. Only the
		    // local-storage branch adds an explicit objectId filter. The in-memory value of field
		    // is not changed here; a later fetch shows the stored result.
		    var builder =  TaltatroQuery.Builder.createBuilder().add(field, amount).atomic(this).update(getTableName(GetType()));
		    var query = mLocalStorage ? builder.localStorage().where(TaltatroDefinition.KEY_JSON_OBJECTID, "$eq", this.ObjectId).build() : builder.cloudStorage().build();
			return query.run();
		}
		
		protected JsonObject toJson(bool isSerialize, TaltatroError error)
		{
			// The caller's error object is reset to OK before any work, so it only reports
			// problems from this call.
			if (null != error)
			{
				error.Code = TaltatroError.OK;
				error.AppendedMessage = null;
			}

			JsonObject json = new JsonObject();
            StringBuilder sb = new StringBuilder();
			bool isExtended = false;
			Type objType = this.GetType();
			// An empty table name marks a registered subclass: its JSON class name becomes the CLR
			// type name, which is the key fromJson later looks up in the registry. An unregistered
			// subclass throws InvalidOperationException here.
			string tmpTable = mTableName;
			if (null == tmpTable || tmpTable.Length == 0)
			{
				if (!isExtendedClass(objType))
					throw new InvalidOperationException("FenriRix doesn't support class type :" + objType.Name);
				tmpTable = objType.Name;
				isExtended = true;
			}
			
			json.Add(TaltatroDefinition.KEY_JSON_CLASSNAME, tmpTable);
			//Format should be "yyyy-MM-dd'T'HH:mm:ss.SSS'Z'" e.g 2014-07-03T01:28:57.221Z
			json.Add(TaltatroDefinition.KEY_JSON_CREATION_TIME, TaltatroDateUtils.toIso8601(mCreationTime));
			json.Add(TaltatroDefinition.KEY_JSON_MODIFIED_TIME, TaltatroDateUtils.toIso8601(mModifiedTime));
			json.Add(TaltatroDefinition.KEY_JSON_OBJECTID, mObjectId);

			// The explicit permission is used if set, otherwise the default permission, otherwise
			// an empty JSON object.
			JsonObject permJS = getPermissionWithDefault();
            if (permJS != null)
            {
                json.Add(TaltatroDefinition.KEY_JSON_PERMISSION, permJS);
                if (this.LocalStorage)
                {
                    // Writes the hash stored from the previous check, not one for this
                    // serialization, together with the current flags, so a local copy can restore
                    // both through fromJson.
                    json.Add(TaltatroDefinition.KEY_JSON_HASH_CODE, hashCodeForTaltatroObject);
                    json.Add(TaltatroDefinition.KEY_JSON_DIRTY_FLAG, mDirtyFlags);
                }
            }

            // The hash buffer starts with table, creation time, id and permission; member values
            // are appended later. Modified time, the hash and the flags are left out, so stamping
            // or checking never changes the hash.
            sb.Append(tmpTable);
            sb.Append(mCreationTime);
            sb.Append(mObjectId);
            sb.Append(permJS);

            // Subclasses serialize their reflected members at top level; null members are skipped
            // and so produce no key.
            if (isExtended)
			{
				ArrayList itemList = ReflectiveFieldHelper.getPropertyType(objType);
				if (null != itemList)
				{
					foreach (InternalValueType item in itemList)
					{
						bool isReferenced = ReflectiveFieldHelper.isReferenceType(objType, item.Name);
						object value = item.GetValue(this);
						if (null == value)
						{ continue; }
						Type itemType = item.DataType;
						// A member declared as a reference wrapper is unwrapped to its target and
						// treated as referenced, using the target's runtime type; an empty wrapper
						// is skipped.
						if (typeof(TaltatroReferenceObject) == itemType)
						{
							TaltatroReferenceObject tmpRef = (TaltatroReferenceObject)value;
							value = tmpRef.taltatroObject;
							if (null == value) { continue; }
							itemType = value.GetType();
							isReferenced = true;
						}
						toJson (item.Name, value, ref json, itemType, isReferenced, isSerialize, ref sb, error);
					}
				}
			}

			// A plain bag writes its entries at top level next to the reserved keys. A subclass
			// nests them under the value-set key, which is omitted when the bag is empty.
			if (null != mTaltatroObjectValueSet)
			{
				JsonObject tmpNestJsonObj = json;
				if (isExtended)
					tmpNestJsonObj = new JsonObject();
				foreach (var pair in mTaltatroObjectValueSet)
				{
				    object pairValue = pair.Value;
                    // Bag values are typed by their runtime type and are not treated as
                    // referenced. A TaltatroReferenceObject stored in the bag still becomes a
                    // stub, because of its type.
                    toJson(pair.Key, pairValue, ref tmpNestJsonObj, pairValue.GetType(), false, isSerialize, ref sb, error);
				}
				if (isExtended && tmpNestJsonObj.Count > 0)
					json.Add(TaltatroDefinition.KEY_JSON_VALUE_SET, tmpNestJsonObj);
			}

            // Keeps this serialization's buffer for checkDirtyFlag; nested objects serialized
            // during this call have refilled their own buffers.
            hashCodeBuffer = sb;
			return json;
		}

		private JsonObject getPermissionWithDefault()
		{
			// Reads only the stored permission field, so a permission assigned by save after a
			// write appears here from then on.
			JsonObject permJS = null;
			if (mPermission != null)
			{
				permJS = mPermission.toJson();
			}
			else
			{
				TaltatroPermission permWithDefault = TaltatroPermission.getDefaultPermission();
				if (null != permWithDefault)
					permJS = permWithDefault.toJson();
			    else
			        permJS = new JsonObject();
			}
			return permJS;
		}
		
		/// <summary>
		/// Computes how deep the reference graph goes below this object. Each child is measured at
		/// tmpDepth + 1 and the largest result is returned. Past REF_LIMIT the method returns at
		/// once, which stops recursion. For a chain A to B to C to D, D is measured at 3 and A gets
		/// 3, which passes. Adding E makes E return 4, so A gets 4 and save fails.
		/// </summary>
		private int getDepth(int depth)
		{
		    if (depth > REF_LIMIT)
		        return depth;
		    string tmpTable = mTableName;
		    bool isExtended = false;
		    Type objType = this.GetType();
		    if (null == tmpTable || tmpTable.Length == 0)
		    {
		        // An unregistered type with no table name reports depth 0 rather than walking its
		        // members.
		        if (!isExtendedClass(objType.Name))
		            return 0;
		        isExtended = true;
		    }
		    int tmpDepth = depth;
		    if (isExtended)
		    {
		        InternalValueType[] itemList = ReflectiveFieldHelper.GetFieldsAndProperties(objType);
		        if (null != itemList)
		        {
		            foreach (InternalValueType item in itemList)
		            {
		                // Only members flagged as exposed or as references count toward the depth.
		                if (!item.IsTaltatroExpose && !item.IsTaltatroReference)
		                    continue;
		                object value = item.GetValue(this);
		                if (null == value)
		                    continue;
		                Type valueType = value.GetType();
		                // Uses the runtime type of the value, unlike the LocalStorage setter,
		                // which uses the declared type.
		                if ((valueType == typeof (TaltatroObject)) || (TaltatroObject.isExtendedClass(valueType)))
		                {
		                    TaltatroObject retObj = (TaltatroObject) value;
		                    depth = Math.Max(depth, retObj.getDepth(tmpDepth + 1));
		                }
		                else
		                {
		                    if (typeof (IList).IsAssignableFrom(valueType))
		                    {
		                        IList retList = (IList) value;
		                        foreach (object sub in retList)
		                        {
		                            // Only elements of a registered class or wrapper type count;
		                            // wrappers are measured through their wrapped object.
		                            Type subType = sub.GetType();
		                            if ((!TaltatroObject.isExtendedClass(subType)) &&
		                                (!(subType == typeof (TaltatroReferenceObject))))
		                                continue;
		                            var retObj = (TaltatroObject) (TaltatroObject.isExtendedClass(subType)
		                                ? sub
		                                : ((TaltatroReferenceObject) sub).taltatroObject);
		                            depth = Math.Max(depth, retObj.getDepth(tmpDepth + 1));
		                        }
		                    }
		                    else
		                    {
		                        if (typeof (IDictionary).IsAssignableFrom(valueType))
		                        {
		                            IDictionary dict = (IDictionary) value;
		                            // Dictionary values follow the same rule as list elements.
		                            foreach (string key in dict.Keys)
		                            {
		                                object sub = dict[key];
		                                Type subType = sub.GetType();
		                                if ((!TaltatroObject.isExtendedClass(subType)) &&
		                                    (!(subType == typeof (TaltatroReferenceObject))))
		                                    continue;
		                                var retObj = (TaltatroObject) (TaltatroObject.isExtendedClass(subType)
		                                    ? sub
		                                    : ((TaltatroReferenceObject) sub).taltatroObject);
		                                depth = Math.Max(depth, retObj.getDepth(tmpDepth + 1));
		                            }
		                        }
		                    }
		                }
		            }
		        }
		    }
		    // Bag values are measured as well, for plain bags and subclasses alike.
		    if (null != mTaltatroObjectValueSet && mTaltatroObjectValueSet.Count > 0)
		    {
		        foreach (KeyValuePair<string, object> pair in mTaltatroObjectValueSet)
		        {
		            object value = pair.Value;
		            if (null == value)
		                continue;
		            Type valueType = value.GetType();
		            if ((valueType == typeof (TaltatroObject)) || (TaltatroObject.isExtendedClass(valueType)))
		            {
		                TaltatroObject retObj = (TaltatroObject) value;
		                depth = Math.Max(depth, retObj.getDepth(tmpDepth + 1));
		            }
		            else
		            {
		                if (typeof (IList).IsAssignableFrom(valueType))
		                {
		                    IList retList = (IList) value;
		                    foreach (object sub in retList)
		                    {
		                        Type subType = sub.GetType();
		                        if ((!TaltatroObject.isExtendedClass(subType)) && (!(subType == typeof (TaltatroReferenceObject))))
		                            continue;
		                        var retObj = (TaltatroObject) (TaltatroObject.isExtendedClass(subType)
		                            ? sub
		                            : ((TaltatroReferenceObject) sub).taltatroObject);
		                        depth = Math.Max(depth, retObj.getDepth(tmpDepth + 1));
		                    }
		                }
		                else
		                {
		                    if (typeof (IDictionary).IsAssignableFrom(valueType))
		                    {
		                        IDictionary dict = (IDictionary) value;
		                        foreach (string key in dict.Keys)
		                        {
		                            object sub = dict[key];
		                            Type subType = sub.GetType();
		                            if ((!TaltatroObject.isExtendedClass(subType)) &&
		                                (!(subType == typeof (TaltatroReferenceObject))))
		                                continue;
		                            var retObj = (TaltatroObject) (TaltatroObject.isExtendedClass(subType)
		                                ? sub
		                                : ((TaltatroReferenceObject) sub).taltatroObject);
		                            depth = Math.Max(depth, retObj.getDepth(tmpDepth + 1));
		                        }
		                    }
		                }
		            }
		        }
		    }
		    return depth;
		}

		private TaltatroError saveToStorage()
		{
			// A plain bag passes this check because its runtime type is the base class, whose name
			// always counts as registered.
			if (!isExtendedClass(this.GetType()))
			{
				return new TaltatroError(TaltatroError.OBJECT_IS_NOT_REGISTERED, this.GetType().Name + " is not registered TaltatroObject extension.");
			}

		    // Rejects a graph deeper than REF_LIMIT before any hashing or request.
		    if (getDepth(0) > TaltatroObject.REF_LIMIT)
		    {
		        return new TaltatroError(TaltatroError.ERROR, "Cannot reference more than " + TaltatroObject.REF_LIMIT);
		    }
		    var err = new TaltatroError();
            // Refreshes the body bit from the content hash; reference stubs met while serializing
            // may also set the reference bit.
            checkDirtyFlag();
		    if (this.mDirtyFlags != 0)
		    {
		        // Only a dirty object gets a new modified time and an update query against local
		        // or cloud storage.
		        mModifiedTime = DateTime.UtcNow.AddMilliseconds(TaltatroHttp.TIME_SHIFT);
		        string tmpTableName = this.getTableName(this.GetType());

		        var builder = TaltatroQuery.createBuilder().update(this, tmpTableName);
		        var query = mLocalStorage ? builder.localStorage().build() : builder.cloudStorage().build();
		        err = query.run();
		        // Flags are cleared only on success, so after a failed save the object stays dirty
		        // and the next save retries it.
		        if (err.isOk ())
		            resetDirtyFlags();
		    }
		    return err;
		}
		
		private TaltatroError deleteFromStorage()
		{
			// Unlike save, delete has no depth or dirty check and always issues the query.
			Type clazz = this.GetType();
			if (!isExtendedClass(clazz))
			{
				return new TaltatroError(TaltatroError.OBJECT_IS_NOT_REGISTERED, clazz.Name + " is not registered TaltatroObject extension.");
			}
			// The modified time is restamped before deleting, so the in-memory object reflects the
			// attempt even if the query fails.
			mModifiedTime = DateTime.UtcNow.AddMilliseconds(TaltatroHttp.TIME_SHIFT);
			string tmpTableName = this.getTableName(this.GetType());

			var builder = TaltatroQuery.createBuilder().delete(this, tmpTableName);
			var query = mLocalStorage ? builder.localStorage().build() : builder.cloudStorage().build();
            return query.run();
		}
		
		/// <summary>
		/// Adds one member or bag entry to objectJSON and its contribution to the hash buffer.
		/// Values that convert to null are skipped.
		/// </summary>
		private void toJson(string propertyName, object itemValue, ref JsonObject objectJSON, 
		                    Type itemType, bool referenced, bool isSerialize, ref StringBuilder hashCode, TaltatroError error)
		{
		    // handleReferencedObject is false, so a wrapper comes back unchanged. A referenced
		    // object or TaltatroFile comes back as a stub, and that stub is what gets embedded
		    // below as the reference value in local storage.
		    object jsonValue = toJson(itemValue, itemType, error, false, isSerialize, referenced);
		    if (null == jsonValue)
		        return;
		    // In non-serialize mode, a referenced object, a wrapper or a file becomes a stub
		    // holding the data-type marker, table name and object id instead of the full body.
		    if ((!isSerialize) &&
                ((referenced && (itemValue is TaltatroObject)) || (itemType == typeof (TaltatroReferenceObject)) || (itemType == typeof (TaltatroFile))))
		    {
		        TaltatroObject refobj = null;
		        if (itemType == typeof (TaltatroReferenceObject))
		            refobj = ((TaltatroReferenceObject) itemValue).taltatroObject;
		        else
		            refobj = (TaltatroObject) itemValue;
		        if (null == refobj)
		            return;
		        var val = new JsonObject();
		        val.Add(TaltatroDefinition.KEY_JSON_DATA_TYPE, TaltatroDefinition.KEY_JSON_REFERENCE_TYPE);
		        if (this.mLocalStorage)
		            val.Add(TaltatroDefinition.KEY_JSON_REFERENCE_VALUE, jsonValue);
		        val.Add(TaltatroDefinition.KEY_JSON_TABLE_NAME, refobj.TableName);
		        val.Add(TaltatroDefinition.KEY_JSON_OBJECTID, refobj.ObjectId);
		        // Asking the referenced object to rehash lets a change inside it mark this object
		        // with the reference bit, so the parent is saved too.
		        refobj.checkDirtyFlag();
		        if (refobj.mDirtyFlags != 0)
		            setReferenceDataDirtyFlag(true);
		        if (this.mLocalStorage)
		            val.Add(TaltatroDefinition.KEY_JSON_REFERENCE_DIRTY_FLAG, refobj.mDirtyFlags);
		        // Only the marker, table name and creation time of the target go into the hash, so
		        // changes inside the target do not alter this object's body hash.
		        hashCode.Append(TaltatroDefinition.KEY_JSON_REFERENCE_TYPE);
		        hashCode.Append(refobj.TableName);
		        hashCode.Append(refobj.CreationTime);
		        objectJSON.Add(propertyName, val);
		    }
		    else
		    {
		        if (objectJSON.ContainsKey(propertyName))
		            TaltatroLog.d("It's here " + propertyName);
		        objectJSON.Add(propertyName, jsonValue);
                // For plain values the converted JSON value itself is appended, so a changed value
                // changes the hash.
                hashCode.Append(jsonValue);
		    }
		}
		
		/// <summary>
		/// Converts a single value to its JSON form, returning null for null or unsupported values
		/// so callers can skip them.
		/// </summary>
		private object toJson(object itemValue, Type itemType, TaltatroError error, bool handleReferencedObject, bool isSerialize, bool isReferencedType)
		{
		    object result = null;
		    if (null == itemValue)
		    {
		        return null;
		    }
		    else
		    {
		        // Wrappers reach this point as members only with handleReferencedObject false and
		        // are returned untouched. List and dictionary elements pass true, so wrappers
		        // inside collections become stubs here.
		        if ((itemType == typeof (TaltatroReferenceObject)) && (!handleReferencedObject))
		            return itemValue;
		        string tmpTableName = ReflectiveFieldHelper.getTableName(itemType);
		        // Same stub rule as the member-level overload: a referenced object, wrapper or
		        // file is written as marker, table and id in non-serialize mode, and its dirtiness
		        // propagates as this object's reference bit.
		        if ((!isSerialize) &&
		            ((isReferencedType && (itemValue is TaltatroObject)) || (itemType == typeof (TaltatroReferenceObject)) ||
		             (itemType == typeof (TaltatroFile))))
		        {
		            TaltatroObject refobj = null;
		            if (itemType == typeof (TaltatroReferenceObject))
		            {
		                refobj = ((TaltatroReferenceObject) itemValue).taltatroObject;
		            }
		            else
		            {
		                refobj = (TaltatroObject) itemValue;
		            }
		            if (null == refobj)
		                return null;
		            var val = new JsonObject();
		            val.Add(TaltatroDefinition.KEY_JSON_DATA_TYPE, TaltatroDefinition.KEY_JSON_REFERENCE_TYPE);
		            if (this.mLocalStorage)
		            {
		                if (null != result)
		                    val.Add(TaltatroDefinition.KEY_JSON_REFERENCE_VALUE, result);
		            }
		            val.Add(TaltatroDefinition.KEY_JSON_TABLE_NAME, refobj.TableName);
		            val.Add(TaltatroDefinition.KEY_JSON_OBJECTID, refobj.ObjectId);
		            refobj.checkDirtyFlag();
		            if (refobj.mDirtyFlags != 0)
		                setReferenceDataDirtyFlag(true);
		            if (this.mLocalStorage)
		                val.Add(TaltatroDefinition.KEY_JSON_REFERENCE_DIRTY_FLAG, refobj.mDirtyFlags);
		            result = val;
		        }
		        else
		        {
                    if (ReflectiveFieldHelper.isDirectSupportedTypeForObject(itemValue))
		            {
		                // long values are clamped to the Int32 range, so 5000000000 is written as
		                // 2147483647 and -5000000000 as -2147483648.
		                if (itemType == typeof (long))
		                {
		                    long tmp = (long) itemValue;
		                    if (tmp > Int32.MaxValue)
		                        tmp = Int32.MaxValue;
		                    else if (tmp < Int32.MinValue)
		                        tmp = Int32.MinValue;
		                    result = tmp;
		                }
		                else
		                {
		                    result = itemValue;
		                }
		            }
		            else
		            {
		                // A nested, non-referenced object is serialized in full. Its LocalStorage
		                // is first forced to this object's value, which can set its body bit and
		                // walk its own children.
		                if ((itemType == typeof (TaltatroObject)) || (isExtendedClass(itemType)))
		                {
		                    TaltatroObject obj = (TaltatroObject) itemValue;
		                    obj.LocalStorage = mLocalStorage;
		                    JsonObject objJSON = obj.toJson(isSerialize, error);
		                    result = objJSON;
		                }
		                else
		                {
		                    // Lists become JsonArray. Each element is converted by its runtime
		                    // type, and elements that convert to null are dropped.
		                    if (typeof (IList).IsAssignableFrom(itemType))
		                    {
                                JsonArray jsonItem = new JsonArray();
		                        IList items = (IList) itemValue;
		                        foreach (object it in items)
		                        {
		                            object item = toJson(it, it.GetType(), error, true, isSerialize, isReferencedType);
		                            if (null != item)
		                                jsonItem.Add(item);
		                        }
		                        result = jsonItem;
		                    }
		                    else
		                    {
		                        // Dictionaries become JsonObject with string keys. Unlike lists,
		                        // values that convert to null are still added.
		                        if (typeof (IDictionary).IsAssignableFrom(itemType))
		                        {
                                    var jsonItem = new JsonObject();
		                            IDictionary dict = (IDictionary) itemValue;
		                            foreach (string key in dict.Keys)
		                            {
		                                object it = dict[key];
		                                object itemJson = toJson(it, it.GetType(), error, true, isSerialize, isReferencedType);
		                                jsonItem.Add(key, itemJson);
		                            }
		                            result = jsonItem;
		                        }
		                        else
		                        {
		                            if (itemType == typeof (JsonArray) || itemType == typeof (JsonObject))
		                            {
		                                result = itemValue;
		                            }
		                            else
		                            {
		                                // Byte arrays are written as Base64 strings and DateTime
		                                // values as ISO 8601 strings. Any other type is only
		                                // logged, leaving the result null so the member is
		                                // omitted.
		                                if (itemType == typeof(byte[]))
		                                {
		                                    result = Convert.ToBase64String((byte[])itemValue);
		                                }
		                                else
		                                {
                                            if (itemType == typeof(DateTime))
                                            {
                                                result = TaltatroDateUtils.toIso8601((DateTime)itemValue);
                                            }
                                            else
                                            {
                                                TaltatroLog.d("Property:{0} is not allowed to be saved", itemType.Name);
                                            }
		                                }
		                            }
		                        }
		                    }
		                }
		            }
		        }
		        return result;
		    }
		}

		/// <summary>
		/// Returns null when the text does not parse or its root is not a JSON object; otherwise
		/// the class is picked from the JSON's class-name key.
		/// </summary>
		public static TaltatroObject fromJson(string jsonString)
		{
			Object obj;
			if (!SimpleJson.SimpleJson.TryDeserializeObject(jsonString, out obj) || (!(obj is JsonObject)))
				return null;
			return fromJson((JsonObject)obj);
		}
		
		public static T fromJson<T>(string jsonString) where T : TaltatroObject
		{
			Object obj;
			if (!SimpleJson.SimpleJson.TryDeserializeObject(jsonString, out obj) || (!(obj is JsonObject)))
				return null;
			// The result may be an instance of the class named in the JSON, so the cast to T fails
			// when that class is not a T.
			return (T)fromJson((JsonObject)obj, typeof(T));
		}

		public static TaltatroObject fromJson(string jsonString, Type clazz)
		{
			object obj;
			if (!SimpleJson.SimpleJson.TryDeserializeObject(jsonString, out obj) || (!(obj is JsonObject)))
				return null;
			return fromJson((JsonObject)obj, clazz);
		}

		/// <summary>
		/// Picks the class from the registry by the JSON class name. For an unregistered name,
		/// TryGetValue leaves clazz null, and that name goes on to produce a plain bag.
		/// </summary>
		internal static TaltatroObject fromJson(JsonObject json)
		{
			object t;
			string typeName = null;
			if (json.TryGetValue(TaltatroDefinition.KEY_JSON_CLASSNAME, out t)) {
			    if (t is string || (t is string))
			        typeName = t.ToString ();
			}

			Type clazz = typeof(TaltatroObject);
            if (null != typeName) {
                TaltatroObject.classTypeTable.TryGetValue(typeName, out clazz);
            }
			return fromJson(json, clazz);
		}

		internal static T fromJson<T>(JsonObject json) where T : TaltatroObject
		{
			// Requires T to be registered by name; otherwise it logs and returns null.
			Type clazz = typeof (T);
			if (!TaltatroObject.isExtendedClass(clazz))
			{
				TaltatroLog.e("Type {0} is not registered yet", clazz.Name);
				return null;
			}
			return (T)fromJson(json, clazz);
		}
		
		internal static TaltatroObject fromJson(JsonObject json, Type clazz)
		{
			// The class name comes from the JSON, or from clazz when the JSON has none.
			string tmpClassName = null;
			object tmp;
			if (json.TryGetValue(TaltatroDefinition.KEY_JSON_CLASSNAME, out tmp))
			{
				if ((tmp != null) && ((tmp is string) || (tmp is string)))
					tmpClassName = (string) tmp;
			}
			if (null == tmpClassName || (tmpClassName.Length == 0))
			{
				tmpClassName = clazz.Name;
			}
			else
			{
                if (TaltatroObject.classTypeTable.ContainsKey(tmpClassName))
                {
                    Type classType;
                    TaltatroObject.classTypeTable.TryGetValue(tmpClassName, out classType);
                    // When the caller asks for TaltatroUser but the JSON names a different
                    // registered type, that type replaces clazz.
                    if (clazz == typeof(TaltatroUser) && clazz != classType)
                        clazz = classType;
                    // A requested type equal to or derived from the registered one keeps its own
                    // name; otherwise the registered type's name wins. For example, JSON naming
                    // Base while Derived is requested builds a Derived.
                    if (classType.IsAssignableFrom(clazz))
                    {
                        tmpClassName = clazz.Name;
                    }
                    else
                    {
                        tmpClassName = classType.Name;
                    }
                }
			}
			TaltatroObject retObj = null;
			bool isExtended = false;
			// Both branches build through create. Only a registered name, or the base class name,
			// marks the result as extended for the key handling below.
			if (!TaltatroObject.isExtendedClass(tmpClassName))
			{
			    retObj = TaltatroObject.create(tmpClassName);
			}
			else
			{
			    retObj = TaltatroObject.create(tmpClassName);
                if (null == retObj)
                    return null;
			    isExtended = true;
			}
			if (null == retObj)
				return null;
            // Each key except the class name is converted through fromJsonByClass, using the new
            // object's runtime type for property lookups. Keys whose value converts to null are
            // logged and skipped.
            foreach (var pair in json) {
				if (pair.Key == TaltatroDefinition.KEY_JSON_CLASSNAME)
					continue;
				object retObjValue = pair.Value;
				retObjValue = fromJsonByClass(pair.Key, retObjValue, retObj.GetType());
				if (null == retObjValue) {
					TaltatroLog.log (pair.Key + " " + retObjValue);
					continue;
				}
			    // Reserved keys (times, id, permission, hash, dirty flag) are written straight
			    // into fields and need no further handling.
			    if (fromJson(pair.Key, retObjValue, retObj))
					continue;
                // Store the property that is not defined in current customized class.
				if (!isExtended) {
					if (retObjValue != null) {
					    object jsonValue = pair.Value;
					    if (jsonValue is JsonObject)
					    {
					        if (
					            ((JsonObject)jsonValue).ContainsKey(TaltatroDefinition.KEY_JSON_DATA_TYPE)
					            )
                            {
                                TaltatroReferenceObject refObj = new TaltatroReferenceObject();
					            refObj.taltatroObject = (TaltatroObject)retObjValue;
					            retObjValue = refObj;
					        }
					    }
						retObj.put(pair.Key, retObjValue);
					}
					continue;
				}
				// The nested value-set object, already converted to a dictionary, is unpacked
				// entry by entry into the bag.
				if (pair.Key == TaltatroDefinition.KEY_JSON_VALUE_SET)
				{
					foreach (var jsonPair in (IDictionary<string, object>)retObjValue)
					{
						retObj.put(jsonPair.Key, jsonPair.Value);					
					}
					continue;
				}

				bool isValueSet = false;
				// Any other key is matched to a reflected property of clazz. A TaltatroObject
				// assigned to a property declared as a wrapper is wrapped first, and the value is
				// converted to the declared type.
				InternalValueType item = ReflectiveFieldHelper.getProperty(clazz, pair.Key);
				if (null != item)
				{
					try
					{
						if ((item.DataType == typeof (TaltatroReferenceObject)) &&
						    (typeof (TaltatroObject).IsAssignableFrom(retObjValue.GetType())))
						{
						    TaltatroReferenceObject refObj = new TaltatroReferenceObject();
						    refObj.taltatroObject = (TaltatroObject) retObjValue;
						    retObjValue = refObj;
						}
						item.SetValue(retObj, Convert.ChangeType(retObjValue, item.DataType));
						isValueSet = true;
					}
					catch (Exception e)
					{
						TaltatroLog.log("ItemKey is " + pair.Key + ", Error: " + e.ToString());
					}
				}
				// When no property matches or the conversion throws, the value is offered to put
				// instead.
				if (!isValueSet)
				{
					retObj.put(pair.Key, retObjValue);
				}
			}
			if (null != retObj)
			{
				// Records a baseline hash and then clears the flags, so a freshly read object
				// counts as clean and later edits show up as changes. Dirty bits read from the
				// JSON do not survive this step.
				retObj.checkDirtyFlag();
				retObj.resetDirtyFlags();
			}
			return retObj;
		}
		
		/// <summary>
		/// Applies the reserved keys directly to fields and returns true. Any other key returns
		/// false so the caller can store it elsewhere. Time values must be ISO 8601 strings.
		/// </summary>
		private static bool fromJson(string keyName, object value, TaltatroObject taltatroObject)
		{
			bool supportByDefault = true;
			if (keyName == TaltatroDefinition.KEY_JSON_CREATION_TIME)
			{
				taltatroObject.mCreationTime = TaltatroDateUtils.fromIso8601((string)value);
			}
			else
			{
				if (keyName == TaltatroDefinition.KEY_JSON_MODIFIED_TIME)
				{
					taltatroObject.mModifiedTime = TaltatroDateUtils.fromIso8601((string)value);
				}
				else
				{
					if (keyName == TaltatroDefinition.KEY_JSON_OBJECTID)
					{
						taltatroObject.mObjectId = value.ToString();
					}
					else
					{
						if (keyName == TaltatroDefinition.KEY_JSON_PERMISSION)
						{
						    // By now the value may already be a plain dictionary rather than a
						    // JsonObject, so it is serialized and parsed again to give
						    // TaltatroPermission.fromJson a JsonObject.
						    string permstr = SimpleJson.SimpleJson.SerializeObject(value);
                            taltatroObject.Permission = TaltatroPermission.fromJson((JsonObject)SimpleJson.SimpleJson.DeserializeObject(permstr));
						}
						else
						{
						    if (keyName == TaltatroDefinition.KEY_JSON_HASH_CODE)
						    {
						        // The hash and flags round-trip through ToString so that both
						        // string and numeric JSON values convert.
						        taltatroObject.hashCodeForTaltatroObject = Convert.ToInt32(value.ToString());
						    }
						    else
						    {
                                if (keyName == TaltatroDefinition.KEY_JSON_DIRTY_FLAG)
                                {
                                    taltatroObject.mDirtyFlags = Convert.ToInt32(value.ToString());
                                }
                                else
                                {
                                    supportByDefault = false;
                                }
						    }
						}
					}
				}
			}
			return supportByDefault;
		}

		/// <summary>
		/// Converts one JSON value into its runtime form, using the property named keyName on type
		/// to pick target types. A null keyName means "convert as a free-standing dictionary or
		/// list". When nothing applies, the original value is returned unchanged.
		/// </summary>
		private static object fromJsonByClass(string keyName, object value, Type type)
		{
			object retObj = null;
			if (value is JsonObject)
			{
				JsonObject jsonObj = (JsonObject) value;
				if (jsonObj.ContainsKey(TaltatroDefinition.KEY_JSON_DATA_TYPE))
				{
					object tmpRefType;
					if (jsonObj.TryGetValue(TaltatroDefinition.KEY_JSON_DATA_TYPE, out tmpRefType) &&
					    ((tmpRefType is string) || (tmpRefType is string)))
					{
					    var refType = (string)tmpRefType;
                        // Reference and file-reference stubs need an embedded reference value.
                        // Stubs are written with one only in local storage, so a stub without it
                        // is logged and yields null, and the caller skips the key.
                        if (refType == TaltatroDefinition.KEY_JSON_REFERENCE_TYPE || refType == TaltatroDefinition.KEY_JSON_FILE_REFERENCE_TYPE)
					    {
							object refValue;
						    if (!jsonObj.TryGetValue(TaltatroDefinition.KEY_JSON_REFERENCE_VALUE, out refValue))
						    {
						        TaltatroLog.e("Cannot find reference value");
                                return null;
						    }
							if (refValue is JsonObject)
					        {
					            JsonObject refValueJson = (JsonObject)refValue;
					            
					            InternalValueType property = ReflectiveFieldHelper.getProperty(type, keyName);
					            Type targetType = null;                        
					            if (null != property)
					            {
					                // The declared property type is used only when it is
					                // registered. For a TaltatroUser property, a different
					                // registered user subtype named in the embedded JSON clears
					                // the target, so the embedded class name decides.
					                targetType =  property.DataType;
					                if (!TaltatroObject.isExtendedClass(targetType))
					                {
					                    targetType = null;
					                }
					                else
					                {
					                    if ((targetType == typeof(TaltatroUser)))
					                    {
					                        if (refValueJson.ContainsKey(TaltatroDefinition.KEY_JSON_CLASSNAME))
					                        {
					                            Type customClass = null;
					                            object refClassName;
					                            if (refValueJson.TryGetValue(TaltatroDefinition.KEY_JSON_CLASSNAME, out refClassName) && (refClassName is string))
					                                TaltatroObject.classTypeTable.TryGetValue((string)refClassName,
					                                                                      out customClass);
					                            if (customClass != targetType && (typeof(TaltatroUser).IsAssignableFrom(customClass)))
					                                targetType = null;
					                        }
					                    }
					                }
					            }
					            if (null != targetType)
					                retObj = fromJson(refValueJson, targetType);
					            else
					                retObj = fromJson(refValueJson);
					        }
					        // A reference dirty flag stored with the stub is applied to the
					        // rebuilt object after its own fromJson has cleared its flags, so this
					        // value survives.
					        if (jsonObj.ContainsKey(TaltatroDefinition.KEY_JSON_REFERENCE_DIRTY_FLAG))
					        {
					            object tmp;
					            if (jsonObj.TryGetValue(TaltatroDefinition.KEY_JSON_REFERENCE_DIRTY_FLAG,
					                                    out tmp))
					            {
					                var flag = Convert.ToInt32(tmp);
					                var taltatroObj = (TaltatroObject)retObj;
					                taltatroObj.mDirtyFlags = flag;
					            }
					        }
					    } else
						{
					        // any other data type is read below as a plain dictionary
					        retObj = null;
						}
					}
				}
				else{
					// An object carrying a class name but no marker is a nested full object. A
					// declared registered property type is used unless the JSON names another
					// registered user subtype.
					if (jsonObj.ContainsKey(TaltatroDefinition.KEY_JSON_CLASSNAME))
					{
						Type customType = null;
						InternalValueType property = ReflectiveFieldHelper.getProperty(type, keyName);
						if (null != property)
						{
						    customType = property.DataType;
							if (!TaltatroObject.isExtendedClass(customType))
							{
							    customType = null;
							}
							else
							{
							    if (typeof(TaltatroUser).IsAssignableFrom(customType))
							    {
							        object tmpInstance;
							        Type tmpClassType = null;
							        if (jsonObj.TryGetValue(TaltatroDefinition.KEY_JSON_CLASSNAME, out tmpInstance) && tmpInstance != null)
							        {
							            TaltatroObject.classTypeTable.TryGetValue((string)tmpInstance, out tmpClassType);
							            if (tmpClassType != customType && (typeof(TaltatroUser).IsAssignableFrom(tmpClassType)))
							                customType = null;
							        }
							    }
							}
						}
						if (null != customType)
							retObj = fromJson(jsonObj, customType);
						else
							retObj = fromJson(jsonObj);
					}
				}
				if (null == retObj)
				{
			        // keyName null builds a dictionary: an instance of type when one is given,
			        // otherwise Dictionary<string, object>. Values are converted to type's second
			        // generic argument, and nested JSON objects are converted recursively. Nested
			        // arrays are left as JsonArray.
			        if (keyName == null) {
                        IDictionary retDict = null;
                        Type itemType = typeof (object);
                        if (null != type){
                            retDict = (IDictionary)Activator.CreateInstance(type);
                            Type[] itemTypes = type.GetGenericArguments();
                            if (itemTypes != null && itemTypes.Length == 2)
                                itemType = itemTypes[1];
                        }
                        if (null == retDict) {
                            retDict = new Dictionary<string, object>();
                        }
                        foreach (var sub in jsonObj) {
                            object item = sub.Value;
                            if (item is JsonObject)
                                item = fromJsonByClass(sub.Key, item, null);
                            if (itemType != typeof (object))
                                retDict.Add(sub.Key, Convert.ChangeType(item, itemType));
                            else
                                retDict.Add(sub.Key, item);
                        }
                        retObj = retDict;
                    }
                    else {
                        // Resolves the property: a registered type is rebuilt as an object; any
                        // other declared type, or no property at all, goes back through this
                        // method as a dictionary.
                        InternalValueType property = ReflectiveFieldHelper.getProperty(type, keyName);
                        if (null != property) {
                            Type customType = property.DataType;
                            if (TaltatroObject.isExtendedClass(customType))
                                retObj = fromJson(jsonObj, customType);
                            else {
		                        retObj = fromJsonByClass(null, jsonObj, customType);
                            }
                        }
                        else {
		                    retObj = fromJsonByClass(null, jsonObj, null);
                        }
                    }
				}
			}
			else
			{
				if (value is JsonArray)
				{
				    // Arrays become a new instance of the declared list type. An array property, a
				    // missing property, or a failed construction falls back to ArrayList.
				    IList retList = null;
					JsonArray jsonArray = (JsonArray) value;
				    InternalValueType property = ReflectiveFieldHelper.getProperty(type, keyName);
				    bool isClassReferenced = ReflectiveFieldHelper.isReferenceType(type, keyName);
				    if (null != property)
				    {
				        if (!property.DataType.IsArray)
				        {
				            try
				            {
				                retList = (IList) Activator.CreateInstance(property.DataType);
				            }
				            catch (Exception e)
				            {
				                TaltatroLog.e("CreateInstance failed. KeyName is " + keyName + ", Exception is "  + e.ToString());
				                retList = null;
				            }
				        }
				    }
				    if (null == retList)
				        retList = new ArrayList();
				    foreach (object item in jsonArray)
				    {
				        // Elements are converted without property context, so nested objects are
				        // recognised only by their class name or marker.
				        object tmpItemRetObj = fromJsonByClass(null, item, null);
                        if (item is JsonObject && ((JsonObject)item).ContainsKey(TaltatroDefinition.KEY_JSON_DATA_TYPE))
                        {
                            object tmpType;
                            // Reference stubs inside a list are wrapped in TaltatroReferenceObject
                            // unless the property itself is marked as a reference type.
                            if (!isClassReferenced && ((JsonObject)item).TryGetValue(TaltatroDefinition.KEY_JSON_DATA_TYPE, out tmpType) && tmpType.ToString() == TaltatroDefinition.KEY_JSON_REFERENCE_TYPE)
                            {
				                TaltatroReferenceObject refObj = new TaltatroReferenceObject();
				                refObj.taltatroObject = (TaltatroObject) tmpItemRetObj;
				                tmpItemRetObj = refObj;
				            }
				        }
				        // For generic lists, convertible elements that are not already of the
				        // element type are converted, such as a parsed number going into a
				        // List<int>.
				        if (null != property && property.DataType.IsGenericType && tmpItemRetObj is IConvertible && !property.DataType.GetGenericArguments()[0].IsInstanceOfType(tmpItemRetObj))
				            tmpItemRetObj = Convert.ChangeType(tmpItemRetObj, property.DataType.GetGenericArguments()[0]);
				        retList.Add(tmpItemRetObj);
				    }
                    retObj = retList;
				    // Array properties get a typed array of the same length, filled element by
				    // element with Convert.ChangeType.
				    if (null != property && property.DataType.IsArray)
                    {
                        Type tmpType = property.DataType.GetElementType();
                        Array array = Array.CreateInstance(tmpType, retList.Count);
                        for (int i = 0; i < retList.Count; ++i)
                        {
                            object val = retList[i];
                            array.SetValue(Convert.ChangeType(val, tmpType), i);
                        }
                        retObj = array;
                    }
                }
            }
			// Plain values, and anything no branch could convert, come back as given.
			if (null == retObj)
				retObj = value;
			return retObj;
		}
		
		/// <summary>
		/// Customized new object must create this kind of object.
		/// </summary>
		protected TaltatroObject()
		{
			mCreationTime = DateTime.UtcNow.AddMilliseconds(TaltatroHttp.TIME_SHIFT);
			mModifiedTime = mCreationTime;
			mLocalStorage = false;
			mDirtyFlags = 0;
			assignObjectId();
		}
		
		/// <summary>
		/// Copies from another instance.
		/// </summary>
		/// <param name="obj">Obj.</param>
		protected virtual void copyFrom(TaltatroObject obj)
		{
			// Copies fields one by one. The bag dictionary is shared with obj rather than
			// duplicated, and the table name and permission are not copied.
			mObjectId = obj.mObjectId;
			mCreationTime = obj.mCreationTime;
			mModifiedTime = obj.mModifiedTime;
			mLocalStorage = obj.mLocalStorage;
			mDirtyFlags = obj.mDirtyFlags;
			hashCodeForTaltatroObject = obj.hashCodeForTaltatroObject;
			mTaltatroObjectValueSet = obj.mTaltatroObjectValueSet;
		}

		/// <summary>
		/// Call this method whenever object is created.
		/// </summary>
		private void assignObjectId()
		{
			// Drops the first eight characters of a GUID string and its dashes. The 36-character
			// form becomes 28 characters after Substring, and removing the four remaining dashes
			// leaves 24 hex digits.
			mObjectId = Guid.NewGuid().ToString().Substring(8).Replace("-", "");
		}

		/// <returns>The table name.</returns>
		private string getTableName(Type clazz)
		{
			// Save, delete, fetch and atomicAdd use this, not the TableName property. The base
			// class uses its constructor name; subclasses use ReflectiveFieldHelper's name,
			// falling back to the CLR type name.
			string value = "";
			if (clazz == typeof(TaltatroObject))
			{
				value =  mTableName;
			}
			else
			{
				value = ReflectiveFieldHelper.getTableName(clazz);
				if (null == value || (value.Length == 0))
					value = clazz.Name;
			}
			return value;
		}
		
		private bool isTaltatroObject(Type type)
		{
			return (type == typeof(TaltatroObject) || isExtendedClass(type));
		}

		/// <summary>
		/// Maps short CLR type names (without namespace) to registered subclasses; create and every
		/// fromJson overload read it, and registerCustomClass writes it.
		/// </summary>
		private static Dictionary<string, Type> classTypeTable = new Dictionary<string, Type>();

		public static bool isExtendedClass(string typeName)
		{
			if (null == typeName)
				return false;
			// The base class name always counts as registered, so plain bags pass the registration
			// checks in save and delete without being added.
			if (typeName == "TaltatroObject")
				return true;
			return TaltatroObject.classTypeTable.ContainsKey(typeName);
		}
		
		/// <summary>
		/// Ignores null, types not derived from TaltatroObject, and names already present, so a
		/// second type with the same short name is never registered. Properties are collected
		/// before the type is added, and registration must happen before that type is created, read
		/// from JSON or saved.
		/// </summary>
		public static void registerCustomClass(Type type)
		{
			if (null == type)
				return;
			bool isTaltatroObjectAssignable = typeof(TaltatroObject).IsAssignableFrom(type);
			bool typeExist = TaltatroObject.classTypeTable.ContainsKey(type.Name);
			if (!isTaltatroObjectAssignable || typeExist)
			    return;
            ReflectiveFieldHelper.collectProperties(type);
            TaltatroObject.classTypeTable.Add (type.Name, type);
		}

		/// <summary>
		/// Gets the type of the custom.
		/// 
		/// </summary>
		/// <returns>The custom type with type name.</returns>
		/// <param name="typeName">Type name.</param>
		public static Type getCustomTypeWithTypeName(string typeName)
		{
			// Returns null for a null name or an unregistered one.
			if (null == TaltatroObject.classTypeTable || (null == typeName))
				return null;
		    Type classType = null;
		    if (!TaltatroObject.classTypeTable.TryGetValue(typeName, out classType))
		    {
				return null;
			}
			return classType;
		}

		/// <summary>
		/// Body bit. Together with DIRTY_FLAG_REFERENCE it forms 3, the value at which
		/// checkDirtyFlag stops rehashing.
		/// </summary>
		private static int DIRTY_FLAG_BODY = 1;
		private static int DIRTY_FLAG_REFERENCE = 2;
		/// <summary>
		/// Maximum depth getDepth may report. A chain of four objects reaches exactly 3 and passes;
		/// a fifth object makes it 4 and fails.
		/// </summary>
		private static int REF_LIMIT = 3;

        public static bool isExtendedClass(Type clazz)
        {
            // Matches by short type name only, so any type whose Name equals a registered name
            // counts as registered.
            return isExtendedClass(clazz.Name);
        }

	    /// <summary>
	    /// Callback shape used by the background and coroutine methods: res is error.isOk() and
	    /// error carries the details.
	    /// </summary>
	    public delegate void TaltatroObjectDelegate<T>(T res, TaltatroError error);
	    public delegate void TaltatroObjectDelegate<T, V>(T param1, V param2, TaltatroError error);

        /// <summary>
        /// The key/value bag. It starts empty; fetch replaces it with the fetched object's
        /// dictionary, and copyFrom shares it with the source.
        /// </summary>
        private Dictionary<string, object> mTaltatroObjectValueSet = new Dictionary<string, object>();
        private TaltatroPermission mPermission;
        /// <summary>
        /// Hash of the last serialization checked. It starts at 0, is written to local-storage JSON
        /// and read back by fromJson.
        /// </summary>
        private int hashCodeForTaltatroObject = 0;
	}
}
