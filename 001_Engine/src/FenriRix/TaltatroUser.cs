using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using FenriRix;
using SimpleJson;

namespace FenriRix {
	/// <summary>
	///  Represents a user object managed by Taltatro Service.
	///  
	///  TaltatroUser is a subclass of TaltatroObject.
	/// 
	/// </summary>
	[TaltatroObjectName("_User")]
	public class TaltatroUser: TaltatroObject
	{
		private Dictionary<string, string> mSession = null;

		/// <summary>
		/// Callback of TaltatroUser.
		/// </summary>
		/// <param name="res">The boolean result if it is a boolean value, such as logoutInBackground.
		/// If it is a user result, such as loginInBackground, it's TaltatroUser result object.
		/// </param>
		/// <param name="error">Is the error code of this action. If it is OK, the return result is valid</param>
		public delegate void TaltatroUserDelegate<T> (T res, TaltatroError error);

		/// <summary>
		/// New users start enabled and unverified, with an empty AuthData dictionary rather than
		/// null.
		/// </summary>
		public TaltatroUser ()
		{
			Enabled = true;
			EmailVerified = false;
			PhoneNumVerified = false;
			AuthData = new Dictionary<string, object>();
		}

		/// <summary>
		/// Gets the current user.
		/// </summary>
		/// <returns>The current user or <see langword="null"/><br />
		///  if none exists.</returns>
		public static T getCurrentUser<T> () where T: TaltatroUser
		{
			Type stype = typeof(T);
			if (!TaltatroObject.isExtendedClass (stype))
				return default (T);

			// The cached user is reused only when its runtime type is exactly T. Otherwise the
			// user is reloaded from file and mCurrentUser is replaced.
			if (mCurrentUser != null && mCurrentUser.GetType().Equals (stype))
				return (T)mCurrentUser;
			try {
				string path = TaltatroPersistSettings.getTaltatroPath () + "/user";
				if(File.Exists(path)) {
					mCurrentUser = loadFromFile<T> (path);
				}
				else if(autoAnonymousUser) {
					mCurrentUser = createAnonymousUser<T>();
				}
			} catch (Exception e) {
				TaltatroLog.log(e.ToString());
			} finally {
			}
			return mCurrentUser as T;
		}

		/// <summary>
		/// Gets the current user.
		/// </summary>
		/// <returns>The current user or <see langword="null"/><br />
		///  if none exists.</returns>
		public static TaltatroUser getCurrentUser(){
			// Unlike the generic overload, any cached user is returned whatever its type.
			if (mCurrentUser != null) {
				return mCurrentUser;
			}
			try {
				string path = TaltatroPersistSettings.getTaltatroPath () + "/user";
				if(File.Exists(path)) {
					mCurrentUser = loadFromFile<TaltatroUser>(path);
				}
				else if(autoAnonymousUser) {
					mCurrentUser = createAnonymousUser<TaltatroUser>();
				}else{
					TaltatroLog.log ("Not load currentUser from file");
				}
			} catch (Exception e) {
				TaltatroLog.log(e.ToString());
			}
			return mCurrentUser;
		}

		internal static string getToken () {
			string taltatroToken = null;
			TaltatroUser taltatroUser = getCurrentUser ();
			// An expired or missing session gives a null token.
			if (taltatroUser != null && taltatroUser.isLoggedIn())
				taltatroToken = taltatroUser.getSessionToken ();
			return taltatroToken;
		}

		private static TaltatroUser loadFromFile<T>(string path) where T: TaltatroUser {
			Type stype = typeof(T);
			if (!TaltatroObject.isExtendedClass (stype))
				return null;
			StreamReader sr = null;
			try {
				sr = new StreamReader (path);
				string infoStr = sr.ReadToEnd ();
				// Reverses storeUser: decode URL-safe base64, decrypt with KEY, then read as
				// UTF-8.
				string jsonStr = System.Text.Encoding.UTF8.GetString (EncryptHelper.decrypt (EncryptHelper.base64ToByteArray_4_URL (infoStr), KEY));
				object jsonObj = SimpleJson.SimpleJson.DeserializeObject(jsonStr);
				JsonObject jsonCacheObj = jsonObj as JsonObject;
				if (jsonCacheObj == null)
					return null;
				object sessionJsonObj = null;
				if (jsonCacheObj.ContainsKey (TaltatroDefinition.KEY_JSON_CLASSNAME) && stype.Equals(typeof(TaltatroUser))) {
					string typeName = jsonCacheObj.getString (TaltatroDefinition.KEY_JSON_CLASSNAME);
					if(typeName != null) stype = getCustomTypeWithTypeName(typeName);
				}
				JsonObject sessionObject = null;
				// The session is taken out and removed first, so fromJson sees only the stored
				// user fields. Its values are cast back to strings below.
				if (jsonCacheObj.TryGetValue (KEY_SESSION, out sessionJsonObj)) {
					sessionObject = (JsonObject)sessionJsonObj;
					jsonCacheObj.Remove(KEY_SESSION);
				}

				mCurrentUser = TaltatroObject.fromJson<T> (jsonCacheObj);
				if (mCurrentUser == null) {
					TaltatroLog.log ("Load cache user fail");
					return null;
				}

				if (sessionObject != null) {
					mCurrentUser.mSession = new Dictionary<string, string>();
					foreach(KeyValuePair<string, object> kv in sessionObject) {
						mCurrentUser.mSession.Add(kv.Key, (string)kv.Value);
					}
				}
				// loadFromFile has already made the loaded user current, so mCurrentUser holds it
				// even before the caller assigns the result.
				return mCurrentUser;
			} catch (Exception e) {
				TaltatroLog.log (e.ToString ());
			} finally {
				if (sr != null)
					sr.Close ();
			}
			return null;
		}

		/// <summary>
		/// Logins with specific userId and password synchronously.
		/// </summary>
		/// <returns>A <see cref="TaltatroUser"/> if login successfully. Otherwise it returns null if it fails.
		/// </returns>
		/// <param name='userId'>During login, this parameter must be provided</param>
		/// <param name='password'>During login, this parameter must be provided</param>
		/// <param name='error'>Get error code if login fails. The input parameter can't be null</param>
		public static TaltatroUser login (string userId, string password, TaltatroError error) {
			return login<TaltatroUser> (userId, password, error);
		}

		/// <summary>
		/// Logins with specific userId and password synchronously.
		/// </summary>
		/// <returns>A <see cref="TaltatroUser"/> if login successfully. Otherwise it returns null if it fails.
		/// </returns>
		/// <param name='userId'>During login, this parameter must be provided</param>
		/// <param name='password'>During login, this parameter must be provided</param>
		/// <param name='error'>Get error code if login fails. The input parameter can't be null</param>
		public static T login<T>(string userId, string password, TaltatroError error) where T: TaltatroUser {
			Type stype = typeof(T);
			if(error == null) error = new TaltatroError();
			// Synchronous calls that reach the server refuse the main thread; use the InBackground
			// or Coroutine variants there.
			if(TaltatroCore.isInMainThread()){
				error.Code = TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD;
				return default (T);
			}
			if (!TaltatroObject.isExtendedClass (stype)) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = stype.Name + " is not registered TaltatroObject extension. ";
				return default (T);
			}
			if (userId == null || password == null || password.Length == 0) {
				error.Code = TaltatroError.INVALID_PARAMETER;
				error.AppendedMessage = "Empty UserId or Password";
				return default (T);
			}
			TaltatroUser currentUser = getCurrentUser ();
			// An anonymous session does not block a login; only a live non-anonymous one does.
			if(currentUser != null && currentUser.isLoggedIn() && !currentUser.isAnonymous()){
				error.Code = TaltatroError.ALREADY_LOGIN_A_USER;
				error.AppendedMessage = "Another user had logged in. Please logout first.";
				return default (T);
			}

