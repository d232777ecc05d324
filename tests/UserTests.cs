/*
 * Drives account flows against the Cloud test server: sign-up, login by password, by coroutine, as
 * an anonymous user and by one-time password, plus logout, password change and reset, contact
 * validation, deletion and disabled accounts. Blocking SDK calls go through UnityMain.Sync and
 * coroutines through UnityMain.RunCoroutine, so the main thread keeps running frames meanwhile.
 * Tests make fresh user ids with NewId, and most log their user out at the end. The constructor
 * also logs out any leftover non-anonymous user, so no test inherits a real user's session. Pins
 * are read back from the server's Outbox by LastPin.
 */
using System;
using System.Linq;
using System.Reflection;
using FenriRix;
using Xunit;

public class UserTests
{
	/// <summary>
	/// An anonymous current user is left in place; only a real user is logged out. The lambda
	/// returns null when there is nothing to log out, just to give Sync a value.
	/// </summary>
	public UserTests()
	{
		Cloud.Start();
		UnityMain.Sync(() => {
			TaltatroUser current = TaltatroUser.getCurrentUser();
			return current != null && !current.isAnonymous() ? current.logout() : null;
		});
	}

	static string NewId(string name)
	{
		// Appends the first 8 hex digits of a new GUID, for example "alice" plus "3f2a9c1b" gives
		// "alice3f2a9c1b", so runs against the same server don't collide on ids.
		return name + Guid.NewGuid().ToString("N").Substring(0, 8);
	}

	static TaltatroUser SignUp(string userId, string password)
	{
		TaltatroUser current = UnityMain.Sync(() => TaltatroUser.getCurrentUser());
		// Any logged-in user is logged out first, so the sign-up is not made while another user
		// holds the session.
		if (current != null && current.isLoggedIn())
			Assert.True(UnityMain.Sync(() => current.logout()).isOk());
		TaltatroUser user = new TaltatroUser { UserId = userId, Password = password };
		TaltatroError error = UnityMain.Sync(() => user.signUp());
		Assert.True(error.isOk(), error.ToString());
		return user;
	}

	static TaltatroUser Login(string userId, string password, TaltatroError error)
	{
		return UnityMain.Sync(() => TaltatroUser.login(userId, password, error));
	}

	static string LastPin(string contact)
	{
		// Takes the newest Outbox message ending in " to " plus the contact and returns its second
		// space-separated word, so a message "A B to C" yields "B".
		string sent = Cloud.Server.Outbox.Last(m => m.EndsWith(" to " + contact));
		return sent.Split(' ')[1];
	}

