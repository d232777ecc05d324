/*
 * Plays blackjack rounds on a Table whose 52 cards all share one value, so every total is known in
 * advance, and checks totals, results, cash and the buttons Host drew. Dealt bets one 25 chip from
 * a cash of 1000 and deals. The assembly attribute below makes xUnit run the test classes one
 * after another, since they share static state such as Host.
 */
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
	/// <summary>
	/// Fills all 52 cards with the same value.
	/// </summary>
	static Table TableOf(int value)
	{
		return new Table(Enumerable.Repeat(value, 52));
	}

	/// <summary>
	/// Both clicks must succeed; Click returns false for a button that is not offered, as the
	/// chip50 test shows.
	/// </summary>
	static Table Dealt(int value)
	{
		Table table = TableOf(value);
		Assert.True(table.Click("chip25"));
		Assert.True(table.Click("deal"));
		return table;
	}

	[Fact]
	public void TwentyAgainstTwentyIsAPushAndTheBetComesBack()
	{
		Table table = Dealt(10);
		// 975 is 1000 minus the 25 bet; both 10 + 10 hands tie at 20, and the push returns cash to
		// 1000.
		Assert.Equal(975, table.deal.cash);
		Assert.True(table.Click("stand"));
		Assert.Equal(new[] { "PUSH" }, table.ActiveResults());
		Assert.Equal(1000, table.deal.cash);
		Assert.Contains("rebet", Host.ButtonsDrawn);
	}

	[Fact]
	public void AHitThatBustsLosesTheBet()
	{
		Table table = Dealt(10);
		Assert.True(table.Click("hit"));
		// 10 + 10 + 10 = 30 busts, and the 25 bet stays lost.
		Assert.Equal(30, table.deal.playersHand);
		Assert.Equal(new[] { "BUSTED" }, table.ActiveResults());
		Assert.Equal(975, table.deal.cash);
		Assert.DoesNotContain("hit", Host.ButtonsDrawn);
	}

	[Fact]
	public void ADoubleDownDoublesTheBetTakesOneCardAndTheDealerPlays()
	{
		Table table = Dealt(5);
		Assert.True(table.Click("double"));
		// Doubling takes one card, 5 + 5 + 5 = 15, and the dealer draws to 5 + 5 + 5 + 5 = 20; the
		// 50 stake is lost, leaving 950.
		Assert.Equal(15, table.deal.playersHand);
		Assert.Equal(20, table.deal.dealersHand);
		Assert.Equal(new[] { "YOU LOSE" }, table.ActiveResults());
		Assert.Equal(950, table.deal.cash);
	}

	[Fact]
	public void TwentyOneByHittingIsNoBlackjackAndPushesAgainstTheDealersTwentyOne()
	{
		Table table = Dealt(7);
		Assert.True(table.Click("hit"));
		Assert.Equal(21, table.deal.playersHand);
		// At 21 no result shows until the player stands, and double is no longer offered after a
		// hit.
		Assert.Empty(table.ActiveResults());
		Assert.DoesNotContain("double", Host.ButtonsDrawn);
		Assert.True(table.Click("stand"));
		// The dealer also reaches 7 + 7 + 7 = 21, so it is a push.
		Assert.Equal(21, table.deal.dealersHand);
		Assert.Equal(new[] { "PUSH" }, table.ActiveResults());
		Assert.Equal(1000, table.deal.cash);
	}

	[Fact]
	public void ADoubleDownToTwentyOneLetsTheDealerPlayAndAPushReturnsTheWholeStake()
	{
		Table table = Dealt(7);
		Assert.True(table.Click("double"));
		Assert.Equal(21, table.deal.dealersHand);
		Assert.Equal(new[] { "PUSH" }, table.ActiveResults());
		Assert.Equal(1000, table.deal.cash);
	}

	[Fact]
	public void ARebetAfterStandingOffersNoHitUntilTheCardsAreDealt()
	{
		Table table = Dealt(10);
		Assert.True(table.Click("stand"));
		Host.Click("rebet");
		// One frame after rebet, hit and stand are still hidden; they appear only after Settle
		// lets the deal finish.
		Host.RunFrame(Table.FrameTime);
		Assert.DoesNotContain("hit", Host.ButtonsDrawn);
		Assert.DoesNotContain("stand", Host.ButtonsDrawn);
		table.Settle();
		Assert.Contains("hit", Host.ButtonsDrawn);
	}

	[Fact]
	public void AWinPaysTwiceTheBet()
	{
		Table table = Dealt(8);
		Assert.True(table.Click("stand"));
		// The dealer goes 8 + 8 = 16, draws to 24 and busts; the win adds twice the bet, 975 + 50
		// = 1025.
		Assert.Equal(24, table.deal.dealersHand);
		Assert.Equal(new[] { "YOU WIN" }, table.ActiveResults());
		Assert.Equal(1025, table.deal.cash);
	}

	[Fact]
	public void TheProgressBarRaisesTheLevelAndGivesABonusAfterTwentySeconds()
	{
		Table table = TableOf(10);
		// After 19 seconds the level is still 1; the 20th second raises it to 2 and adds a bonus
		// of 100, taking cash from 1000 to 1100.
		table.Wait(19);
		Assert.Equal("1", table.progressBar.levelNumber.text);
		table.Wait(1);
		Assert.Equal("2", table.progressBar.levelNumber.text);
		Assert.Equal("Hit Man    50/100", table.progressBar.levelName.text);
		Assert.Equal(1100, table.deal.cash);
		Assert.False(table.progressBar.bonusText.active);
	}

	[Fact]
	public void AnAceCountedElevenTurnsIntoOneWhenTheHandPassesTwentyOne()
	{
		Table table = Dealt(11);
		// Two aces at 11 make 22, so one counts as 1 and the hand shows 12.
		Assert.Equal(12, table.deal.playersHand);
		Assert.Equal(1, table.deal.howManyAces);
	}

	[Fact]
	public void TheDealerDrawsUntilSeventeenThenStands()
	{
		Table table = Dealt(6);
		Assert.True(table.Click("stand"));
		// The dealer goes 6 + 6 = 12, then 18 with a third card and stops there, so dealer4 never
		// exists and 18 beats the player's 12.
		Assert.Equal(18, table.deal.dealersHand);
		Assert.NotNull(GameObject.Find("dealer3"));
		Assert.Null(GameObject.Find("dealer4"));
		Assert.Equal(new[] { "YOU LOSE" }, table.ActiveResults());
	}

	[Fact]
	public void AChipButtonIsOfferedOnlyWhenTheCashCoversIt()
	{
		Table table = TableOf(10);
		// Cash of 30 covers the 25 chip but not the 50 chip.
		table.deal.cash = 30;
		table.Settle();
		Assert.Contains("chip25", Host.ButtonsDrawn);
		Assert.DoesNotContain("chip50", Host.ButtonsDrawn);
		Assert.False(table.Click("chip50"));
	}
}