			// Only the lower-cased SHA-256 string of the password goes into the login body.
			string encryptedPasword = EncryptHelper.sha256(password).ToLower();
			RemoteServiceHelper.ServerLoginBody body = new RemoteServiceHelper.ServerLoginBody(userId, encryptedPasword, TaltatroCore.InstallationId);
			RemoteServiceHelper.ServerLoginOutput output = RemoteServiceHelper.login(body, error);
			if (!error.isOk ()) {
				return default (T);
			}
			// A missing token counts as failure even when the code is OK. Known server codes are
			// mapped to TaltatroError codes, and any other code is passed through.
			if (output.code != TaltatroError.OK || output.token == null) {
				if(output.code == LOGIN_USER_NOT_EXISTS)
					error.Code = TaltatroError.USER_NOT_EXISTS;
				else if(output.code == LOGIN_USER_WRONG_PASSWORD)
					error.Code = TaltatroError.USER_PASSWORD_INCORRECT;
				else if(output.code == LOGIN_USER_DISABLE)
					error.Code = TaltatroError.USER_DISABLE;
				else error.Code = output.code;
				return default (T);
			}else{
				currentUser = TaltatroObject.fromJson<T>(output.data);
				if(currentUser == null) {
					error.Code = TaltatroError.ERROR;
					error.AppendedMessage = "Form user object fail. class: " + stype.Name;
					return default (T);
				}
				currentUser.mSession = new Dictionary<string, string>();
				currentUser.mSession.Add("Token", output.token);
				currentUser.mSession.Add("ExpireAt", output.expired.ToString());
				// Storing makes this user the current one and writes it to disk. A store failure
				// is reported through error, while the user is still returned.
				error.copy(storeUser(currentUser));


				return (T)currentUser;

			}
		}