	static void Restart()
	{
		// Clearing the static mCurrentUser means the next getCurrentUser cannot hand back the
		// cached object and has to rebuild the user.
		typeof(TaltatroUser).GetField("mCurrentUser", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
	}

	[Fact]
	public void AUserSignsUpLogsOutFailsAWrongPasswordLogsInAndLogsOut()
	{
		string alice = NewId("alice");
		TaltatroUser user = SignUp(alice, "secret1");
		Assert.True(user.isLoggedIn());
		Assert.False(user.isAnonymous());
		bool loggedOut = false;
		// OnMain keeps running frames until the background logout's callback reports success.
		UnityMain.OnMain(() => user.logoutInBackground((ok, error) => loggedOut = ok), () => loggedOut);
		Assert.NotSame(user, UnityMain.Sync(() => TaltatroUser.getCurrentUser()));

		TaltatroError wrong = new TaltatroError();
		// A wrong password must return no user and set the specific error code.
		Assert.Null(Login(alice, "secret2", wrong));
		Assert.Equal(TaltatroError.USER_PASSWORD_INCORRECT, wrong.Code);

		TaltatroUser back = null;
		UnityMain.RunCoroutine(TaltatroUser.loginCoroutine(alice, "secret1", (u, error) => back = u));
		Assert.Equal(user.ObjectId, back.ObjectId);
		Assert.Same(back, TaltatroUser.getCurrentUser());

		TaltatroError twice = new TaltatroError();
		// A second login while a user is logged in must be refused.
		Assert.Null(Login(alice, "secret1", twice));
		Assert.Equal(TaltatroError.ALREADY_LOGIN_A_USER, twice.Code);
		Assert.True(UnityMain.Sync(() => back.logout()).isOk());
	}

	[Fact]
	public void AnAnonymousUserIsUpgradedToARealUserAndKeepsItsObjectId()
	{
		TaltatroUser anonymous = null;
		UnityMain.RunCoroutine(TaltatroUser.loginWithAnonymousCoroutine((u, error) => anonymous = u));
		Assert.True(anonymous.isAnonymous());
		Assert.True(anonymous.isLoggedIn());
		string objectId = anonymous.ObjectId;

		string bob = NewId("bob");
		anonymous.UserId = bob;
		anonymous.Password = "pass1";
		// Signing up an anonymous user upgrades it in place; the later login must find the same
		// ObjectId.
		TaltatroError upgraded = UnityMain.Sync(() => anonymous.signUp());
		Assert.True(upgraded.isOk(), upgraded.ToString());
		Assert.False(anonymous.isAnonymous());
		Assert.True(UnityMain.Sync(() => anonymous.logout()).isOk());

		TaltatroError error = new TaltatroError();
		Assert.Equal(objectId, Login(bob, "pass1", error).ObjectId);
		Assert.True(UnityMain.Sync(() => TaltatroUser.getCurrentUser().logout()).isOk());
	}

	[Fact]
	public void TheLoggedInUserIsReadBackFromItsFileAfterARestart()
	{
		string carol = NewId("carol");
		TaltatroUser user = SignUp(carol, "pw");
		Restart();
		TaltatroUser back = TaltatroUser.getCurrentUser<TaltatroUser>();
		Assert.NotSame(user, back);
		// Comparing tuples checks the ObjectId and the UserId in one assertion.
		Assert.Equal((user.ObjectId, carol), (back.ObjectId, back.UserId));
		Assert.True(back.isLoggedIn());
		// The session token must survive the rebuild as well.
		Assert.Equal(user.getSessionToken(), back.getSessionToken());
		Assert.True(UnityMain.Sync(() => back.logout()).isOk());
	}

	[Fact]
	public void PasswordsContactsAndOneTimePasswordsGoThroughTheSignInService()
	{
		string dave = NewId("dave");
		TaltatroUser user = SignUp(dave, "old");
		bool changed = false;
		UnityMain.RunCoroutine(user.changePasswordCoroutine("old", "new", (ok, error) => changed = ok));
		Assert.True(changed);

		user.Email = dave + "@example.com";
		user.PhoneNum = "555" + dave;
		Assert.True(UnityMain.Sync(() => user.save()).isOk());
		Assert.True(UnityMain.Sync(() => user.validateEmail()).isOk());
		Assert.True(UnityMain.Sync(() => user.validatePhoneNumber()).isOk());
		// Picks a pin that cannot match the last one sent: "111111" if that pin was "000000",
		// otherwise "000000".
		Assert.Equal(TaltatroUser.USER_PIN_CODE_ERROR, UnityMain.Sync(() => user.confirmPhoneNumberPinCode("000000" == LastPin(user.PhoneNum) ? "111111" : "000000")).Code);
		Assert.True(UnityMain.Sync(() => user.confirmPhoneNumberPinCode(LastPin(user.PhoneNum))).isOk());
		// After the refresh, both the email and the phone number are expected to read as verified.
		Assert.True(UnityMain.Sync(() => user.refreshValidationStatus()));
		Assert.True(user.isEmailVerified());
		Assert.True(user.isPhoneNumVerified());
		// Asking to validate an already verified contact must return this code rather than
		// succeed.
		Assert.Equal(TaltatroError.USER_CONTACT_HAD_VERIFIED, UnityMain.Sync(() => user.validateEmail()).Code);
		Assert.True(UnityMain.Sync(() => user.logout()).isOk());

		Assert.True(UnityMain.Sync(() => TaltatroUser.resetPassword(dave, TaltatroUser.ResetType.EMAIL)).isOk());
		Assert.True(UnityMain.Sync(() => TaltatroUser.confirmResetPassword(dave, LastPin(user.Email), "reset")).isOk());
		TaltatroError error = new TaltatroError();
		Assert.NotNull(Login(dave, "reset", error));
		Assert.True(UnityMain.Sync(() => TaltatroUser.getCurrentUser().logout()).isOk());

		// An OTP for an existing user ties the user id to the email, and the login must land on
		// the same account.
		Assert.True(UnityMain.Sync(() => TaltatroUser.requestOTP(dave, user.Email, TaltatroUser.OtpType.EMAIL)).isOk());
		TaltatroUser byOtp = UnityMain.Sync(() => TaltatroUser.loginOTP(dave, user.Email, TaltatroUser.OtpType.EMAIL, LastPin(user.Email), error));
		Assert.True(error.isOk(), error.ToString());
		Assert.Equal(user.ObjectId, byOtp.ObjectId);
		Assert.True(UnityMain.Sync(() => byOtp.logout()).isOk());

		string mail = NewId("new") + "@example.com";
		// Without a user id, an OTP login for an unknown mail must create an account carrying that
		// email.
		Assert.True(UnityMain.Sync(() => TaltatroUser.requestOTP(mail, TaltatroUser.OtpType.EMAIL)).isOk());
		TaltatroUser created = UnityMain.Sync(() => TaltatroUser.loginOTP(mail, TaltatroUser.OtpType.EMAIL, LastPin(mail), error));
		Assert.True(error.isOk(), error.ToString());
		Assert.Equal(mail, created.Email);
		Assert.True(UnityMain.Sync(() => created.logout()).isOk());
	}

	[Fact]
	public void AUserDeletesItselfAndCanNoLongerLogIn()
	{
		string erin = NewId("erin");
		TaltatroUser user = SignUp(erin, "pw");
		bool deleted = false;
		UnityMain.RunCoroutine(user.deleteCoroutine((ok, error) => deleted = ok));
		Assert.True(deleted);
		TaltatroError error = new TaltatroError();
		Assert.Null(Login(erin, "pw", error));
		Assert.Equal(TaltatroError.USER_NOT_EXISTS, error.Code);
	}

	[Fact]
	public void LoginRefusesEmptyPasswordsUnknownAndDisabledUsers()
	{
		TaltatroError error = new TaltatroError();
		// The same error object is reused, and each failing call must overwrite its Code.
		Assert.Null(Login("nobody", "", error));
		Assert.Equal(TaltatroError.INVALID_PARAMETER, error.Code);
		Assert.Null(Login(NewId("nobody"), "pw", error));
		Assert.Equal(TaltatroError.USER_NOT_EXISTS, error.Code);

		string frank = NewId("frank");
		TaltatroUser user = SignUp(frank, "pw");
		// The account is disabled and saved while logged in, then logged out, so the next login
		// meets the disabled state.
		user.Enabled = false;
		Assert.True(UnityMain.Sync(() => user.save()).isOk());
		Assert.True(UnityMain.Sync(() => user.logout()).isOk());
		Assert.Null(Login(frank, "pw", error));
		Assert.Equal(TaltatroError.USER_DISABLE, error.Code);
	}

	[Fact]
	public void WithoutAutomaticAnonymousUsersNoUserIsMadeAndCloudWritesAreRefused()
	{
		// The switch is global, so the finally block turns it back on for the other tests.
		TaltatroUser.setAutoAnonymousUser(false);
		try {
			TaltatroUser current = UnityMain.Sync(() => TaltatroUser.getCurrentUser());
			if (current != null)
				UnityMain.Sync(() => current.logout());
			Assert.Null(UnityMain.Sync(() => TaltatroUser.getCurrentUser()));
			// With no current user, a cloud save must be refused.
			Assert.False(UnityMain.Sync(() => new Hand { Player = "nobody" }.save()).isOk());
		} finally {
			TaltatroUser.setAutoAnonymousUser(true);
		}
	}
}
