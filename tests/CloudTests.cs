/*
 * End-to-end tests of the SDK against the in-process server. xUnit builds a new instance per test,
 * so the constructor makes sure the server is up first. Tests drive the SDK through UnityMain's
 * Sync, OnMain and RunCoroutine helpers and cross-check the stored data with raw HTTP calls from
 * Cloud. All tests share one server and its data, so most tag their rows with a player name built
 * from a fresh GUID and filter on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FenriRix;
using Xunit;

public class CloudTests
{
	public CloudTests()
	{
		Cloud.Start();
	}

	/// <summary>
	/// The fixed UTC time is compared after ToUniversalTime on read-back, so the kind of the
	/// returned value does not matter.
	/// </summary>
	static Hand NewHand(string player, int points)
	{
		return new Hand { Player = player, Points = points, Ratio = 0.5, Won = true, PlayedAt = new DateTime(2026, 12, 1, 20, 30, 0, DateTimeKind.Utc),
			Cards = new List<string> { "ace", "king" }, Bets = new List<int> { 5, 25, 100 }, Notes = new Dictionary<string, object> { { "table", "7" } } };
	}

	static List<Hand> Query(TaltatroQuery.Builder builder)
	{
		return UnityMain.Query<Hand>(builder);
	}

	/// <summary>
	/// Round-trips every exposed field kind, plus a nested Hand, a reference to a Table that is
	/// only saved through the hand, a dynamic field added by put, and a map key starting with an
	/// underscore that must come back as plain data.
	/// </summary>
	[Fact]
	public void AnObjectWithEveryKindOfFieldIsSavedQueriedIncrementedAndDeleted()
	{
		TaltatroObject table = TaltatroObject.create("Table");
		table.put("Name", "high stakes");
		Hand hand = NewHand("alice", 21);
		hand.Split = NewHand("alice", 10);
		hand.Table = new TaltatroReferenceObject { taltatroObject = table };
		hand.Notes["_DataType"] = "note";
		hand.put("Tip", 5);
		Assert.True(UnityMain.Sync(() => hand.save()).isOk());

		Hand back = Query(TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("_Id", hand.ObjectId))).Single();
		Assert.Equal(("alice", 21, 0.5, true), (back.Player, back.Points, back.Ratio, back.Won));
		Assert.Equal(hand.PlayedAt, back.PlayedAt.ToUniversalTime());
		Assert.Equal(new[] { "ace", "king" }, back.Cards);
		Assert.Equal(new[] { 5, 25, 100 }, back.Bets);
		Assert.Equal("7", back.Notes["table"]);
		Assert.Equal("note", back.Notes["_DataType"]);
		Assert.Equal(5, Convert.ToInt32(back.get("Tip")));
		Assert.Equal(10, back.Split.Points);
		Assert.Equal("high stakes", back.Table.taltatroObject.get("Name"));
		// Setting the referenced object to null must stick on the read-back copy.
		back.Table.taltatroObject = null;
		Assert.Null(back.Table.taltatroObject);

		// 21 + 4 = 25. The next line checks that the local field was updated, and the raw GET
		// after it confirms the stored value.
		Assert.True(UnityMain.Sync(() => hand.atomicAdd("Points", 4)).isOk());
		Assert.Equal(25, hand.Points);
		Assert.Equal(25, Cloud.Call("GET", "/taltatro/objects/v2/Hand?where=" + Uri.EscapeDataString("{\"_Id\":{\"$eq\":\"" + hand.ObjectId + "\"}}"))["Result"][0]["Points"].GetValue<int>());

		Assert.True(UnityMain.Sync(() => hand.delete()).isOk());
		Assert.Empty(Query(TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("_Id", hand.ObjectId))));
	}

	[Fact]
	public void ADynamicObjectIsSavedFetchedIncrementedAndDeletedFromAScript()
	{
		TaltatroObject score = TaltatroObject.create("Score");
		score.put("Player", "bob");
		score.put("Points", 3);
		List<string> steps = new List<string>();
		bool saved = false;
		// The save callback sets saved, and that flag is OnMain's second argument, so the
		// coroutines below run after the save has replied.
		UnityMain.OnMain(() => score.saveInBackground((ok, error) => { steps.Add("saved " + ok); saved = true; }), () => saved);
		UnityMain.RunCoroutine(score.atomicAddCoroutine("Points", 2, (ok, error) => steps.Add("added " + ok)));
		// Zeroing the local copy proves fetch reads the server. The server stored 3 + 2 = 5, so
		// the fetch step must report 5, not 0.
		score.put("Points", 0);
		UnityMain.RunCoroutine(score.fetchCoroutine((ok, error) => steps.Add("fetched " + ok + " " + score.get("Points"))));
		UnityMain.RunCoroutine(score.deleteCoroutine((ok, error) => steps.Add("deleted " + ok)));
		Assert.Equal(new[] { "saved True", "added True", "fetched True 5", "deleted True" }, steps);
	}

	[Fact]
	public void QueriesFilterOrderPageCountUpdateAndDeleteOnTheServer()
	{
		string player = "q" + Guid.NewGuid().ToString("N");
		// Saves points 10, 20, 30, 40 and 50 for this test's player only.
		for (int i = 1; i <= 5; i++)
			Assert.True(UnityMain.Sync(() => NewHand(player, i * 10).save()).isOk());
		Func<TaltatroQuery.Builder> mine = () => TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("Player", player).and(TaltatroCondition.gt("Points", 10)));

		// Points > 10 leaves 20 to 50. Descending order gives 50, 40, 30, 20, and offset 1 with
		// limit 2 keeps 40, 30.
		List<Hand> page = Query(mine().orderBy("Points", false).offset(1).limit(2));
		Assert.Equal(new[] { 40, 30 }, page.Select(h => h.Points));

		int count = -1;
		// Counts with the same filter and no paging, so the result is 4.
		UnityMain.RunCoroutine(mine().build().countCoroutine((n, error) => count = n));
		Assert.Equal(4, count);

		Assert.True(UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().update<Hand>().where(TaltatroCondition.eq("Player", player)).set("Won", false).build().run()).isOk());
		// inc with no amount adds 1 to each of this player's rows, turning 10 to 50 into 11 to 51.
		Assert.True(UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().update<Hand>().where(TaltatroCondition.eq("Player", player)).inc("Points").build().run()).isOk());
		List<Hand> all = Query(TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("Player", player)).orderBy("Points", true));
		Assert.Equal(new[] { 11, 21, 31, 41, 51 }, all.Select(h => h.Points));
		Assert.All(all, h => Assert.False(h.Won));

		// Points < 30 removes 11 and 21, leaving 31, 41 and 51.
		Assert.True(UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().delete<Hand>().where(TaltatroCondition.eq("Player", player).and(TaltatroCondition.lt("Points", 30))).build().run()).isOk());
		Assert.Equal(new[] { 31, 41, 51 }, Query(TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("Player", player)).orderBy("Points", true)).Select(h => h.Points));

		TaltatroError broken = new TaltatroError();
		// A condition with a null field must fail. runQuery reports the failure through the error
		// object it is given, and a delete using that condition must fail without removing any
		// row.
		UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("Player", "nobody").or(TaltatroCondition.eq(null, 1))).build().runQuery(broken));
		Assert.Equal(TaltatroError.ERROR, broken.Code);
		Assert.False(UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().delete<Hand>().where(TaltatroCondition.eq(null, 1)).build().run()).isOk());
		Assert.Equal(3, Query(TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("Player", player))).Count);
	}

	/// <summary>
	/// Checks per-object permissions from both sides: this installation's user and a second
	/// anonymous user signed up over raw HTTP.
	/// </summary>
	[Fact]
	public void AnObjectIsReadAndWrittenOnlyAsItsPermissionAllows()
	{
		string otherId;
		string other = Cloud.OtherUser(out otherId);
		TaltatroUser me = UnityMain.Sync(() => TaltatroUser.getCurrentUser());
		Hand secret = NewHand("secret", 1);
		secret.Permission = new TaltatroPermission();
		secret.Permission.setUserReadPermission(me == null ? "" : me.ObjectId, true);
		secret.Permission.setUserWritePermission(otherId, true);
		Assert.True(UnityMain.Sync(() => secret.save()).isOk());
		Assert.Single(Query(TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("_Id", secret.ObjectId))));
		string path = "/taltatro/objects/v2/Hand";
		string where = "?where=" + Uri.EscapeDataString("{\"_Id\":{\"$eq\":\"" + secret.ObjectId + "\"}}");
		// Without read permission, the other user's query returns no rows.
		Assert.Empty(Cloud.Call("GET", path + where, token: other)["Result"].AsArray());
		// Write permission alone lets the other user's raw increment succeed with code 0.
		Assert.Equal(0, Cloud.Call("PATCH", path + "/" + secret.ObjectId, "{\"$inc\":{\"Points\":1}}", other)["Code"].GetValue<int>());
		string foreign = Guid.NewGuid().ToString("N");
		// The other user creates its own object over raw HTTP. Updating that object through this
		// user's SDK must be refused.
		Assert.Equal(0, Cloud.Call("PUT", path + "/" + foreign, "{\"_Id\":\"" + foreign + "\",\"_ClassName\":\"Hand\",\"Points\":1,\"_ACL\":{\"pr\":true}}", other)["Code"].GetValue<int>());
		Assert.Equal(TaltatroError.USER_NOT_AUTHORIZED, UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().update<Hand>()
			.where(TaltatroCondition.eq("_Id", foreign)).set("Points", 9).build().run()).Code);

		TaltatroPermission readOnly = new TaltatroPermission();
		readOnly.setPublicReadPermission(true);
		// New objects now get public read only. The finally block resets the default so later
		// tests are not affected.
		TaltatroPermission.setDefaultPermission(readOnly);
		try {
			Hand open = NewHand("open", 2);
			Assert.True(UnityMain.Sync(() => open.save()).isOk());
			where = "?where=" + Uri.EscapeDataString("{\"_Id\":{\"$eq\":\"" + open.ObjectId + "\"}}");
			Assert.Single(Cloud.Call("GET", path + where, token: other)["Result"].AsArray());
			open.Points = 3;
			Assert.True(UnityMain.Sync(() => open.save()).isOk());
			Assert.Equal(3, Query(TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("_Id", open.ObjectId))).Single().Points);
			// Public read does not let another user delete. A delete with no session token fails
			// with its own code.
			Assert.Equal(TaltatroError.USER_NOT_AUTHORIZED, Cloud.Call("DELETE", path + "/" + open.ObjectId, token: other)["Code"].GetValue<int>());
			Assert.Equal(1040006, Cloud.Call("DELETE", path + "/" + open.ObjectId)["Code"].GetValue<int>());
		} finally {
			TaltatroPermission.setDefaultPermission(null);
		}
	}

	/// <summary>
	/// Three hands score 1, 2 and 3. The first has no Notes and the others have seat 1 and seat 2,
	/// so each condition matches a known subset.
	/// </summary>
	[Fact]
	public void EveryConditionOperatorFiltersOnTheServer()
	{
		string player = "c" + Guid.NewGuid().ToString("N");
		string[] names = { "ace of spades", "king of hearts", "two of spades" };
		for (int i = 0; i < names.Length; i++) {
			Hand hand = NewHand(player, i + 1);
			hand.Cards = new List<string> { names[i] };
			hand.Notes = i == 0 ? null : new Dictionary<string, object> { { "seat", i } };
			Assert.True(UnityMain.Sync(() => hand.save()).isOk());
		}
		// Each check combines the condition with this test's player using AND and returns the
		// matching points in ascending order.
		Func<TaltatroCondition, int[]> points = c => Query(TaltatroQuery.Builder.createBuilder().query<Hand>()
			.where(TaltatroCondition.eq("Player", player).and(c)).orderBy("Points", true)).Select(h => h.Points).ToArray();
		Assert.Equal(new[] { 1, 3 }, points(TaltatroCondition.contains("Cards", "spades")));
		Assert.Equal(new[] { 2 }, points(TaltatroCondition.notContains("Cards", "spades")));
		Assert.Equal(new[] { 2, 3 }, points(TaltatroCondition.ltOrEq("Points", 3).and(TaltatroCondition.neq("Points", 1))));
		Assert.Equal(new[] { 1, 3 }, points(TaltatroCondition.lt("Points", 2).or(TaltatroCondition.gtOrEq("Points", 3))));
		Assert.Equal(new[] { 1, 3 }, points(TaltatroCondition.selectIn("Points", new ArrayList { 1, 3 })));
		Assert.Equal(new[] { 2 }, points(TaltatroCondition.notSelectIn("Points", new ArrayList { 1, 3 })));
		Assert.Equal(new[] { 1 }, points(TaltatroCondition.isNull("Notes")));
		Assert.Equal(new[] { 2, 3 }, points(TaltatroCondition.isNotNull("Notes.seat")));
		// Dotted names reach into the Notes map. Only seat 2, on the hand with 3 points, is
		// greater than 1.
		Assert.Equal(new[] { 3 }, points(TaltatroCondition.gt("Notes.seat", 1)));
		Assert.Equal(new[] { 1, 2, 3 }, points(TaltatroCondition.startsWith("Player", "c")));
		Assert.Empty(points(TaltatroCondition.notStartsWith("Player", "c")));
		// The player is "c" plus 32 hex digits, so Substring(20) is its last 13 characters, a
		// suffix all three rows share.
		Assert.Equal(new[] { 1, 2, 3 }, points(TaltatroCondition.endsWith("Player", player.Substring(20))));
		Assert.Empty(points(TaltatroCondition.notEndsWith("Player", player.Substring(20))));
		// Every hand has Won true, so Points descending decides the order: 3, 2, 1. Offset 1 and
		// limit 2 then give 2, 1.
		Assert.Equal(new[] { 2, 1 }, Query(TaltatroQuery.Builder.createBuilder().query<Hand>().where(TaltatroCondition.eq("Player", player))
			.orderBy("Won", true).orderBy("Points", false).offset(1).limit(2)).Select(h => h.Points));
	}

	[Fact]
	public void CloudCallsFailWithTheSdksErrors()
	{
		Hand hand = NewHand("errors", 1);
		// A blocking save run on the main thread must fail with the main-thread error, while the
		// same call through Sync succeeds.
		Assert.Equal(TaltatroError.OPERATION_NOT_ALLOWED_IN_MAINTHREAD, RunOnMain(() => hand.save()).Code);
		Assert.True(UnityMain.Sync(() => hand.save()).isOk());
		// Player holds text, so an atomic add on it fails.
		Assert.Equal(TaltatroError.FIELD_FOR_ATOMIC_NOT_FOUND, UnityMain.Sync(() => hand.atomicAdd("Player", 1)).Code);
		try {
			// An empty address and an address with nothing listening both count as unreachable.
			// The finally block restores the real address because Start will not set it again.
			Cloud.PointAt("");
			Assert.Equal(TaltatroError.SERVER_NOT_REACHABLE, UnityMain.Sync(() => hand.save()).Code);
			Cloud.PointAt("http://127.0.0.1:9");
			Assert.Equal(TaltatroError.SERVER_NOT_REACHABLE, UnityMain.Sync(() => hand.save()).Code);
		} finally {
			Cloud.PointAt(Cloud.Url);
		}
	}

	/// <summary>
	/// Runs the call through OnMain and returns its error through the captured variable.
	/// </summary>
	static TaltatroError RunOnMain(Func<TaltatroError> call)
	{
		TaltatroError error = null;
		UnityMain.OnMain(() => error = call());
		return error;
	}
}