		/// <summary>
		/// Logins with specific userId and password asynchronously.
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='userId'><see cref="TaltatroUser.login"/></param>
		/// <param name='password'><see cref="TaltatroUser.login"/></param>
		/// <param name='callback'>After login finished, this function is called.
		/// If login is succeed, the first parameter is a TaltatroUser. If fails, it's null.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public static bool loginInBackground(string userId, string password, TaltatroUser.TaltatroUserDelegate<TaltatroUser> callback){
			return loginInBackground<TaltatroUser> (userId, password, callback);
		}
		/// <summary>
		/// Logins with specific userId and password asynchronously.
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='userId'><see cref="TaltatroUser.login"/></param>
		/// <param name='password'><see cref="TaltatroUser.login"/></param>
		/// <param name='callback'>After login finished, this function is called.
		/// If login is succeed, the first parameter is a TaltatroUser. If fails, it's null.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public static bool loginInBackground<T> (string userId, string password, TaltatroUser.TaltatroUserDelegate<T> callback) where T: TaltatroUser {
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			// The work runs on the shared TaltatroBackgroundThreadName dispatcher. The callback is
			// posted to the calling thread's dispatcher, captured before queuing, so the caller
			// must own one, typically the main thread.
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = new TaltatroError();
				T user = TaltatroUser.login<T>(userId, password, error);
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(user, error);
					});
				}
			}, 0, taskId);
		}


		public static IEnumerator loginCoroutine(string userId, string password, TaltatroUser.TaltatroUserDelegate<TaltatroUser> userCallback){
			// The coroutine variants wrap the InBackground call. The callback fills status on the
			// calling dispatcher, the coroutine waits on it, and then the result is passed on to
			// userCallback.
			TaltatroCoroutine.Status<TaltatroUser> status = new TaltatroCoroutine.Status<TaltatroUser>();
			TaltatroUser.TaltatroUserDelegate<TaltatroUser> callback = delegate(TaltatroUser res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			loginInBackground<TaltatroUser>(userId, password, callback);
			yield return new TaltatroCoroutine.WaitForEnd<TaltatroUser>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		public static IEnumerator loginCoroutine<T>(string userId, string password, TaltatroUser.TaltatroUserDelegate<T> userCallback) where T: TaltatroUser{
			TaltatroCoroutine.Status<T> status = new TaltatroCoroutine.Status<T>();
			TaltatroUser.TaltatroUserDelegate<T> callback = delegate(T res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			loginInBackground(userId, password, callback);
			yield return new TaltatroCoroutine.WaitForEnd<T>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// If there is a valid session in the device, it returns that session.
		/// If there is no any valid session, create anonymous session and return,
		/// regardless of network connection status.<br />
		/// This is a synchronous call.
		/// </summary>
		/// <returns>Returns a anonymous <see cref="TaltatroUser"/> if there is no user logged in.<br />
		///  Otherwise return a user <see cref="TaltatroUser"/> logged in previously.<br />
		///  The return value could be NULL if the session of msg
		///  previously logged in user is expired/disabled</returns>
		/// <param name='error'>Get error code if login fails. The input parameter can't be null</param>
		public static TaltatroUser loginWithAnonymous(TaltatroError error){
			if(error == null) error = new TaltatroError();
			if(TaltatroCore.isInMainThread()){
				error.Code = TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD;
				return null;
			}
			TaltatroUser currentUser = getCurrentUser ();
			if(currentUser != null && currentUser.isLoggedIn() && !currentUser.isAnonymous()){
				if(error != null) {
					error.Code = TaltatroError.ALREADY_LOGIN_A_USER;
					error.AppendedMessage = "Another user had logged in. Please logout first.";
				}
				return null;
			}

			if(error == null) error = new TaltatroError();
			currentUser = getCurrentUser();
			// An existing anonymous session is returned as is, with an OK error and no server
			// call.
			if(currentUser != null && currentUser.isLoggedIn()) {
				if(!currentUser.isAnonymous()) {
					error.copy(new TaltatroError(TaltatroError.ERROR, "Please logout current user first."));
					return null;
				}
				else {
					error.copy(new TaltatroError(TaltatroError.OK, null));
					return currentUser;
				}
			}
			string deviceId = TaltatroCore.getDeviceId();
			string pushInstallationId = TaltatroCore.InstallationId;
			if(deviceId == null || pushInstallationId == null) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = "NO ID";
				return null;
			}
			// A cached anonymous user that has no session yet is reused, so its UserId carries
			// over.
			if(currentUser == null) currentUser = new TaltatroUser();
			error.copy(currentUser.loginAnonymousInternal());
			if(!error.isOk()) return null;
			else storeUser(currentUser);
			return currentUser;
			
		}


		/// <summary>
		/// If there is a valid session in the device, it returns that session.
		/// If there is no any valid session, create 
		/// anonymous session and return, regardless of network connection status.
		/// </summary>
		/// <returns>Task Id of this action.</returns>
		/// <param name='callback'>
		/// Returns a anonymous <see cref="TaltatroUser"/> if there is no user logged in.<br />
		/// Otherwise return a user <see cref="TaltatroUser"/> logged in previously.<br />
		/// The return value could be NULL if the session of msg
		/// previously logged in user is expired/disabled
		///</param>
		public static string loginWithAnonymousInBackground(TaltatroUser.TaltatroUserDelegate<TaltatroUser> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			taskDispatcher.enqueueTask(()=> {
				TaltatroError error = new TaltatroError();
				TaltatroUser user = TaltatroUser.loginWithAnonymous(error);
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(user, error);
					});
				}
			}, 0, taskId);
			// Returns the task name, not the result of enqueuing.
			return taskId;
		}

		public static IEnumerator loginWithAnonymousCoroutine(TaltatroUser.TaltatroUserDelegate<TaltatroUser> userCallback){
			TaltatroCoroutine.Status<TaltatroUser> status = new TaltatroCoroutine.Status<TaltatroUser>();
			TaltatroUser.TaltatroUserDelegate<TaltatroUser> callback = delegate(TaltatroUser res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			loginWithAnonymousInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<TaltatroUser>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}



		/// <summary>
		/// Synchronously create anonymous session and return.
		/// </summary>
		/// <returns>Error code of this action TaltatroError.OK if successfully login.</returns>
		private TaltatroError loginAnonymousInternal(){
			TaltatroError error = new TaltatroError();
			string deviceId = TaltatroCore.getDeviceId();
			string pushInstallationId = TaltatroCore.InstallationId;
			RemoteServiceHelper.ServerLoginBody body = new RemoteServiceHelper.ServerLoginBody(pushInstallationId);
			RemoteServiceHelper.ServerLoginOutput output = RemoteServiceHelper.login(body, error);

			if(!error.isOk()) {
				return error;
			}
			// First try to log in by installation id. A non-OK code falls through to signing up a
			// new anonymous account.
			if(output.code == TaltatroError.OK) {
				TaltatroUser user = (TaltatroUser)TaltatroUser.fromJson(output.data, GetType ());
				if(user == null) {
					return new TaltatroError(TaltatroError.ERROR, "No user result.");
				}
				// On success, the server's user data, AuthData and UserId are copied into this
				// instance, which then holds the new session.
				copyFrom(user);
				AuthData = user.AuthData;
				UserId = user.UserId;
				mSession = new Dictionary<string, string>();
				mSession.Add("Token", output.token);
				mSession.Add("ExpireAt", output.expired.ToString());
			}else {
				TaltatroUser user = new TaltatroUser();
				// The anonymous UserId is the installation id followed by the device id; for
				// example, "abc" and "123" give "abc123".
				user.UserId = pushInstallationId + deviceId;
				user.AuthData.Add(KEY_ANONYMOUS, "1");
				// The new user becomes the current one before signup is attempted.
				mCurrentUser = user;

				RemoteServiceHelper.ServerSignupBody sbody = new RemoteServiceHelper.ServerSignupBody(KEY_ANONYMOUS, user.toJson(error));
				if(!error.isOk()) {
					return error;
				}
				RemoteServiceHelper.ServerSignupOutput soutput = RemoteServiceHelper.signup(sbody, error);
				if(!error.isOk()) {
					return error;
				}
				if(soutput.code != TaltatroError.OK) {
					int code = soutput.code;
					// Both conflict codes are reported as USER_ALREADY_EXISTS.
					if(code == DB_RECORD_CONFLICT || code == SIGNUP_USER_EXISTS) code = TaltatroError.USER_ALREADY_EXISTS;
					error.Code = code;
					error.AppendedMessage = "signup fail";
					error.Ticket = soutput.ticket;
				}else{
					copyFrom(user);
					AuthData = user.AuthData;
					UserId = user.UserId;
					mSession = new Dictionary<string, string>();
					mSession.Add("Token", soutput.token);
					mSession.Add("ExpireAt", soutput.expired.ToString());
				}
			}
			return error;
		}

		/// <summary>
		/// Logouts the session synchronously.
		/// </summary>
		/// <returns>Error code of this action TaltatroError.OK if successfully logout.</returns>
		public TaltatroError logout(){
			if(TaltatroCore.isInMainThread()) return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);

			TaltatroError error = new TaltatroError();
			if(mSession != null) {
				RemoteServiceHelper.ServerLogoutBody body = new RemoteServiceHelper.ServerLogoutBody(getSessionToken(), ObjectId);
				RemoteServiceHelper.ServerLogoutOutput output = RemoteServiceHelper.logout(body, error);
				if(!error.isOk()) TaltatroLog.log (error.ToString ());
				if(output == null || !output.isSuccess())
					TaltatroLog.log("Fail to logout, code: " + error.Code);
			}

			// Server logout failures are only logged. The local file and current user are cleared
			// either way, and the returned error reflects only that step.
			return cleanUp();
		}

		/// <summary>
		/// Logouts the session asynchronously.
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='callback'>After logout finished, this function is called.
		/// If logout is succeed, the first parameter is a true. Otherwise it is false.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public bool logoutInBackground(TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = logout ();
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		public IEnumerator logoutCoroutine(TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			logoutInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// Changes the password of current login Taltatro User
		/// </summary>
		/// <returns>Error code of this action TaltatroError.OK if successfully changes the password.</returns>
		/// <param name='oldPassword'>The old password.</param>
		/// <param name='newPassword'>The new password.</param>
		public TaltatroError changePassword(string oldPassword, string newPassword){
			if(TaltatroCore.isInMainThread()) return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);

			// Any AuthData entry, the anonymous marker included, marks a user who cannot change
			// their password here.
			if(AuthData != null && AuthData.Count > 0){
				return new TaltatroError(TaltatroError.ERROR, "Only normal user can change password.");
			}

			if(!isLoggedIn()){
				return  new TaltatroError(TaltatroError.ERROR, "User is not login.");
			}

			TaltatroError error = new TaltatroError();
			RemoteServiceHelper.RestfulOutput output = RemoteServiceHelper.changePassword(oldPassword, newPassword, getSessionToken(), error);
			if(!error.isOk()) return error;
			else {
				if(output.code != TaltatroError.OK) {
					error.Code = output.code;
					error.AppendedMessage = "Ticket: " + output.ticket;
				}
				return error;
			}
		}

		/// <summary>
		/// Changes the password of current login Taltatro User.
		/// 
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='oldPassword'><see cref="TaltatroUser.changePassword"/></param>
		/// <param name='newPassword'><see cref="TaltatroUser.changePassword"/></param>
		/// <param name='callback'>After changes finished, this function is called.
		/// If changes is succeed, the first parameter is a true. Otherwise it is false.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public bool changePasswordInBackground(string oldPassword, string newPassword, TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = changePassword (oldPassword, newPassword);
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		/// <summary>
		/// Changes the password of current login Taltatro User.
		///
		/// </summary>
		/// <returns>An IEnumerator object.</returns>
		/// <param name='oldPassword'><see cref="TaltatroUser.changePassword"/></param>
		/// <param name='newPassword'><see cref="TaltatroUser.changePassword"/></param>
		/// <param name='userCallback'>After changes finished, this function is called.
		/// If changes is succeed, the first parameter is a true. Otherwise it is false.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public IEnumerator changePasswordCoroutine(string oldPassword, string newPassword, TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			changePasswordInBackground(oldPassword, newPassword, callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// Registers the current TaltatroUser. This is a method to registers a new user using basic user
		/// authentication. On success, it is available to
		/// login as this user. On failure, an error code is returned.
		/// </summary>
		/// <returns>Error code of this action. TaltatroError.OK if successfully sign up.</returns>
		public TaltatroError signUp(){
			if(TaltatroCore.isInMainThread()) return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);
			if(!TaltatroObject.isExtendedClass (GetType ())) return new TaltatroError(TaltatroError.OBJECT_IS_NOT_REGISTERED, GetType ().Name + " is not registered TaltatroObject extension.");

			if(UserId == null || Password == null || Password.Length == 0) {
				return new TaltatroError(TaltatroError.INVALID_PARAMETER, "Empty UserId or Password");
			}
			try {
				TaltatroError error = new TaltatroError();
				TaltatroUser currentUser = getCurrentUser();
				string password = Password;
				if(currentUser != null && currentUser.isLoggedIn()) {
					// Only the current anonymous user itself may be upgraded; any other logged-in
					// user must log out first.
					if(!currentUser.ObjectId.Equals(ObjectId) || !currentUser.isAnonymous())
						return new TaltatroError(TaltatroError.ALREADY_LOGIN_A_USER, "Please logout current user first.");
					// Upgrading the current anonymous user. Drop the anonymous marker and null an
					// empty AuthData, because save() refuses a password while AuthData is non-null
					// and changePassword() refuses while it has entries.
					AuthData.Remove(KEY_ANONYMOUS);
					if(AuthData.Count == 0) AuthData = null;
					// On DB_RECORD_CONFLICT the error is reported as USER_ALREADY_EXISTS and
					// UserId is set back to a device-derived id.
					error = save();
					if(!error.isOk()) {
						if(error.Code == DB_RECORD_CONFLICT) {
							error.Code = TaltatroError.USER_ALREADY_EXISTS;
							UserId = TaltatroCore.getDeviceId() + TaltatroCore.InstallationId;
						}
						return error;
					}
					error = storeUser(this);
					if(!error.isOk()) return error;
					// The password is set through changePassword with an empty old password, only
					// after the account has been saved and stored. Password is cleared only when
					// this succeeds.
					error = changePassword("", password);
					if(error.isOk()) Password = null;
					return error;
				}else {
					if(AuthData.ContainsKey(KEY_ANONYMOUS)) {
						AuthData.Remove(KEY_ANONYMOUS);
						if(AuthData.Count == 0) AuthData = null;
					}
					JsonObject jsonBody = toJson(error);


					if(!error.isOk()) {
						return error;
					}
					// The hashed, lower-cased password is added to the signup body here.
					jsonBody.Add("Password", EncryptHelper.sha256(password).ToLower());
					RemoteServiceHelper.ServerSignupBody body = new RemoteServiceHelper.ServerSignupBody("general", jsonBody);
					RemoteServiceHelper.ServerSignupOutput output = RemoteServiceHelper.signup(body, error);
					if(!error.isOk()) {
						return error;
					}
					if(output.code != TaltatroError.OK) {
						int code = output.code;
						if(code == DB_RECORD_CONFLICT || code == SIGNUP_USER_EXISTS) code = TaltatroError.USER_ALREADY_EXISTS;
						error.Code = code;
						error.AppendedMessage = "signup fail";
						error.Ticket = output.ticket;
						return error;
					}else{
						if(!error.isOk()) return error;

						mSession = new Dictionary<string, string>();
						mSession.Add("Token", output.token);
						mSession.Add("ExpireAt", output.expired.ToString());
						setBodyDirtyFlag(false);
						setReferenceDataDirtyFlag(true);
						mCurrentUser = this;
						// Password is cleared before the user is written to the local file.
						Password = null;
						error = storeUser(this);
						return error;
					}
				}
			}catch(Exception e) {
				// Any exception in either path is returned as an ERROR carrying the exception
				// text.
				return new TaltatroError(TaltatroError.ERROR, e.ToString());
			}
		}
		
		/// <summary>
		/// Registers the current TaltatroUser. This is a method to registers a new user using basic user
		/// authentication. On success, it is available to
		/// login as this user.
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='callback'>After sign-up finished, this function is called.
		/// If sign-up is succeed, the first parameter is a true. Otherwise it is false.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public bool signUpInBackground(TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = signUp ();
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		public IEnumerator signUpCoroutine(TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			signUpInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// Gets the session token.
		/// </summary>
		/// <returns>Session token if user is login. Otherwise return null.</returns>
		public string getSessionToken(){
			string session;

			if(mSession == null) return null;
			if(!mSession.TryGetValue("Token", out session)) return null;
			return session;
		}

		/// <summary>
		/// Determines whether this instance is email verified.
		/// </summary>
		/// <returns><c>true</c> if this instance is email verified; otherwise, <c>false</c>.</returns>
		public bool isEmailVerified(){
			return EmailVerified;
		}

		/// <summary>
		/// Determines whether this instance is phone number verified.
		/// </summary>
		/// <returns><c>true</c> if this instance is phone number verified; otherwise, <c>false</c>.</returns>
		public bool isPhoneNumVerified(){
			return PhoneNumVerified;
		}

		/// <summary>
		/// Determines whether user isLoggedIn.
		/// </summary>
		/// <returns><c>true</c> if this instance is logged in; otherwise, <c>false</c>.</returns>
		public bool isLoggedIn(){
			if(mSession == null) return false;

			string session = null;
			string expired = null;
			if(!mSession.TryGetValue("Token", out session)) return false;
			if(!mSession.TryGetValue("ExpireAt", out expired)) return false;

			DateTime currentDateTime = DateTime.UtcNow;
			// ExpireAt holds the string written at login or signup. A session whose expiry is at
			// or before now counts as logged out, and so does an empty token.
			DateTime expiredDateTime = DateTime.Parse(expired);

			if((expiredDateTime - currentDateTime).TotalMilliseconds <= 0) {
				return false;
			}
			return session != null && session.Length != 0;
		}

		/// <summary>
		/// User is anonymous. If this method is called to the user from login method (non-anonymous login method).
		/// the return value is useless.
		/// </summary>
		/// <returns><c>true</c> if this instance is anonymous; otherwise, <c>false</c>.</returns>
		public bool isAnonymous(){
			return AuthData != null && AuthData.ContainsKey(KEY_ANONYMOUS);
		}

		/// <summary>
		/// Controls whether getCurrentUser creates an anonymous user when no user file exists; it
		/// is on by default.
		/// </summary>
		public static void setAutoAnonymousUser(bool flag) {
			autoAnonymousUser = flag;
		}

		public static bool isAutoAnonymousUserEnabled() {
			return autoAnonymousUser;
		}

		public void cancelUserBackgroundTask(string taskId){}

		/// <summary>
		/// <inheritdoc />
		/// 
		/// As TaltatroUser is sub-class of TaltatroObject, the same operation api is available.
		/// However, certain unsupported api might cause corresponding error.
		/// </summary>
		public override TaltatroError save(){
			if(!TaltatroObject.isExtendedClass (GetType ())) return new TaltatroError(TaltatroError.OBJECT_IS_NOT_REGISTERED, GetType ().Name + " is not registered TaltatroObject extension.");
			// A new user's AuthData is an empty dictionary from the constructor, not null, so
			// saving with Password set fails until AuthData is set to null.
			if(Password != null && LocalStorage) return new TaltatroError(TaltatroError.ERROR, "Not allowed to save password in local storage.");
			if(Password != null && AuthData != null) return new TaltatroError(TaltatroError.INVALID_PARAMETER, "Only normal user can change password.");

			TaltatroError error = base.save ();
			if(!error.isOk()) return error;
			// The local copy is written again when the saved user is the current one.
			if(mCurrentUser == this) error = storeUser(this);
			return error;
		}

		/// <summary>
		/// <inheritdoc />
		/// </summary>
		public string saveInBackground( TaltatroObject.TaltatroObjectDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			taskDispatcher.enqueueTask(()=> {
				TaltatroError err = save ();
				if (callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(err.isOk(), err);
					});
				}
			}, 0, taskId);
			// Returns the task name, not the result of enqueuing.
			return taskId;
		}
		
		/// <summary>
		/// <inheritdoc />
		/// 
		/// As a coroutine, you can use it in Unity3d like this : StartCoroutine(saveCoroutine(callback)).
		///
		/// </summary>
		public override IEnumerator saveCoroutine(TaltatroObject.TaltatroObjectDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroObject.TaltatroObjectDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			saveInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// <inheritdoc />
		/// </summary>
		public override TaltatroError delete(){
			if(TaltatroCore.isInMainThread()) return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);

			TaltatroUser currentUser = getCurrentUser();
			TaltatroError error = base.delete();
			if(error.isOk()) {
				// The current user was read before deleting, and the local session is cleared only
				// when the deleted user is that one.
				if(currentUser != null && currentUser.ObjectId.Equals(ObjectId)) {
					error = cleanUp();
				}
			}
			return error;
		}
		/// <summary>
		/// <inheritdoc />
		/// </summary>
		private string deleteInBackground( TaltatroObject.TaltatroObjectDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			taskDispatcher.enqueueTask(()=> {
				TaltatroError err = delete ();
				if (callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(err.isOk(), err);
					});
				}
			}, 0, taskId);
			return taskId;
		}

		/// <summary>
		/// <inheritdoc />
		/// 
		/// As a coroutine, you can use it in Unity3d like this : StartCoroutine(deleteCoroutine(callback)).
		///
		/// </summary>
		public override IEnumerator deleteCoroutine(TaltatroObject.TaltatroObjectDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroObject.TaltatroObjectDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			deleteInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}


		public TaltatroError validateEmail(){
			if(TaltatroCore.isInMainThread()) return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);
			if(!isLoggedIn() || isAnonymous()) {
				return new TaltatroError(TaltatroError.USER_FUNC_NOT_ALLOWED, "User is not authorized or anonymous.");
			}
			if(EmailVerified) {
				return new TaltatroError(TaltatroError.USER_CONTACT_HAD_VERIFIED, "The email had verified.");
			}
			if(Email == null || Email.Length == 0) {
				return new TaltatroError(TaltatroError.USER_CONTACT_IS_EMPTY, "Email is empty.");
			}
			TaltatroError error = new TaltatroError();
			RemoteServiceHelper.RestfulOutput output = RemoteServiceHelper.validateEmail(getSessionToken(), error);
			if(!error.isOk()) return error;
			else {
				error.Code = output.code;
				// The ticket and the USER_ALREADY_VALIDATE mapping apply only when the server
				// returned a ticket. Otherwise the server code is passed through as is.
				if(error.Code != TaltatroError.OK && output.ticket != null) {
					error.AppendedMessage = "Ticket: " + output.ticket;
					error.Ticket = output.ticket;
					if(error.Code == USER_ALREADY_VALIDATE)
						error.Code = TaltatroError.USER_CONTACT_HAD_VERIFIED;
				}
				return error;
			}
		}

		/// <summary>
		/// Validates the email asynchronous.
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='callback'>After validates finished, this function is called.
		/// If validates is succeed, the first parameter is a true. Otherwise it is false.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public bool validateEmailInBackground(TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = validateEmail ();
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		public IEnumerator validateEmailCoroutine(TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			validateEmailInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		public TaltatroError validatePhoneNumber(){
			if(TaltatroCore.isInMainThread()) return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);
			if(!isLoggedIn() || isAnonymous()) {
				return new TaltatroError(TaltatroError.USER_FUNC_NOT_ALLOWED, "User is not authorized or anonymous.");
			}
			if(PhoneNumVerified) {
				return new TaltatroError(TaltatroError.USER_CONTACT_HAD_VERIFIED, "Had verified.");
			}
			if(PhoneNum == null || PhoneNum.Length == 0) {
				return new TaltatroError(TaltatroError.USER_CONTACT_IS_EMPTY, "Phone number is empty.");
			}
			TaltatroError error = new TaltatroError();
			RemoteServiceHelper.RestfulOutput output = RemoteServiceHelper.validatePhoneNum(getSessionToken (), error);
			if(!error.isOk()) return error;
			else {
				error.Code = output.code;
				if(error.Code != TaltatroError.OK && output.ticket != null) {
					error.AppendedMessage = "Ticket: " + output.ticket;
					error.Ticket = output.ticket;
					if(error.Code == USER_ALREADY_VALIDATE)
						error.Code = TaltatroError.USER_CONTACT_HAD_VERIFIED;
				}
				return error;
			}
		}

		/// <summary>
		/// Validates the phone number asynchronous.
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='callback'>After validates finished, this function is called.
		/// If validates is succeed, the first parameter is a true. Otherwise it is false.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public bool validatePhoneNumberInBackground(TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = validatePhoneNumber ();
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		public IEnumerator validatePhoneNumberCoroutine(TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			validatePhoneNumberInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		public TaltatroError confirmPhoneNumberPinCode(string pinCode){
			if(TaltatroCore.isInMainThread()) return new TaltatroError(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, null);
			if(!isLoggedIn() || isAnonymous()) {
				return new TaltatroError(TaltatroError.USER_FUNC_NOT_ALLOWED, "User is not authorized or anonymous.");
			}
			if(PhoneNumVerified) {
				return new TaltatroError(TaltatroError.USER_CONTACT_HAD_VERIFIED, "Had verified.");
			}
			if(PhoneNum == null || PhoneNum.Length == 0) {
				return new TaltatroError(TaltatroError.USER_CONTACT_IS_EMPTY, "Phone number is empty.");
			}
			TaltatroError error = new TaltatroError();
			RemoteServiceHelper.RestfulOutput output = RemoteServiceHelper.confirmPhoneNumPinCode(getSessionToken (), pinCode, error);
			if(!error.isOk()) return error;
			else {
				error.Code = output.code;
				if(error.Code != TaltatroError.OK && output.ticket != null) {
					error.AppendedMessage = "Ticket: " + output.ticket;
					error.Ticket = output.ticket;
					if(error.Code == USER_ALREADY_VALIDATE)
						error.Code = TaltatroError.USER_CONTACT_HAD_VERIFIED;
					return error;
				}else {
					// On success the flag is set locally, and it is written to the user file only
					// when this is the current user.
					PhoneNumVerified = true;
					if(this == mCurrentUser) storeUser(this);
				}
				return error;
			}
		}

		/// <summary>
		/// Confirms the phone number pin code asynchronous.
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='callback'>After confirms finished, this function is called.
		/// If succeed, the first parameter is a true. Otherwise it is false.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public bool confirmPhoneNumberPinCodeInBackground(string pinCode, TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = confirmPhoneNumberPinCode (pinCode);
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		public IEnumerator confirmPhoneNumberPinCodeCoroutine(string pinCode, TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			confirmPhoneNumberPinCodeInBackground(pinCode, callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// Refreshs the validation status. This method is synchronous method.It is used
		/// to refresh <c>EmailVerified</c> and <c>PhoneNumVerified</c>.
		/// </summary>
		/// <returns><c>true</c>, if refreshed successful, <c>false</c> otherwise.</returns>
		public bool refreshValidationStatus(){
			TaltatroError error = new TaltatroError();
			TaltatroQuery q = TaltatroQuery.Builder.createBuilder ().query<TaltatroUser> ().cloudStorage ().where (TaltatroDefinition.KEY_JSON_OBJECTID, "$eq", ObjectId).build ();
			ArrayList list = (ArrayList)q.runQuery (error);
			if(!error.isOk ()) {
				return false;
			}
			// Succeeds only when the cloud query by ObjectId returns exactly one user; only the
			// two verification flags are copied from it.
			if(list == null || list.Count != 1) {
				return false;
			}
			TaltatroUser taltatroUser = (TaltatroUser)list [0];
			EmailVerified = taltatroUser.EmailVerified;
			PhoneNumVerified = taltatroUser.PhoneNumVerified;
			return true;
		}

		/// <summary>
		/// Asynchronous refreh.
		/// </summary>
		/// <returns>Result of enqueuing the background task.</returns>
		/// <param name='callback'>After refresh finished, this function is called.
		/// If validates is succeed, the first parameter is a true. Otherwise it is false.
		/// The second parameter is an error code indicating the reason of failure.</param>
		public bool refreshValidationStatusInBackground(TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				bool res = refreshValidationStatus ();
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						// The callback always receives an OK error; the boolean alone tells
						// whether the refresh worked.
						callback(res, new TaltatroError(TaltatroError.OK, ""));
					});
				}
			}, 0, taskId);
		}

		public IEnumerator refreshValidationStatusCoroutine(TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			refreshValidationStatusInBackground(callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// Requests a password reset for the user through the given contact type.
		/// </summary>
		/// <returns>Error code of this action. TaltatroError.OK if the request is accepted.</returns>
		public static TaltatroError resetPassword(string userId, TaltatroUser.ResetType type){
			JsonObject jsonBody = new JsonObject();
			jsonBody.Add("UserId", userId);
			// ContactType is sent as the enum name, for example "EMAIL".
			jsonBody.Add("ContactType", type.ToString());
			TaltatroError error = new TaltatroError();
			string result = RemoteServiceHelper.callServer(TaltatroRESTfulAPIDefinition.USER_RESET_PWD, TaltatroRESTfulAPIDefinition.POST, jsonBody.ToString(), error, TaltatroDefinition.DEFAULT_TIMEOUT);
			if(!error.isOk()) return error;
			else {
				jsonBody = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(result);
				// The reply's "Code" field decides success even when the call itself went through.
				int code = jsonBody.getInt("Code");
				if(code != TaltatroError.OK) {
					error.Code = code;
					error.AppendedMessage = "Reset password fail.";
					return error;
				}
				return error;
			}
		}

		public static bool resetPasswordInBackground(string userId, TaltatroUser.ResetType type, TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = resetPassword (userId, type);
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		public static IEnumerator resetPasswordCoroutine(string userId, TaltatroUser.ResetType type, TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			resetPasswordInBackground(userId, type, callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// Confirms a password reset with the received pin code and sets the new password.
		/// </summary>
		/// <returns>Error code of this action. TaltatroError.OK if the password is reset.</returns>
		public static TaltatroError confirmResetPassword(string userId, string pinCode, string newPassword){
			JsonObject jsonBody = new JsonObject();
			jsonBody.Add("UserId", userId);
			jsonBody.Add("Passcode", pinCode);
			jsonBody.Add("Password", EncryptHelper.sha256(newPassword));
			TaltatroError error = new TaltatroError();
			string result = RemoteServiceHelper.callServer(TaltatroRESTfulAPIDefinition.USER_CONFIRM_RESET_PWD, TaltatroRESTfulAPIDefinition.POST, jsonBody.ToString(), error, TaltatroDefinition.DEFAULT_TIMEOUT);
			if(!error.isOk()) return error;
			else {
				jsonBody = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(result);
				int code = jsonBody.getInt("Code");
				if(code != TaltatroError.OK) {
					error.Code = code;
					error.AppendedMessage = "Reset password fail.";
					return error;
				}
				return error;
			}
		}

		public static bool confirmResetPasswordInBackground(string userId, string pinCode, string newPassword, TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = confirmResetPassword (userId, pinCode, newPassword);
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		public static IEnumerator confirmResetPasswordCoroutine(string userId, string pinCode, string newPassword, TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			confirmResetPasswordInBackground(userId, pinCode, newPassword, callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// Requests a one-time password sent to the given contact.
		/// </summary>
		public static TaltatroError requestOTP(string contact, TaltatroUser.OtpType type){
			// Contact-only overloads derive the userId by prefixing the contact. An empty contact
			// gives an empty userId, and the request is then rejected as INVALID_PARAMETER.
			return requestOTP(GetTaltatroPrefixUserId(contact), contact, type);
		}

		/// <summary>
		/// Requests a one-time password for the user, sent to the given contact.
		/// </summary>
		public static TaltatroError requestOTP(string userId, string contact, TaltatroUser.OtpType type){
			if(userId.Length == 0 || contact.Length == 0) return new TaltatroError(TaltatroError.INVALID_PARAMETER, "Either userId or contact is empty");
			JsonObject jsonBody = new JsonObject();
			jsonBody.Add("UserId", userId);
			jsonBody.Add("ContactType", type.ToString());
			jsonBody.Add("Contact", contact);
			TaltatroError error = new TaltatroError();
			string result = RemoteServiceHelper.callServer(TaltatroRESTfulAPIDefinition.USER_REQUEST_LOGIN_OTP, TaltatroRESTfulAPIDefinition.POST, jsonBody.ToString(), error, TaltatroDefinition.DEFAULT_TIMEOUT);
			if(!error.isOk()) return error;
			else {
				jsonBody = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(result);
				int code = jsonBody.getInt("Code");
				if(code != TaltatroError.OK) {
					error.Code = code;
					error.AppendedMessage = "Reset password fail.";
					return error;
				}
				return error;
			}
		}

		public static bool requestOTPInBackground(string contact, TaltatroUser.OtpType type, TaltatroUser.TaltatroUserDelegate<bool> callback){
			return requestOTPInBackground(GetTaltatroPrefixUserId(contact), contact, type, callback);
		}

		public static bool requestOTPInBackground(string userId, string contact, TaltatroUser.OtpType type, TaltatroUser.TaltatroUserDelegate<bool> callback){
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = requestOTP (userId, contact, type);
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(error.isOk(), error);
					});
				}
			}, 0, taskId);
		}

		public static IEnumerator requestOTPCoroutine(string contact, TaltatroUser.OtpType type, TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			yield return requestOTPCoroutine(GetTaltatroPrefixUserId(contact), contact, type, userCallback);
		}

		public static IEnumerator requestOTPCoroutine(string userId, string contact, TaltatroUser.OtpType type, TaltatroUser.TaltatroUserDelegate<bool> userCallback){
			TaltatroCoroutine.Status<bool> status = new TaltatroCoroutine.Status<bool>();
			TaltatroUser.TaltatroUserDelegate<bool> callback = delegate(bool res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			requestOTPInBackground(userId, contact, type, callback);
			yield return new TaltatroCoroutine.WaitForEnd<bool>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		/// <summary>
		/// Logins with a one-time password synchronously.
		/// </summary>
		public static TaltatroUser loginOTP(string contact, TaltatroUser.OtpType type, string code, TaltatroError error){
			return loginOTP<TaltatroUser>(GetTaltatroPrefixUserId(contact), contact, type, code, error);
		}

		public static TaltatroUser loginOTP(string userId, string contact, TaltatroUser.OtpType type, string code, TaltatroError error){
			return loginOTP<TaltatroUser>(userId, contact, type, code, error);
		}

		public static T loginOTP<T>(string contact, TaltatroUser.OtpType type, string code, TaltatroError error) where T: TaltatroUser {
			return loginOTP<T>(GetTaltatroPrefixUserId(contact), contact, type, code, error);
		}

		public static T loginOTP<T>(string userId, string contact, TaltatroUser.OtpType type, string code, TaltatroError error) where T: TaltatroUser {
			Type stype = typeof(T);
			if(error == null) error = new TaltatroError();
			if (!TaltatroObject.isExtendedClass (stype)) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = stype.Name + " is not registered TaltatroObject extension. ";
				return default (T);
			}
			if(TaltatroCore.isInMainThread()){
				error.Code = TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD;
				return default (T);
			}
			// Unlike login, an existing session does not block an OTP login.
			if (userId == null || userId.Length == 0 || code == null || code.Length == 0 || contact == null || contact.Length == 0) {
				error.Code = TaltatroError.INVALID_PARAMETER;
				return default (T);
			}
			// A fresh user carrying the contact in Email or PhoneNum, together with the derived
			// UserId, is sent along with the code.
			T user = Activator.CreateInstance<T>();
			if(type == OtpType.EMAIL) user.Email = contact;
			else if(type == OtpType.PHONE) user.PhoneNum = contact;
			user.UserId = userId;
			JsonObject jsonUser = user.toJson(error);
			RemoteServiceHelper.ServerLoginBody body = new RemoteServiceHelper.ServerLoginBody(code, contact, type, jsonUser, TaltatroCore.InstallationId);
			RemoteServiceHelper.ServerLoginOutput output = RemoteServiceHelper.login(body, error);
			if (!error.isOk ()) {
				return default (T);
			}
			if (output.code != TaltatroError.OK || output.token == null) {
				if(output.code == LOGIN_USER_NOT_EXISTS)
					error.Code = TaltatroError.USER_NOT_EXISTS;
				else if(output.code == LOGIN_USER_WRONG_PASSWORD)
					error.Code = TaltatroError.USER_PASSWORD_INCORRECT;
				else if(output.code == LOGIN_USER_DISABLE)
					error.Code = TaltatroError.USER_DISABLE;
				else error.Code = output.code;
				return default (T);
			}
			T loginUser = TaltatroObject.fromJson<T>(output.data);
			if(loginUser == null) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = "Form user object fail. class: " + stype.Name;
				return default (T);
			}
			// The session is built from the server token and expiry, the same way as in login.
			loginUser.mSession = new Dictionary<string, string>();
			loginUser.mSession.Add("Token", output.token);
			loginUser.mSession.Add("ExpireAt", output.expired.ToString());
			error.copy(storeUser(loginUser));
			return loginUser;
		}

		public static bool loginOTPInBackground(string contact, TaltatroUser.OtpType type, string code, TaltatroUser.TaltatroUserDelegate<TaltatroUser> callback){
			return loginOTPInBackground<TaltatroUser>(GetTaltatroPrefixUserId(contact), contact, type, code, callback);
		}

		public static bool loginOTPInBackground(string userId, string contact, TaltatroUser.OtpType type, string code, TaltatroUser.TaltatroUserDelegate<TaltatroUser> callback){
			return loginOTPInBackground<TaltatroUser>(userId, contact, type, code, callback);
		}

		public static bool loginOTPInBackground<T>(string contact, TaltatroUser.OtpType type, string code, TaltatroUser.TaltatroUserDelegate<T> callback) where T: TaltatroUser {
			return loginOTPInBackground<T>(GetTaltatroPrefixUserId(contact), contact, type, code, callback);
		}

		public static bool loginOTPInBackground<T>(string userId, string contact, TaltatroUser.OtpType type, string code, TaltatroUser.TaltatroUserDelegate<T> callback) where T: TaltatroUser {
			string taskId = Guid.NewGuid().ToString();
			TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher("TaltatroBackgroundThreadName");
			TaltatroTaskDispatcher mainThreadTaskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
			return taskDispatcher.enqueueTask(()=> {
				TaltatroError error = new TaltatroError();
				T user = TaltatroUser.loginOTP<T>(userId, contact, type, code, error);
				if(callback != null) {
					mainThreadTaskDispatcher.enqueueTask(() => {
						callback(user, error);
					});
				}
			}, 0, taskId);
		}

		public static IEnumerator loginOTPCoroutine(string contact, TaltatroUser.OtpType type, string code, TaltatroUser.TaltatroUserDelegate<TaltatroUser> userCallback){
			yield return loginOTPCoroutine<TaltatroUser>(GetTaltatroPrefixUserId(contact), contact, type, code, userCallback);
		}

		public static IEnumerator loginOTPCoroutine(string userId, string contact, TaltatroUser.OtpType type, string code, TaltatroUser.TaltatroUserDelegate<TaltatroUser> userCallback){
			yield return loginOTPCoroutine<TaltatroUser>(userId, contact, type, code, userCallback);
		}

		public static IEnumerator loginOTPCoroutine<T>(string contact, TaltatroUser.OtpType type, string code, TaltatroUser.TaltatroUserDelegate<T> userCallback) where T: TaltatroUser {
			yield return loginOTPCoroutine<T>(GetTaltatroPrefixUserId(contact), contact, type, code, userCallback);
		}

		public static IEnumerator loginOTPCoroutine<T>(string userId, string contact, TaltatroUser.OtpType type, string code, TaltatroUser.TaltatroUserDelegate<T> userCallback) where T: TaltatroUser {
			TaltatroCoroutine.Status<T> status = new TaltatroCoroutine.Status<T>();
			TaltatroUser.TaltatroUserDelegate<T> callback = delegate(T res, TaltatroError err){
				status.isDone = true;
				status.res = res;
				status.error = err;
			};
			loginOTPInBackground<T>(userId, contact, type, code, callback);
			yield return new TaltatroCoroutine.WaitForEnd<T>(status);
			if(userCallback != null) userCallback(status.res, status.error);
		}

		internal static TaltatroError storeUser(TaltatroUser user) {
			// A null user is rejected without touching the current user or the file.
			if(user == null) return new TaltatroError(TaltatroError.INVALID_PARAMETER, null);
			// A user without permissions gets the default permission. When no default is set, the
			// user gets read and write for their own ObjectId only.
			if(user.Permission == null) {
				TaltatroPermission permission = TaltatroPermission.getDefaultPermission();
				if(permission == null) {
					permission = new TaltatroPermission();
					permission.setUserReadPermission(user.ObjectId, true);
					permission.setUserWritePermission(user.ObjectId, true);
				}
				user.Permission = permission;
			}
			TaltatroError error = new TaltatroError();
			StreamWriter sw = null;
			try {
				string path = TaltatroPersistSettings.getTaltatroPath () + "/user";
				// mCurrentUser is set before serializing and reset to null on any failure, so a
				// failed store also leaves no current user in memory.
				mCurrentUser = user;
				JsonObject jsonUser = user.toJson(true, error);
				if(!error.isOk()) {
					mCurrentUser = null;
					return error;
				}
				JsonObject sessionObject = null;
				if(user.mSession != null && user.mSession.Count > 0) {
					sessionObject = new JsonObject();
					foreach(KeyValuePair<string, string> kv in user.mSession) {
						sessionObject.Add(kv.Key, kv.Value);
					}
				}
				// The session goes under the same "session" key that loadFromFile strips off
				// before fromJson.
				if(sessionObject != null) jsonUser.Add("session", sessionObject);
				string jsonStr = jsonUser.ToString();
				TaltatroLog.log("storeCurrentUser");
				// The file holds URL-safe base64 of the encrypted UTF-8 JSON, the exact reverse of
				// what loadFromFile reads.
				string infoStr = EncryptHelper.byteArrayToBase64_4_URL(EncryptHelper.encrypt(System.Text.Encoding.UTF8.GetBytes(jsonStr), KEY));
				sw = new StreamWriter(path);
				sw.Write(infoStr);
			} catch (Exception e) {
				TaltatroLog.log(e.ToString());
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = e.ToString();
				mCurrentUser = null;
			} finally {
				if(sw != null) sw.Close();
			}
			return error;
		}

		protected override void copyFrom(TaltatroObject obj) {
			base.copyFrom(obj);
			// Enabled is copied only when the source is also a TaltatroUser.
			if(!(obj is TaltatroUser)) return;
			TaltatroUser user = (TaltatroUser)obj;
			Enabled = user.Enabled;
		}

		internal static TaltatroError cleanUp() {
			TaltatroError error = new TaltatroError();
			try {
				string path = TaltatroPersistSettings.getTaltatroPath () + "/user";
				// Deleting the file and clearing the cached user together end the local session.
				// If the delete throws, the cached user stays in place.
				if(File.Exists(path)) File.Delete(path);
				mCurrentUser = null;
			} catch (Exception e) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = "Fail to delete";
				TaltatroLog.log("clearUp fail " + e.ToString());
			}
			return error;
		}

		private static TaltatroUser createAnonymousUser<T>() where T: TaltatroUser {
			Type stype = typeof(T);
			if (!TaltatroObject.isExtendedClass (stype))
				return null;
			string deviceId = TaltatroCore.getDeviceId();
			// No anonymous user can be made before a device id exists; callers then see null.
			if(deviceId == null || deviceId.Length == 0) {
				TaltatroLog.d("No deviceId yet", new object[0]);
				return null;
			}
			string pushInstallationId = TaltatroCore.InstallationId;
			if(deviceId == null || pushInstallationId == null) return null;
			try {
				TaltatroUser user = (TaltatroUser)Activator.CreateInstance(stype);
				user.AuthData.Add(KEY_ANONYMOUS, "1");
				user.UserId = pushInstallationId + deviceId;
				// The anonymous user becomes current in memory only; nothing is written to the
				// user file here.
				mCurrentUser = user;
				return user;
			} catch (Exception e) {
				TaltatroLog.log(e.ToString());
				return null;
			}
		}

		private static string GetTaltatroPrefixUserId(string appending) {
			if(appending == null || appending.Length == 0) return "";
			return USER_PREFIX + appending;
		}

		public enum ResetType{EMAIL, PHONE, ALL};

		public enum OtpType{EMAIL, PHONE};

		/// <summary>
		/// Server result codes that login and signup map to TaltatroError codes.
		/// </summary>
		public static readonly int SIGNUP_USER_EXISTS = 1040008;
		public static readonly int LOGIN_USER_NOT_EXISTS = 1040009;
		public static readonly int LOGIN_USER_WRONG_PASSWORD = 1040010;
		public static readonly int LOGIN_USER_DISABLE = 1040011;

		public static readonly int USER_CONTACT_EMPTY = 1040015;
		public static readonly int USER_PIN_CODE_ERROR = 1040016;
		public static readonly int USER_ALREADY_VALIDATE = 1040017;
		public static readonly int USER_EXCEED_VALIDATION_COUNT = 1040018;
		public static readonly int USER_NO_PINCODE = 1040019;
		/** Exception < DB & Router & General > **/
		public static readonly int DB_RECORD_CONFLICT = 1030305;


		/// <summary>
		/// Marker key in AuthData that isAnonymous() tests for.
		/// </summary>
		private static readonly string KEY_ANONYMOUS = "anonymous";

		/// <summary>
		/// Key under which storeUser writes the session and loadFromFile reads it back; both sides
		/// must use the same key.
		/// </summary>
		private static readonly string KEY_SESSION = "session";

		private static readonly string USER_PREFIX = "droiotp_";

		// 当前登陆账号
		private static TaltatroUser mCurrentUser = null;

		private static bool autoAnonymousUser = true;
		
		/// <summary>
		/// Used both to encrypt and to decrypt the user file. A file written with a different key
		/// fails to load, and getCurrentUser then returns null because the file exists.
		/// </summary>
		private static readonly byte[] KEY = new byte[] {(byte)0x42, (byte)0x66, (byte)0x1B, (byte)0x3A, (byte)0x1B, (byte)0x74, (byte)0x77, (byte)0x58};

		/// <summary>
		/// Gets or sets the user unique identifier.
		/// </summary>
		/// <value>The user identifier.</value>
		[TaltatroExpose]
		public string UserId { get; set; }
		/// <summary>
		/// Gets or sets the email of TaltatroUser.
		/// </summary>
		/// <value>The email.</value>
		[TaltatroExpose]
		public string Email { get; set; }

		/// <summary>
		/// Gets or sets the phone number of TaltatroUser.
		/// </summary>
		/// <value>The phone number.</value>
		[TaltatroExpose]
		public string PhoneNum { get; set; }

		[TaltatroExpose]
		public bool EmailVerified {get; internal set;}

		[TaltatroExpose]
		public bool PhoneNumVerified {get; internal set;}

		/// <summary>
		/// Gets or sets the AuthData of the TaltatroUser object.
		/// </summary>
		/// <value>The auth data.</value>
		[TaltatroExpose]
		public Dictionary<string, object> AuthData{ get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="FenriRix.TaltatroUser"/> is enabled.
		/// </summary>
		/// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
		[TaltatroExpose]
		public bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets the password.
		/// </summary>
		/// <value>The password.</value>
		public String Password { get; set; }
	}
}
