/*
 * Builds the relative URL paths of a REST API by joining fixed segments, and names the HTTP
 * methods used with them. Static readonly fields initialize in textual order, so the private roots
 * declared first are already set when the public paths that join them are built. If a root were
 * moved below a path that uses it, that segment would drop out of the path, because joining a null
 * string adds nothing.
 */
using UnityEngine;
using FenriRix;

namespace FenriRix
{
public class TaltatroRESTfulAPIDefinition
{
	public TaltatroRESTfulAPIDefinition(){}
	/// <summary>
	/// The version sits after each root, so CRUD becomes "/taltatro/objects/v2".
	/// </summary>
	private static readonly string API_VERSION = "/v2";
	private static readonly string PREFIX = "/taltatro";
	private static readonly string DROIOBJECT = PREFIX + "/objects";
	private static readonly string USERSROOT = PREFIX + "/users";
	/// <summary>
	/// Unlike the other roots, this one has no PREFIX, so USER_LOGIN is "/droiusers/v2/login".
	/// </summary>
	private static readonly string USERSAUTHROOT = "/droiusers";
	private static readonly string GROUPROOT = PREFIX + "/groups";
	/// <summary>
	/// This spells out the prefix itself, so changing PREFIX does not move these paths.
	/// </summary>
	private static readonly string DROIAPPS = "/taltatro/apps";


	//object URL 
	public static readonly string CRUD = DROIOBJECT + API_VERSION;

	//user URL 
	public static readonly string USER_SIGNUP = USERSAUTHROOT + API_VERSION + "/signup";
	public static readonly string USER_LOGIN = USERSAUTHROOT + API_VERSION + "/login";
	public static readonly string USER_LOGOUT = USERSAUTHROOT + API_VERSION + "/logout";
	public static readonly string USER_VALIDATE_SMS = USERSAUTHROOT + API_VERSION + "/sms";
	public static readonly string USER_VALIDATE_SMS_CHECK = USERSAUTHROOT + API_VERSION + "/validate/sms";
	public static readonly string USER_VALIDATE_EMAIL = USERSAUTHROOT + API_VERSION + "/email";
	public static readonly string USER_CHANGE_PWD = USERSAUTHROOT + API_VERSION + "/password";
	/// <summary>
	/// The same two segments are used here and on the next line, in reverse order.
	/// </summary>
	public static readonly string USER_RESET_PWD = USERSAUTHROOT + API_VERSION + "/otp/password";
	public static readonly string USER_CONFIRM_RESET_PWD = USERSAUTHROOT + API_VERSION + "/password/otp";
	public static readonly string USER_REQUEST_LOGIN_OTP = USERSAUTHROOT + API_VERSION + "/otp/login";
	public static readonly string USERS = USERSROOT + API_VERSION;

	//group URL
	public static readonly string GROUPS = GROUPROOT + API_VERSION;

	//cloudcache URL 
	public static readonly string DROICLOUDCACHE = PREFIX  + "/cloudcache"+ API_VERSION;

	/// <summary>
	/// This path uses none of the roots above.
	/// </summary>
	public static readonly string FILE_SERVICE = "/droifu" + API_VERSION + "/file";

	public static readonly string APP_GET_PREFERNCE = DROIAPPS + API_VERSION + "/preference";
	//NETWORK META
	public static readonly string GET = "GET";
	public static readonly string POST = "POST";
	public static readonly string PUT = "PUT";
	public static readonly string DELETE = "DELETE";
	public static readonly string PATCH = "PATCH";
}
}
