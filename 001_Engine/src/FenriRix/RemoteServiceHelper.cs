using System;
using SimpleJson;

namespace FenriRix
{
	/// <summary>
	/// Calls the server's services (PROTOCOL.md) through TaltatroHttp.
	/// </summary>
	class RemoteServiceHelper
	{
		/// <summary>
		/// Calls a resource with the current user's session token; returns the reply's body, or null with the error set.
		/// </summary>
		public static string callServer(string resource, string method, string data, TaltatroError error, int timeout)
		{
			// The token is read from TaltatroUser.getToken() at call time, so each call goes out
			// as whichever user is current then.
			return callServer(resource, method, data, TaltatroUser.getToken(), error, timeout);
		}

		/// <summary>
		/// Only transport failures are reported here; the body is returned as text, unparsed, and a
		/// null return always comes with error set.
		/// </summary>
		private static string callServer(string resource, string method, string data, string sessionToken, TaltatroError error, int timeout)
		{
			// Replaced locally so the steps below can write to it; a caller that passes null sees
			// only the null return.
			if (error == null)
				error = new TaltatroError();
			TaltatroHttpRequest request = new TaltatroHttpRequest();
			TaltatroHttpRequest.requestWithService(ref request, resource, data, method);
			TaltatroHttpResponse response = TaltatroHttp.instance().send(request, sessionToken, timeout);
			// Only response.ErrorCode decides failure here; the Code inside a json body is left to
			// callJson.
			if (response.ErrorCode != TaltatroError.OK) {
				error.Code = response.ErrorCode;
				error.AppendedMessage = string.Format("{0} {1} failed, HTTP status {2}", method, resource, response.StatusCode);
				return null;
			}
			// Both fields are reset so an error object reused after a failed call reads OK again.
			error.Code = TaltatroError.OK;
			error.AppendedMessage = null;
			return response.Data;
		}

		/// <summary>
		/// Calls a resource and returns its reply as json; the error takes the reply's Code.
		/// </summary>
		public static JsonObject callServerWithJsonBack(string resource, string method, string data, TaltatroError error, int timeout)
		{
			return callJson(resource, method, data, TaltatroUser.getToken(), error, timeout, true);
		}

		/// <summary>
		/// Parses the reply as a json object. With codeIsError the body's Code and Ticket go into
		/// error but the reply is still returned; without it error stays OK and callers read Code
		/// themselves.
		/// </summary>
		private static JsonObject callJson(string resource, string method, string data, string sessionToken, TaltatroError error, int timeout, bool codeIsError)
		{
			// A replacement made inside callServer is not seen here, so this method needs its own
			// object for the isOk check.
			if (error == null)
				error = new TaltatroError();
			string ret = callServer(resource, method, data, sessionToken, error, timeout);
			if (!error.isOk())
				return null;
			object json;
			// A json array or a bare value also fails here, since callers read fields from a
			// JsonObject.
			if (!SimpleJson.SimpleJson.TryDeserializeObject(ret, out json) || !(json is JsonObject)) {
				error.Code = TaltatroError.ERROR;
				error.AppendedMessage = "The reply is not a json object.";
				return null;
			}
			JsonObject reply = (JsonObject)json;
			int code = reply.getInt("Code");
			if (codeIsError && code != TaltatroError.OK) {
				error.Code = code;
				error.Ticket = reply.getString("Ticket");
				error.AppendedMessage = "Ticket: " + error.Ticket;
			}
			return reply;
		}

		/// <summary>
		/// Adds the amount to the field of a record on the server; returns the record after it.
		/// </summary>
		public static JsonObject callAtomicAPI(string tableName, string objectId, string field, int amount, TaltatroError error)
		{
			// For field "score" and amount 5 the body is {"$inc":{"score":5}}, sent as a PATCH to
			// CRUD/tableName/objectId.
			JsonObject inc = new JsonObject();
			inc.Add(field, amount);
			JsonObject body = new JsonObject();
			body.Add("$inc", inc);
			string resource = string.Format("{0}/{1}/{2}", TaltatroRESTfulAPIDefinition.CRUD, tableName, objectId);
			JsonObject reply = callServerWithJsonBack(resource, TaltatroRESTfulAPIDefinition.PATCH, body.ToString(), error, TaltatroDefinition.DEFAULT_TIMEOUT);
			// The error check is skipped when the caller passes null.
			if (reply == null || (error != null && !error.isOk()))
				return null;
			return reply.getJsonObject("Result");
		}

		/// <summary>
		/// Logs in without a session token. error reports only transport and parse failures; the
		/// server's Code is in the output, and token, expiry and user are set only when Code is OK
		/// and a Result exists.
		/// </summary>
		public static ServerLoginOutput login(ServerLoginBody body, TaltatroError error)
		{
			JsonObject reply = callJson(TaltatroRESTfulAPIDefinition.USER_LOGIN, TaltatroRESTfulAPIDefinition.POST, body.json.ToString(), null, error, TaltatroDefinition.DEFAULT_TIMEOUT, false);
			if (reply == null)
				return null;
			ServerLoginOutput output = new ServerLoginOutput();
			output.code = reply.getInt("Code");
			JsonObject result = reply.getJsonObject("Result");
			if (output.code == TaltatroError.OK && result != null) {
				output.token = result.getString("Token");
				// ExpireAt is read as an ISO 8601 string.
				output.expired = TaltatroDateUtils.fromIso8601(result.getString("ExpireAt"));
				output.data = result.getJsonObject("User");
			}
			return output;
		}

