/*
 * Runs groups, group permissions, server preferences and the cloud key cache against a live
 * server, with an anonymous login before each test. Group tests use Guid-suffixed names so no
 * group from an earlier run matches, then check membership in both directions. Cache tests check
 * the key and value limits by pointing the client at an empty URL: a call that passes the checks
 * fails with SERVER_NOT_REACHABLE, one that doesn't fails with INVALID_PARAMETER.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenriRix;
using Xunit;

public class GroupPreferenceCacheTests
{
	public GroupPreferenceCacheTests()
	{
		Cloud.Start();
		UnityMain.Sync(() => TaltatroUser.loginWithAnonymous(new TaltatroError()));
	}

	[Fact]
	public void AGroupOfUsersAndASubGroupIsSavedFetchedByNameAndListedAsParent()
	{
		// The Guid in N format adds 32 hex digits without hyphens, giving a fresh name on every
		// run.
		string name = "table" + Guid.NewGuid().ToString("N");
		TaltatroGroup sub = new TaltatroGroup(name + "-sub");
		// The sub-group is saved first so it has an ObjectId the parent can list.
		Assert.True(UnityMain.Sync(() => sub.save()).isOk());
		TaltatroGroup group = new TaltatroGroup(name);
		Assert.True(group.addUser("u1"));
		// addUser reports false for a member already present, so u1 is listed only once.
		Assert.False(group.addUser("u1"));
		group.addUser("u2");
		group.addUser("u3");
		// u3 is added and then removed, so only u1 and u2 reach the server, in that order.
		group.removeUser("u3");
		group.addGroup(sub.ObjectId);
		Assert.True(UnityMain.Sync(() => group.save()).isOk());

		// A new group with the same name is loaded through fetchRelation by name and must come
		// back with the saved ObjectId and both lists.
		TaltatroGroup fetched = new TaltatroGroup(name);
		bool ok = false;
		UnityMain.RunCoroutine(fetched.fetchRelationCoroutine((res, error) => ok = res));
		Assert.True(ok);
		Assert.True(fetched.isReady());
		Assert.Equal(group.ObjectId, fetched.ObjectId);
		Assert.Equal(new[] { "u1", "u2" }, fetched.getUserIdList());
		Assert.Equal(new[] { sub.ObjectId }, fetched.getGroupIdList());

		TaltatroError listed = new TaltatroError();
		// These lookups go the other way, from a member user or a sub-group's ObjectId to the
		// groups that contain it; one error object serves both calls.
		Assert.Equal(new[] { group.ObjectId }, UnityMain.Sync(() => TaltatroGroup.getGroupIdsByUserObjectId("u2", listed)));
		Assert.Equal(new[] { group.ObjectId }, UnityMain.Sync(() => TaltatroGroup.getGroupIdsByGroupObjectId(sub.ObjectId, listed)));
		Assert.True(listed.isOk());
		// Fetching a name that was never saved fails.
		Assert.False(UnityMain.Sync(() => new TaltatroGroup(name + "-none").fetchRelation()).isOk());
	}

	[Fact]
	public void AGroupNamedInAnObjectsPermissionLetsItsMembersReadAndWriteIt()
	{
		string memberId, outsiderId;
		// OtherUser returns a token for a further user and puts that user's ObjectId in the out
		// parameter.
		string member = Cloud.OtherUser(out memberId);
		string outsider = Cloud.OtherUser(out outsiderId);
		TaltatroGroup group = new TaltatroGroup("players" + Guid.NewGuid().ToString("N"));
		group.addUser(memberId);
		Assert.True(UnityMain.Sync(() => group.save()).isOk());
		Hand hand = new Hand { Player = "grouped", Points = 1 };
		hand.Permission = new TaltatroPermission();
		// Read and write are granted to the group alone, so users outside it get neither.
		hand.Permission.setGroupReadPermission(group.ObjectId, true);
		hand.Permission.setGroupWritePermission(group.ObjectId, true);
		Assert.True(UnityMain.Sync(() => hand.save()).isOk());

		string where = "/taltatro/objects/v2/Hand?where=" + Uri.EscapeDataString("{\"_Id\":{\"$eq\":\"" + hand.ObjectId + "\"}}");
		Assert.Single(Cloud.Call("GET", where, token: member)["Result"].AsArray());
		// An outsider's query returns an empty result rather than an error.
		Assert.Empty(Cloud.Call("GET", where, token: outsider)["Result"].AsArray());
		string inc = "{\"$inc\":{\"Points\":1}}";
		// The member's increment succeeds with code 0; the outsider's is refused with
		// USER_NOT_AUTHORIZED.
		Assert.Equal(0, Cloud.Call("PATCH", "/taltatro/objects/v2/Hand/" + hand.ObjectId, inc, member)["Code"].GetValue<int>());
		Assert.Equal(TaltatroError.USER_NOT_AUTHORIZED, Cloud.Call("PATCH", "/taltatro/objects/v2/Hand/" + hand.ObjectId, inc, outsider)["Code"].GetValue<int>());
	}

	[Fact]
	public void PreferencesAreFetchedKeptAndReadByType()
	{
		bool refreshed = false;
		UnityMain.RunCoroutine(TaltatroPreference.instance().refreshCoroutine((ok, error) => refreshed = ok));
		Assert.True(refreshed);
		TaltatroError error = new TaltatroError();
		TaltatroPreference preference = TaltatroPreference.instance();
		// These values have to be present in the server's preferences; one error object is shared,
		// so the isOk check below covers all four reads.
		Assert.Equal(5, preference.getInt("maxLevel", 0, error));
		Assert.Equal(1.5, preference.getDouble("bonusRate", 0, error));
		Assert.True(preference.getBoolean("dailyBonus", false, error));
		Assert.Equal("Welcome to the table", preference.getString("welcome", error));
		Assert.True(error.isOk());
		// The refresh also stores the preferences under KEY_PREFERENCE in the persisted settings.
		Assert.Equal(5, TaltatroPersistSettings.instance().getJsonObject(TaltatroPersistSettings.KEY_PREFERENCE).getInt("maxLevel"));

		// A missing key returns the given default and sets INVALID_PARAMETER; reading the string
		// welcome as a boolean returns the default false and sets ERROR.
		Assert.Equal(7, preference.getInt("missing", 7, error));
		Assert.Equal(TaltatroError.INVALID_PARAMETER, error.Code);
		Assert.False(preference.getBoolean("welcome", false, error));
		Assert.Equal(TaltatroError.ERROR, error.Code);
	}

	[Fact]
	public void ACacheKeyIsSetReadAndRemoved()
	{
		// The key is 25 characters, inside the 32 limit, and ends in a space, &, / and ?, so it
		// must survive escaping in the request.
		string key = "k" + Guid.NewGuid().ToString("N").Substring(0, 20) + " &/?";
		Assert.True(UnityMain.Sync(() => TaltatroCloudCache.set(key, "{\"chips\": 500}")).isOk());
		string value = null;
		UnityMain.RunCoroutine(TaltatroCloudCache.getCoroutine(key, (v, error) => value = v));
		Assert.Equal("{\"chips\": 500}", value);
		bool removed = false;
		UnityMain.OnMain(() => TaltatroCloudCache.removeInBackground(key, (ok, error) => removed = ok), () => removed);
		TaltatroError gone = new TaltatroError();
		// After removal, get returns an empty string and a failed error.
		Assert.Equal("", UnityMain.Sync(() => TaltatroCloudCache.get(key, gone)));
		Assert.False(gone.isOk());
	}

	[Fact]
	public void CacheKeysAndValuesPastTheirLimitsAreRefusedBeforeAnyRequest()
	{
		// With an empty URL no request can succeed, so an INVALID_PARAMETER result shows the limit
		// was checked before sending.
		Cloud.PointAt("");
		try {
			// A 33-character key or a 1025-character value is refused at once, without Sync; 32
			// and 1024 pass the checks and reach the request, which fails with
			// SERVER_NOT_REACHABLE.
			Assert.Equal(TaltatroError.INVALID_PARAMETER, TaltatroCloudCache.set(new string('k', 33), "v").Code);
			Assert.Equal(TaltatroError.INVALID_PARAMETER, TaltatroCloudCache.set("key", new string('v', 1025)).Code);
			Assert.Equal(TaltatroError.SERVER_NOT_REACHABLE, UnityMain.Sync(() => TaltatroCloudCache.set(new string('k', 32), new string('v', 1024))).Code);
			List<int> codes = new List<int>();
			// The coroutine forms report an empty key, an over-long key and an empty key to remove
			// with the same code.
			UnityMain.RunCoroutine(TaltatroCloudCache.getCoroutine("", (v, error) => codes.Add(error.Code)));
			UnityMain.RunCoroutine(TaltatroCloudCache.setCoroutine(new string('k', 33), "v", (ok, error) => codes.Add(error.Code)));
			UnityMain.RunCoroutine(TaltatroCloudCache.removeCoroutine("", (ok, error) => codes.Add(error.Code)));
			Assert.Equal(new[] { TaltatroError.INVALID_PARAMETER, TaltatroError.INVALID_PARAMETER, TaltatroError.INVALID_PARAMETER }, codes);
		} finally {
			// Restores the real server URL even when an assert fails, so later tests can reach it.
			Cloud.PointAt(Cloud.Url);
		}
	}
}
