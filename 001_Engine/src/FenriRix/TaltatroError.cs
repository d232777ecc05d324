/*
 * Represents the outcome of an SDK operation as an integer code, plus an optional ticket string
 * and optional extra text, and turns that into a readable message. A static table, built once in
 * the static constructor, maps known codes to base messages. ToString looks the code up in that
 * table, shows the raw number when there is no entry, then adds the ticket and extra text when
 * they are non-null. Instances are mutable: the properties and copy let a caller keep one object
 * and overwrite it with another result's state, and isOk tests for the success code.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenriRix
{
	public class TaltatroError
	{
		/// <summary>
		/// OK is zero and every other code below is nonzero, so success is a single integer
		/// comparison.
		/// </summary>
		public static readonly int OK								= 0;

		public static readonly int UNKNOWN_ERROR					= 1070000;
		public static readonly int ERROR							= 1070001;

		public static readonly int USER_NOT_EXISTS					= 1070002;
		public static readonly int USER_PASSWORD_INCORRECT			= 1070003;
		public static readonly int USER_ALREADY_EXISTS				= 1070004;

		public static readonly int NETWORK_NOT_AVAILABLE			= 1070005;
		public static readonly int USER_NOT_AUTHORIZED				= 1070006;
		public static readonly int SERVER_NOT_REACHABLE				= 1070007;
		public static readonly int HTTP_SERVER_ERROR				= 1070008;
		public static readonly int SERVICE_NOT_ALLOWED              = 1070009;
		public static readonly int SERVICE_NOT_FOUND				= 1070010;
		public static readonly int INTERNAL_SERVER_ERROR			= 1070011;
		public static readonly int INVALID_PARAMETER				= 1070012;

		public static readonly int USER_DISABLE						= 1070014;

		public static readonly int EXCEED_MAX_SIZE					= 1070015;
		public static readonly int FILE_NOT_READY					= 10700016;
		public static readonly int CORE_NOT_INITIALIZED				= 1070017;
		public static readonly int USER_CANCELED					= 1070018;

		public static readonly int BANDWIDTH_LIMIT_EXCEED			= 1070019;

		public static readonly int APPLICATION_ID_UNCORRECTED		= 1070101;
		public static readonly int OPERATION_NOT_ALLOWED_IN_MAINTHREAD		= 1070102;
		public static readonly int NATIVE_PLUGIN_NOT_READY			= 1070103;

		public static readonly int TIME_UNCORRECTED					= 1070201;
		public static readonly int TIMEOUT							= 1070202;

		public static readonly int ALREADY_LOGIN_A_USER				= 1070301;

		public static readonly int USER_CONTACT_HAD_VERIFIED		= 1070302;
		public static readonly int USER_CONTACT_IS_EMPTY			= 1070303;

        public static readonly int USER_FUNC_NOT_ALLOWED                = 1070304;

        public static readonly int FIELD_FOR_ATOMIC_NOT_FOUND           = 1070401;
        public static readonly int OBJECT_IS_NOT_REGISTERED             = 1070402;

        public static readonly int READ_CACHE_FILE_FAILED               = 10700501;
        public static readonly int UPLOAD_FILE_FAILED                   = 1070502;

		/// <summary>
		/// Each field is volatile, so other threads read the latest written value of that field;
		/// the three are still written one at a time, not as a single unit.
		/// </summary>
		private volatile int    		code;
		private volatile string			ticket;
		private volatile string			appendedMessage;

		// Maps error code to error message
		private static Dictionary<int, string> 	messages;

		/// <summary>
		/// Runs once, before the first use of the class. Dictionary.Add throws on a duplicate key,
		/// so each code can appear here only once. Codes with no entry still format through the
		/// numeric fallback in ToString.
		/// </summary>
		static TaltatroError()
		{
			messages = new Dictionary<int, string>();
			messages.Add(OK, "OK");
			messages.Add(UNKNOWN_ERROR, "Unknown error");
			messages.Add(ERROR, "Error");
			messages.Add(CORE_NOT_INITIALIZED, "TaltatroBaaS SDK is not initialized");
			messages.Add(INVALID_PARAMETER, "Invalid parameters");
			messages.Add(NETWORK_NOT_AVAILABLE, "Network is not available");
			messages.Add(SERVER_NOT_REACHABLE, "Server is not reachable");
			messages.Add(HTTP_SERVER_ERROR, "Error happened in Server side");
            messages.Add(SERVICE_NOT_ALLOWED, "Service is not allowed");
            messages.Add(SERVICE_NOT_FOUND, "Service is not found");
			messages.Add(INTERNAL_SERVER_ERROR, "Internal server error");
            messages.Add(BANDWIDTH_LIMIT_EXCEED, "Bandwidth limit exceed");
			messages.Add(USER_NOT_EXISTS, "User is not exists");
			messages.Add(USER_ALREADY_EXISTS, "User is already exists");
			messages.Add(USER_PASSWORD_INCORRECT, "Password is not correct");
			messages.Add(USER_NOT_AUTHORIZED, "User is not authorized");
			messages.Add(USER_DISABLE, "User is in disable state");
			messages.Add(USER_CANCELED, "User is canceled");
			messages.Add(EXCEED_MAX_SIZE, "Exceed max size");
			messages.Add(FILE_NOT_READY, "File is not ready");
			messages.Add(APPLICATION_ID_UNCORRECTED, "Wrong ApplicationID");
			messages.Add(OPERATION_NOT_ALLOWED_IN_MAINTHREAD, "Not allowed to be called in main thread");
			messages.Add(NATIVE_PLUGIN_NOT_READY, "Related native plugin not ready");
			messages.Add(TIME_UNCORRECTED, "Local time is not correct");
			messages.Add(TIMEOUT, "Timeout on calling http service");
			messages.Add(ALREADY_LOGIN_A_USER, "Already login a user");
			messages.Add(USER_CONTACT_HAD_VERIFIED, "Contact had been verified");
			messages.Add(USER_CONTACT_IS_EMPTY, "Contact is empty");
            messages.Add(USER_FUNC_NOT_ALLOWED, "Not allowed function for this user type");
            messages.Add(READ_CACHE_FILE_FAILED, "Fail to read file cache");
		}

		/// <summary>
		/// A default instance means success, with no ticket and no extra text.
		/// </summary>
		public TaltatroError() : this(OK, null, null)
		{
		}

		public TaltatroError (int code) : this(code, null, null)
		{
		}

		public TaltatroError (int code, string appendedMessage) : this(code, appendedMessage, null)
		{
		}

		/// <summary>
		/// Every other constructor chains to this one; passing null for the ticket or the message
		/// leaves that part out of ToString.
		/// </summary>
		public TaltatroError (int code, string appendedMessage, string ticket)
		{
			this.code = code;
			this.appendedMessage = appendedMessage;
			this.ticket = ticket;
		}

        public int Code
        {
            get
            {
                return code;
            }
            set
            {
                code = value;
            }
        }

        public string AppendedMessage
        {
            get
            {
                return appendedMessage;
            }
            set
            {
                appendedMessage = value;
            }
        }

        public string Ticket
        {
            get
            {
                return ticket;
            }
            set
            {
                ticket = value;
            }
        }

		/// <summary>
		/// Only the code decides success; a ticket or extra text on an OK instance does not change
		/// the result.
		/// </summary>
		public bool isOk()
		{
			return code == OK;
		}

		/// <summary>
		/// A null argument leaves this instance unchanged. Otherwise all three fields are
		/// overwritten, so one shared error object can be refilled from another result.
		/// </summary>
		public void copy(TaltatroError error)
		{
			if (error == null)
				return;
			code = error.code;
			appendedMessage = error.appendedMessage;
			ticket = error.ticket;
		}

		/// <summary>
		/// For example, code 1070007 with ticket "abc" and extra text "retry" gives "Server is not
		/// reachable Ticket: abc retry". A code with no table entry, such as 1070401, gives "Error
		/// code: 1070401".
		/// </summary>
		public override string ToString()
		{
			string baseStr;
			if (!messages.TryGetValue(code, out baseStr))
				baseStr = string.Format("Error code: {0}", code);
			// The ticket always comes before the extra text. An empty, non-null ticket still adds
			// the " Ticket: " label.
			if (ticket != null)
				baseStr = baseStr + " Ticket: " + ticket;
			if (appendedMessage != null)
				baseStr = baseStr + " " + appendedMessage;
			return baseStr;
		}
	}
}
