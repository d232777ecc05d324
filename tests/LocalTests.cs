/*
 * Checks TaltatroObject data in local storage. A Chip type with one exposed field of each kind of
 * value is saved and read back, and dynamic tables are saved, queried and updated. Local queries
 * are run with each condition operator, ordering, paging, counting, bulk update and delete. Each
 * test tags its rows with a Guid-derived Color or Player so rows from other runs don't match, and
 * the constructor registers Chip before any test uses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FenriRix;
using Xunit;

/// <summary>
/// Exposed fields cover numbers of three widths, text, a flag, a date, a list, a dictionary, a
/// nested Chip and a reference to another object.
/// </summary>
public class Chip : TaltatroObject
{
	[TaltatroExpose] public int Value;
	[TaltatroExpose] public long Serial;
	[TaltatroExpose] public double Weight;
	[TaltatroExpose] public string Color;
	[TaltatroExpose] public bool Rare;
	[TaltatroExpose] public DateTime Minted;
	[TaltatroExpose] public List<string> Marks;
	[TaltatroExpose] public Dictionary<string, object> Extra;
	[TaltatroExpose] public Chip Pair;
	[TaltatroExpose] public TaltatroReferenceObject Rack;
}

public class LocalTests
{
	public LocalTests()
	{
		// Chip is registered as a custom class each time a test instance is built, before any Chip
		// is saved or queried.
		UnityMain.Init();
		TaltatroObject.registerCustomClass(typeof(Chip));
	}

	static Chip NewChip(string color, int value)
	{
		// Serial exceeds int.MaxValue, so it must round-trip as a long; Rare follows value > 100,
		// and the apostrophe in o'clock tests quoting inside the stored list.
		return new Chip { LocalStorage = true, Value = value, Serial = 5000000000L, Weight = 8.5, Color = color, Rare = value > 100,
			Minted = new DateTime(2026, 11, 30, 8, 0, 0, DateTimeKind.Utc), Marks = new List<string> { "edge", "o'clock" },
			Extra = new Dictionary<string, object> { { "casino", "Lucky" } } };
	}

	static TaltatroQuery.Builder Chips(string color)
	{
		// Matches chips of one color in local storage; callers add ordering or paging, or build
		// it.
		return TaltatroQuery.Builder.createBuilder().query<Chip>().localStorage().where(TaltatroCondition.eq("Color", color));
	}

	static List<Chip> Run(TaltatroQuery.Builder builder)
	{
		return UnityMain.Query<Chip>(builder);
	}

	[Fact]
	public void AChipWithEveryKindOfFieldIsSavedAndReadBack()
	{
		string color = "c" + Guid.NewGuid().ToString("N");
		TaltatroObject rack = TaltatroObject.create("Rack");
		rack.LocalStorage = true;
		rack.put("Name", "left");
		// The rack is saved first so the reference points to a stored object.
		Assert.True(UnityMain.Sync(() => rack.save()).isOk());
		Chip chip = NewChip(color, 500);
		chip.Pair = NewChip(color + "pair", 5);
		chip.Rack = new TaltatroReferenceObject { taltatroObject = rack };
		TaltatroError saved = UnityMain.Sync(() => chip.save());
		Assert.True(saved.isOk(), saved.ToString());

		Chip back = Run(Chips(color)).Single();
		Assert.Equal((500, 5000000000L, 8.5, true), (back.Value, back.Serial, back.Weight, back.Rare));
		// The read date is converted to UTC before comparing, since only the instant has to match.
		Assert.Equal(chip.Minted, back.Minted.ToUniversalTime());
		Assert.Equal(new[] { "edge", "o'clock" }, back.Marks);
		Assert.Equal("Lucky", back.Extra["casino"]);
		// The nested Pair and the referenced rack come back with their own fields.
		Assert.Equal(5, back.Pair.Value);
		Assert.Equal("left", back.Rack.taltatroObject.get("Name"));
	}

	[Fact]
	public void ADynamicObjectKeepsItsTableWhenSavedQueriedAndSavedAgain()
	{
		string player = "p" + Guid.NewGuid().ToString("N");
		TaltatroObject score = TaltatroObject.create("LocalScore");
		score.LocalStorage = true;
		score.put("Player", player);
		score.put("Points", 7);
		Assert.True(UnityMain.Sync(() => score.save()).isOk());
		TaltatroError error = new TaltatroError();
		// A query by table name returns plain TaltatroObjects, so the first result is cast.
		TaltatroObject back = (TaltatroObject)UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().query("LocalScore").localStorage()
			.where(TaltatroCondition.eq("Player", player)).build().runQuery(error))[0];
		back.put("Points", 8);
		Assert.True(UnityMain.Sync(() => back.save()).isOk());
		// 8 plus an atomic add of 2 must give 10 in the store.
		Assert.True(UnityMain.Sync(() => back.atomicAdd("Points", 2)).isOk());
		IList all = UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().query("LocalScore").localStorage()
			.where(TaltatroCondition.eq("Player", player)).build().runQuery(error));
		Assert.True(error.isOk(), error.ToString());
		// The stored number is read through Convert.ToInt64, as its runtime type need not be the
		// int that was put.
		Assert.Equal(10L, Convert.ToInt64(((TaltatroObject)all.Cast<object>().Single()).get("Points")));

		TaltatroObject twin = TaltatroObject.create("LocalTwin");
		twin.LocalStorage = true;
		// A Chip put as a value inside a dynamic object must save as well.
		twin.put("Twin", NewChip(player, 7));
		Assert.True(UnityMain.Sync(() => twin.save()).isOk());
	}

	[Fact]
	public void ADateKeepsItsInstantWhenReadBackAndSavedAgainAwayFromUtc()
	{
		string zone = Environment.GetEnvironmentVariable("TZ");
		// Setting TZ and clearing TimeZoneInfo's cached data changes the local zone for this test;
		// the finally block restores both.
		Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
		TimeZoneInfo.ClearCachedData();
		try {
			string color = "t" + Guid.NewGuid().ToString("N");
			Chip chip = NewChip(color, 1);
			chip.Pair = NewChip(color + "pair", 2);
			Assert.True(UnityMain.Sync(() => chip.save()).isOk());
			Chip back = Run(Chips(color)).Single();
			back.Value = 2;
			Assert.True(UnityMain.Sync(() => back.save()).isOk());
			// A chip read back and saved again must still match an equality query on the original
			// UTC Minted value.
			Assert.Equal(chip.Minted, Run(TaltatroQuery.Builder.createBuilder().query<Chip>().localStorage().where(TaltatroCondition.eq("Color", color).and(TaltatroCondition.eq("Minted", chip.Minted)))).Single().Minted.ToUniversalTime());
		} finally {
			Environment.SetEnvironmentVariable("TZ", zone);
			TimeZoneInfo.ClearCachedData();
		}
	}

	[Fact]
	public void LocalQueriesFilterOrderPageCountUpdateIncrementAndDelete()
	{
		string color = "q" + Guid.NewGuid().ToString("N");
		// The chips' values are 5, 10, 15, 20 and 25.
		List<Chip> chips = Enumerable.Range(1, 5).Select(i => NewChip(color, i * 5)).ToList();
		foreach (Chip chip in chips)
			Assert.True(UnityMain.Sync(() => chip.save()).isOk());

		// In descending order they are 25, 20, 15, 10, 5; skipping one and taking two gives 20 and
		// 15.
		Assert.Equal(new[] { 20, 15 }, Run(Chips(color).orderBy("Value", false).offset(1).limit(2)).Select(c => c.Value));
		int count = -1;
		UnityMain.RunCoroutine(Chips(color).build().countCoroutine((n, error) => count = n));
		Assert.Equal(5, count);

		// atomicAdd also updates the object's field: 5 + 100 = 105.
		Assert.True(UnityMain.Sync(() => chips[0].atomicAdd("Value", 100)).isOk());
		Assert.Equal(105, chips[0].Value);
		Assert.True(UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().update<Chip>().localStorage().where(TaltatroCondition.eq("Color", color)).set("Weight", 9.0).build().run()).isOk());
		// Deleting chips[1] removes 10, and the bulk delete of Value > 100 removes 105, leaving
		// 15, 20 and 25, all with the Weight from the bulk update.
		Assert.True(UnityMain.Sync(() => chips[1].delete()).isOk());
		Assert.True(UnityMain.Sync(() => TaltatroQuery.Builder.createBuilder().delete<Chip>().localStorage().where(TaltatroCondition.eq("Color", color).and(TaltatroCondition.gt("Value", 100))).build().run()).isOk());

		List<Chip> left = Run(Chips(color).orderBy("Value", true));
		Assert.Equal(new[] { 15, 20, 25 }, left.Select(c => c.Value));
		Assert.All(left, c => Assert.Equal(9.0, c.Weight));
	}

	[Fact]
	public void LocalConditionsHandleEveryOperatorQuotesNullsAndNesting()
	{
		// The color and names contain apostrophes so every condition has to quote its text.
		string color = "r" + Guid.NewGuid().ToString("N") + "'s";
		string[] names = { "ace's chip", "king chip", "two's" };
		for (int i = 0; i < names.Length; i++) {
			Chip chip = NewChip(color, i + 1);
			// Each chip holds one name in Marks, and the second chip gets a null Extra for the
			// null checks.
			chip.Marks = new List<string> { names[i] };
			chip.Extra = i == 1 ? null : chip.Extra;
			Assert.True(UnityMain.Sync(() => chip.save()).isOk());
		}
		Func<TaltatroCondition, int[]> values = c => Run(TaltatroQuery.Builder.createBuilder().query<Chip>().localStorage()
			.where(TaltatroCondition.eq("Color", color).and(c)).orderBy("Value", true)).Select(chip => chip.Value).ToArray();
		// Only ace's chip and two's contain 's.
		Assert.Equal(new[] { 1, 3 }, values(TaltatroCondition.contains("Marks", "'s")));
		Assert.Equal(new[] { 2 }, values(TaltatroCondition.contains("Value", 2)));
		Assert.Equal(new[] { 2 }, values(TaltatroCondition.notContains("Marks", "'s")));
		// Marks is matched as its stored array text, so the closing quote and bracket are part of
		// the suffix; ace's chip and king chip end that way.
		Assert.Equal(new[] { 1, 2 }, values(TaltatroCondition.endsWith("Marks", "chip\"]")));
		Assert.Equal(new[] { 1, 3 }, values(TaltatroCondition.selectIn("Value", new ArrayList { 1, 3 })));
		Assert.Equal(new[] { 2 }, values(TaltatroCondition.notSelectIn("Value", new ArrayList { 1, 3 })));
		Assert.Equal(new[] { 2 }, values(TaltatroCondition.isNull("Extra")));
		Assert.Equal(new[] { 1, 3 }, values(TaltatroCondition.isNotNull("Extra")));
		// lt 2 gives 1, and gtOrEq 3 with neq 2 gives 3, so the or yields 1 and 3.
		Assert.Equal(new[] { 1, 3 }, values(TaltatroCondition.lt("Value", 2).or(TaltatroCondition.gtOrEq("Value", 3).and(TaltatroCondition.neq("Value", 2)))));
		// The prefix ["k gives 2, and not starting with ["a while Value is at most 3 gives 2 and
		// 3, so the or yields 2 and 3.
		Assert.Equal(new[] { 2, 3 }, values(TaltatroCondition.startsWith("Marks", "[\"k").or(TaltatroCondition.notStartsWith("Marks", "[\"a").and(TaltatroCondition.ltOrEq("Value", 3)))));
	}
}
