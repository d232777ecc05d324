/*
 * Builds a blackjack table scene by wiring newly made game objects, text meshes, bare transforms
 * and a deck of card prefabs into a Deal component and a ProgressBar component, then drives it
 * from outside. Wait passes game time in fixed frames, and Click queues a press on a button the
 * GUI drew. Both end in Settle, which runs frames until no coroutine is left running and the drawn
 * buttons stop changing. Describe turns the cash, bet, level, hands, active result objects and
 * drawn buttons into lines of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The table scene Unity would load for the game, and the frames the host runs on it.</summary>
public class Table
{
	/// <summary>
	/// One frame is a tenth of a second of game time, so the 1000-frame cap in Settle covers 100
	/// seconds of coroutine time.
	/// </summary>
	public const float FrameTime = 0.1f;
	/// <summary>
	/// The names Program accepts as commands; Click still refuses any that the last frame did not
	/// draw.
	/// </summary>
	public static readonly string[] Buttons = { "chip5", "chip25", "chip50", "chip100", "chip500", "deal", "rebet", "hit", "stand", "double", "post", "more" };

	public Deal deal;
	public ProgressBar progressBar;
	/// <summary>
	/// The result text objects in the order Result made them, which is the order ActiveResults and
	/// Describe list them.
	/// </summary>
	readonly List<GameObject> results = new List<GameObject>();

	/// <summary>Builds the scene; cardValues, when given, makes the deck of those values instead of the 52 cards.</summary>
	public Table(IEnumerable<int> cardValues = null)
	{
		// Drops every scene object not marked to keep, so building a second Table does not leave
		// the first table's objects running in frames.
		Host.Reset();
		GUISkin skin = new GUISkin { name = "pokerSkin" };
		deal = new GameObject("Deal").AddComponent<Deal>();
		deal.pokerSkin = skin;
		// Cards come from Host.Prefab and stay out of the scene, so they run no frames and
		// GameObject.Find cannot reach them until they are cloned with Instantiate.
		deal.deck = new List<GameObject>();
		string[] suits = { "clubs", "diamonds", "hearts", "spades" };
		string[] ranks = { "2", "3", "4", "5", "6", "7", "8", "9", "10", "jack", "queen", "king", "ace" };
		// Parallel to ranks: face cards count 10 and the ace 11.
		int[] values = { 2, 3, 4, 5, 6, 7, 8, 9, 10, 10, 10, 10, 11 };
		if (cardValues == null) {
			foreach (string suit in suits)
				for (int i = 0; i < ranks.Length; i++)
					deal.deck.Add(Card(ranks[i] + "_of_" + suit, values[i]));
		} else {
			// The deck keeps the given order; for example {10, 11} makes card_10 and then card_11.
			foreach (int value in cardValues)
				deal.deck.Add(Card("card_" + value, value));
		}
		deal.blank = Host.Prefab("blank");

		// Bare transforms with no other component, so each is only a named point at the origin.
		deal.dpos1 = Place("dpos1"); deal.dpos2 = Place("dpos2"); deal.dpos3 = Place("dpos3"); deal.dpos4 = Place("dpos4");
		deal.dpos5 = Place("dpos5"); deal.dpos6 = Place("dpos6"); deal.dpos7 = Place("dpos7");
		deal.pPos1 = Place("pPos1"); deal.pPos2 = Place("pPos2");
		deal.posHit1 = Place("posHit1"); deal.posHit2 = Place("posHit2"); deal.posHit3 = Place("posHit3");
		deal.posHit4 = Place("posHit4"); deal.posHit5 = Place("posHit5");

		deal.dealRebetText = Text("dealRebetText", true);
		deal.cashText = Text("cashText", true);
		deal.yourBet = Text("yourBet", true);
		// The hand totals start hidden; Describe prints the hands only once the player text object
		// is active.
		deal.playerTextMesh = Text("playerTextMesh", false);
		deal.dealerTextMesh = Text("dealerTextMesh", false);
		// The same objects as the bet and cash text meshes, not copies.
		deal.bounceYourBetText = deal.yourBet.gameObject;
		deal.bounceCashText = deal.cashText.gameObject;
		deal.placeBetText = Thing("PLACE YOUR BET", true);
		deal.textBackingDealer = Thing("textBackingDealer", false);
		deal.textBackingPlayer = Thing("textBackingPlayer", false);

		// Result also adds each text to the results list that ActiveResults reads; the cubes are
		// not listed.
		deal.youWinText = Result("YOU WIN"); deal.youWinCube = Thing("youWinCube", false);
		deal.youLoseText = Result("YOU LOSE"); deal.youLoseCube = Thing("youLoseCube", false);
		deal.bustedText = Result("BUSTED"); deal.bustedCube = Thing("bustedCube", false);
		deal.pushText = Result("PUSH"); deal.pushCube = Thing("pushCube", false);
		deal.dBJText = Result("DEALER BLACKJACK"); deal.dBJCube = Thing("dBJCube", false);
		deal.pBJText = Result("BLACKJACK"); deal.pBJCube = Thing("pBJCube", false);

		progressBar = new GameObject("ProgressBar").AddComponent<ProgressBar>();
		progressBar.pokerSkin = skin;
		progressBar.dealScript = deal;
		progressBar.levelNumber = Text("levelNumber", true);
		progressBar.levelName = Text("levelName", true);
		progressBar.star = Thing("star", false);
		progressBar.bonusText = Thing("LEVEL BONUS +100", false);
		progressBar.delay1 = 1;
		progressBar.progressBarEmpty = new Texture2D();
		progressBar.progressBarFull = new Texture2D();
		// Runs the first frames so both components get Start and the first set of buttons is drawn
		// before Program prints the table.
		Settle();
	}

	static GameObject Card(string name, int value)
	{
		GameObject card = Host.Prefab(name);
		card.AddComponent<WhatCard>().cardNumber = value;
		return card;
	}

	static Transform Place(string name)
	{
		return new GameObject(name).transform;
	}

	static TextMesh Text(string name, bool active)
	{
		GameObject go = Thing(name, active);
		return go.AddComponent<TextMesh>();
	}

	static GameObject Thing(string name, bool active)
	{
		GameObject go = new GameObject(name);
		go.active = active;
		return go;
	}

	/// <summary>
	/// Not static, since it adds to this table's own results list.
	/// </summary>
	GameObject Result(string name)
	{
		GameObject go = Thing(name, false);
		results.Add(go);
		return go;
	}

	/// <summary>Lets this many seconds of game time pass, then lets the table settle.</summary>
	public void Wait(float seconds)
	{
		// The half-frame slack rounds seconds to whole frames despite float drift: Wait(1) runs
		// ten frames, and anything under 0.05 runs none.
		for (float t = 0; t < seconds - FrameTime / 2; t += FrameTime)
			Host.RunFrame(FrameTime);
		Settle();
	}

	/// <summary>Clicks a drawn button and runs frames until the table settles; false when no such button is drawn.</summary>
	public bool Click(string button)
	{
		// A queued click is cleared once the next frame's GUI pass ends, so it only lands if that
		// frame draws the same style again.
		if (!Host.ButtonsDrawn.Contains(button))
			return false;
		Host.Click(button);
		Settle();
		return true;
	}

	/// <summary>Runs frames until no coroutine is left running and the GUI draws the same buttons twice.</summary>
	public void Settle()
	{
		// One frame always runs, so a click queued by Click is taken even when no coroutine is
		// running.
		Host.RunFrame(FrameTime);
		for (int i = 0; i < 1000 && Host.CoroutinesRunning > 0; i++)
			Host.RunFrame(FrameTime);
		string drawn;
		// A state change made in one frame first shows in the next frame's OnGUI, so frames run
		// until two in a row draw the same button list.
		do {
			drawn = string.Join(" ", Host.ButtonsDrawn);
			Host.RunFrame(FrameTime);
		} while (drawn != string.Join(" ", Host.ButtonsDrawn));
	}

	public IEnumerable<string> ActiveResults()
	{
		// Lazily evaluated, giving names such as "YOU WIN" for the result objects active when
		// enumerated.
		return results.Where(r => r.active).Select(r => r.name);
	}

	public string Describe()
	{
		List<string> lines = new List<string>();
		lines.Add(string.Format("cash {0}   bet {1}   level {2} ({3})", deal.cash, deal.placeBet, progressBar.levelNumber.text, progressBar.levelName.text));
		if (deal.playerTextMesh.gameObject.active)
			lines.Add(string.Format("player {0}   dealer {1}{2}", deal.playersHand, deal.dealersHand, GameObject.Find("blank") != null ? " + hidden card" : ""));
		foreach (string result in ActiveResults())
			lines.Add(result);
		if (progressBar.bonusText.active)
			lines.Add(progressBar.bonusText.name);
		lines.Add("buttons: " + string.Join(" ", Host.ButtonsDrawn));
		return string.Join(Environment.NewLine, lines);
	}
}