		public static ServerSignupOutput signup(ServerSignupBody body, TaltatroError error)
		{
			JsonObject reply = callJson(TaltatroRESTfulAPIDefinition.USER_SIGNUP, TaltatroRESTfulAPIDefinition.POST, body.json.ToString(), null, error, TaltatroDefinition.DEFAULT_TIMEOUT, false);
			if (reply == null)
				return null;
			ServerSignupOutput output = new ServerSignupOutput();
			output.code = reply.getInt("Code");
			output.ticket = reply.getString("Ticket");
			JsonObject result = reply.getJsonObject("Result");
			if (output.code == TaltatroError.OK && result != null) {
				output.token = result.getString("Token");
				output.expired = TaltatroDateUtils.fromIso8601(result.getString("ExpireAt"));
			}
			return output;
		}

		public static ServerLogoutOutput logout(ServerLogoutBody body, TaltatroError error)
		{
			// The token being ended is sent both in the body and as the request's session token.
			JsonObject reply = callJson(TaltatroRESTfulAPIDefinition.USER_LOGOUT, TaltatroRESTfulAPIDefinition.POST, body.json.ToString(), body.json.getString("Token"), error, TaltatroDefinition.DEFAULT_TIMEOUT, false);
			if (reply == null)
				return null;
			ServerLogoutOutput output = new ServerLogoutOutput();
			output.code = reply.getInt("Code");
			output.ticket = reply.getString("Ticket");
			return output;
		}

		public static RestfulOutput changePassword(string oldPassword, string newPassword, string sessionToken, TaltatroError error)
		{
			JsonObject body = new JsonObject();
			// Passwords are sent as lowercase SHA-256 strings, never as given; a null password is
			// hashed as an empty string.
			body.Add("OldPassword", EncryptHelper.sha256(oldPassword ?? "").ToLower());
			body.Add("NewPassword", EncryptHelper.sha256(newPassword ?? "").ToLower());
			return callRestful(TaltatroRESTfulAPIDefinition.USER_CHANGE_PWD, TaltatroRESTfulAPIDefinition.PUT, body.ToString(), sessionToken, error);
		}

		public static RestfulOutput validateEmail(string sessionToken, TaltatroError error)
		{
			return callRestful(TaltatroRESTfulAPIDefinition.USER_VALIDATE_EMAIL, TaltatroRESTfulAPIDefinition.POST, null, sessionToken, error);
		}

		public static RestfulOutput validatePhoneNum(string sessionToken, TaltatroError error)
		{
			return callRestful(TaltatroRESTfulAPIDefinition.USER_VALIDATE_SMS, TaltatroRESTfulAPIDefinition.POST, null, sessionToken, error);
		}

		public static RestfulOutput confirmPhoneNumPinCode(string sessionToken, string pinCode, TaltatroError error)
		{
			JsonObject body = new JsonObject();
			body.Add("PinCode", pinCode);
			return callRestful(TaltatroRESTfulAPIDefinition.USER_VALIDATE_SMS_CHECK, TaltatroRESTfulAPIDefinition.POST, body.ToString(), sessionToken, error);
		}

		/// <summary>
		/// Shared by the user calls that need only Code and Ticket back; null means a transport or
		/// parse failure.
		/// </summary>
		private static RestfulOutput callRestful(string resource, string method, string data, string sessionToken, TaltatroError error)
		{
			JsonObject reply = callJson(resource, method, data, sessionToken, error, TaltatroDefinition.DEFAULT_TIMEOUT, false);
			if (reply == null)
				return null;
			RestfulOutput output = new RestfulOutput();
			output.code = reply.getInt("Code");
			output.ticket = reply.getString("Ticket");
			return output;
		}

		public class ServerLoginBody
		{
			internal JsonObject json = new JsonObject();

			public ServerLoginBody(string userId, string password, string installationId)
			{
				json.Add("Type", "general");
				json.Add("UserId", userId);
				json.Add("Password", password);
				json.Add("InstallationId", installationId);
			}

			public ServerLoginBody(string installationId)
			{
				json.Add("Type", "anonymous");
				json.Add("InstallationId", installationId);
			}

			/// <summary>
			/// UserId comes from the given user and is null when user is null; ContactType is sent
			/// as the enum member's name.
			/// </summary>
			public ServerLoginBody(string code, string contact, TaltatroUser.OtpType type, JsonObject user, string installationId)
			{
				json.Add("Type", "otp");
				json.Add("UserId", user == null ? null : user.getString("UserId"));
				json.Add("Contact", contact);
				json.Add("ContactType", type.ToString());
				json.Add("Code", code);
				json.Add("User", user);
				json.Add("InstallationId", installationId);
			}
		}

		public class ServerSignupBody
		{
			internal JsonObject json = new JsonObject();

			/// <summary>
			/// InstallationId is read from TaltatroCore when the body is built.
			/// </summary>
			public ServerSignupBody(string type, JsonObject user)
			{
				json.Add("Type", type);
				json.Add("InstallationId", TaltatroCore.InstallationId);
				json.Add("User", user);
			}
		}

		public class ServerLogoutBody
		{
			internal JsonObject json = new JsonObject();

			public ServerLogoutBody(string token, string userObjectId)
			{
				json.Add("Token", token);
				json.Add("UserObjectId", userObjectId);
			}
		}

		public class RestfulOutput
		{
			public int code;
			public string ticket;
		}

		public class ServerLoginOutput
		{
			public int code;
			public string token;
			public DateTime expired;
			public JsonObject data;
		}

		public class ServerSignupOutput
		{
			public int code;
			public string token;
			public DateTime expired;
			public string ticket;
		}

		public class ServerLogoutOutput : RestfulOutput
		{
			public bool isSuccess()
			{
				return code == TaltatroError.OK;
			}
		}
	}
}
