using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[System.Serializable]
[ExecuteInEditMode]
public class Deal : MonoBehaviour
{
	/// <summary>
	/// deck is the full set of card prefabs; cards holds those not yet dealt.
	/// </summary>
	public List<GameObject> deck;
	public List<GameObject> cards = new List<GameObject>();
	public TextMesh dealRebetText;
	public int lastBet;
	public int placeBet;
	public int cash = 1000;
	public TextMesh cashText;
	public TextMesh yourBet;
	public GameObject bounceYourBetText;
	public GameObject bounceCashText;
	public GameObject placeBetText;
	
	//card values
	public int dealersHand;
	public int playersHand;
	
	// how many Ace values are there
	public int howManyAces;
	public int dealerAces;
	
	// dealer deal positions
	public Transform dpos1;
	public Transform dpos2;
	public Transform dpos3;
	public Transform dpos4;
	public Transform dpos5;
	public Transform dpos6;
	public Transform dpos7;
	public GameObject blank;
	
	// player deal positions
	public Transform pPos1;
	public Transform pPos2;
	
	// player hit positions
	public Transform posHit1;
	public Transform posHit2;
	public Transform posHit3;
	public Transform posHit4;
	public Transform posHit5;
	
	
	// turn on text backing behind player and dealer totals
	public GameObject textBackingDealer;
	public GameObject textBackingPlayer;
	
	// player text mesh
	public TextMesh playerTextMesh;
	
	// dealer text mesh
	public TextMesh dealerTextMesh;
	
	//  player's text
	public string prefix = "";
	
	//  dealer's text
	public string dPrefix = "";
	
	public float waitTime = 1.0f;
	
	//dealer cards
	public GameObject dealerFirstCard;
	public GameObject dealer2Card;
	public GameObject dealer3Card;
	public GameObject dealer4Card;
	public GameObject dealer5Card;
	public GameObject dealer6Card;
	public GameObject dealer7Card;
	
	
	//player original cards
	public GameObject playerFirstCard;
	public GameObject playerSecondCard;
	
	//players hit cards
	public GameObject playersHitCard1;
	public GameObject playersHitCard2;
	public GameObject playersHitCard3;
	public GameObject playersHitCard4;
	public GameObject playersHitCard5;
	
	// controls players hit cards
	public bool playerHit1;
	public bool playerHit2;
	public bool playerHit3;
	public bool playerHit4;
	public bool playerHit5;
	
	// controls how many dealer cards are drawn
	public bool dh2 = true;
	public bool dh3;
	public bool dh4;
	public bool dh5;
	public bool dh6;
	public bool dh7;
	
	// the backside of card which only the dealer can see
	public GameObject blankCard;
	
	// text mesh objects player and dealer
	public GameObject youWinText;
	public GameObject youWinCube;
	public GameObject youLoseText;
	public GameObject youLoseCube;
	public GameObject bustedText;
	public GameObject bustedCube;
	public GameObject pushText;
	public GameObject pushCube;
	public GameObject dBJText;
	public GameObject dBJCube;
	public GameObject pBJText;
	public GameObject pBJCube;
	
	//GUI skin
	public GUISkin pokerSkin;
	
	//controls whether to draw more dealer cards or hold
	public bool keepGoing = true;
	
	//control whether to show the stand button and double down button
	public bool showStandButton;
	public bool showDoubleDown;
	
	//control whether to show the deal und rebet button via these booleans
	public bool showDealButton = true;
	public bool showRebetButton;
	
	//hides the hit buttons during deal and dealers turn
	public bool hideHitButtons;
	
	//controls so player doesn't bet after cards dealt
	public bool madeBet;
	
	//double down card
	public GameObject doubleDown;
	
	public void Start()
	{
		ResetDeck();
	}
	
	/// <summary>
	/// FinishDealersHand reads keepGoing between its waits, and only this refresh changes it. So
	/// the dealer stands on any total of 17 or more, including one with an ace still counted as 11.
	/// </summary>
	public void Update()
	{
		//controls the keepGoing boolean that stops dealer from drawing too many cards
		if (dealersHand >= 17) keepGoing = false;
		else keepGoing = true;
		
		// controls the text boxes display strings
		yourBet.text = placeBet.ToString();
		cashText.text = cash.ToString();
	}
	
	//  MAIN GUI BUTTONS
	public void OnGUI()
	{
		GUI.skin = pokerSkin;
		GUI.Label(new Rect(190, 2, 40, 40), "", "blankchip");
		
		GUI.Label(new Rect(615, 160, 75, 75), "", "chip5label");
		GUI.Label(new Rect(615, 235, 75, 75), "", "chip25label");
		GUI.Label(new Rect(615, 310, 75, 75), "", "chip50label");
		GUI.Label(new Rect(615, 385, 75, 75), "", "chip100label");
		GUI.Label(new Rect(615, 460, 75, 75), "", "chip500label");
		GUI.Label(new Rect(555, 520, 55, 55), "", "rebetlabel");
		GUI.Label(new Rect(400, 520, 55, 55), "", "hitlabel");
		GUI.Label(new Rect(330, 520, 55, 55), "", "standlabel");
		GUI.Label(new Rect(260, 520, 55, 55), "", "doublelabel");
		
		// deal button conditions
		if (placeBet > 0 && showDealButton)
		{
			dealRebetText.text = "Deal";
			
			if(GUI.Button(new Rect(555, 520, 55, 55), "", "deal"))
			{
				// DestroyAll must run before StartDealing, which adds onto the hand totals and ace
				// counts and expects them at zero. lastBet, saved below, is what Rebet re-stakes
				// and Double Down adds.
				DestroyAll();
				StartCoroutine(StartDealing());
				showDealButton = false;
				madeBet = true;
				hideHitButtons = false;
				
				// controls the display of place your bet text mesh
				placeBetText.gameObject.active = false;
				
				// save the last bet so you can use the rebet button
				lastBet = placeBet;

			}
		}
		
		// rebet button conditions
		if (cash > 0 && cash >= lastBet && showRebetButton)
		{
			dealRebetText.text = "Rebet";
			
			if(GUI.Button(new Rect(555, 520, 55, 55), "", "rebet"))
			{
				DestroyAll();
				StartCoroutine(StartDealing());
				hideHitButtons = false;
				madeBet = true;
				
				// controls the display of place your bet text mesh
				placeBetText.active = false;
				yourBet.gameObject.active = true;
				
				// hide rebet buttton when pressed
				showRebetButton = false;
				
				// allows for a rebet to take affect when place bet is empty
				if(placeBet == 0)
				{
					// The button only shows while cash >= lastBet, so this deduction cannot take
					// cash below zero.
					placeBet = lastBet;
					cash -= lastBet;
				}
			}
		}
		
		// STAND BUTTON to end players turn
		if(showStandButton)
		{
			if(GUI.Button(new Rect(330, 520, 55, 55), "", "stand"))
			{
				StartCoroutine(FinishDealersHand());
				showStandButton = false;
				showDoubleDown = false;
				hideHitButtons = true;
			}
		}
		
		// DOUBLE DOWN BUTTON
		if(cash >= lastBet && showDoubleDown)
		{
			if(GUI.Button(new Rect(260, 520, 55, 55), "", "double"))
			{	
				hideHitButtons = true;
				showStandButton = false;
				showDoubleDown = false;
				
				// Double down deals exactly one card at the first hit position and ends the
				// player's turn. showDoubleDown is cleared after the first hit, so it is only
				// offered on the opening two cards.
				GameObject dd = DealCard();
				dd.transform.position = posHit1.transform.position;
				dd.name = "double";
				
				// The lookup is by name, so each card name must be unique within a round.
				doubleDown = GameObject.Find("double");
				WhatCard ddcl = (WhatCard) doubleDown.GetComponent(typeof(WhatCard));
				int card = ddcl.cardNumber;
				
				// Adds lastBet, the stake set at deal, so a bet of 100 becomes 200 and cash drops
				// by another 100. The button only shows while cash >= lastBet.
				placeBet += lastBet;
				cash -= lastBet;
				
				// An ace enters as 11 and is counted, so CheckSum can later turn it into 1.
				if(card == 11)
				{
					howManyAces++;
					playersHand += 11;
				}else{
					playersHand += card;
				}
				
				CheckSum();
				
				// the dealer plays unless the player busted
				if(playersHand <= 21) StartCoroutine(FinishDealersHand());
			}
		}
		
		/////// bet button amounts
		
		// controls the placing of bets
		if (madeBet == false)
		{
			placeBetText.gameObject.active = true;

			//  5 chips
			if(cash >= 5)
			{
				if(GUI.Button(new Rect(615, 160, 75, 75), "", "chip5"))
				{
					yourBet.gameObject.active = true;
					placeBet += 5;
					cash -= 5;
					showDealButton = true;
					showRebetButton = false;
				}
			}
		
			// 25 chip
			if(cash >= 25)
			{
				if(GUI.Button(new Rect(615, 235, 75, 75), "", "chip25"))
				{
					yourBet.gameObject.active = true;
					placeBet += 25;
					cash -= 25;
					showDealButton = true;
					showRebetButton = false;
				}
			}
			
			// 50 chip
			if(cash >= 50)
			{
				if(GUI.Button(new Rect(615, 310, 75, 75), "", "chip50"))
				{
					yourBet.gameObject.active = true;
					placeBet += 50;
					cash -= 50;
					showDealButton = true;
					showRebetButton = false;
				}
			}
		
			// 100 chip
			if(cash >= 100)
			{
				if(GUI.Button(new Rect(615, 385, 75, 75), "", "chip100"))
				{
					yourBet.gameObject.active = true;
					placeBet += 100;
					cash -= 100;
					showDealButton = true;
					showRebetButton = false;
				}
			}
		
			// 500 chip
			if(cash >= 500)
			{
				if(GUI.Button(new Rect(615, 460, 75, 75), "", "chip500"))
				{
					yourBet.gameObject.active = true;
					placeBet += 500;
					cash -= 500;
					showDealButton = true;
					showRebetButton = false;
				}
			}
		}
		
		//  player's hit buttons

		if(hideHitButtons == false)
		{
			// hit button 1
			if(playerHit1)
			{
				//allow to hit a 1st time
				showStandButton = true;
				// Showing Stand here also switches off the blackjack check in CheckSum, which only
				// fires while showStandButton is false.
				showDoubleDown = true;
				
				// The five hit stages form a chain. Each press clears its own flag and sets the
				// next, so only one hit button is live at a time, and the fifth is the last card
				// the player can take.
				if(GUI.Button(new Rect(400, 520, 55, 55), "", "hit"))
				{
					
					GameObject newCard = DealCard();
					
					newCard.transform.position = posHit1.transform.position;
					newCard.name = "hit1";
					playersHitCard1 = GameObject.Find("hit1");
					WhatCard card1s = (WhatCard) playersHitCard1.GetComponent(typeof(WhatCard));
					int card1Value = card1s.cardNumber;
					
					
					if(card1Value == 11)
					{
						howManyAces++;
						playersHand += 11;
					}else{
						playersHand += card1Value;
					}
					CheckSum();
					playerHit1 = false;
					showDoubleDown = false;
					playerHit2 = true;
				}
			}
			
			// hit button 2
			if(playerHit2)
			{
				if(GUI.Button(new Rect(400, 520, 55, 55), "", "hit"))
				{
					
					GameObject newCard = DealCard();
					
					newCard.transform.position = posHit2.transform.position;
					newCard.name = "hit2";
					playersHitCard2 = GameObject.Find("hit2");
					WhatCard card1s = (WhatCard) playersHitCard2.GetComponent(typeof(WhatCard));
					int card1Value = card1s.cardNumber;
					
					
					if(card1Value == 11)
					{
						howManyAces++;
						playersHand += 11;
					}else{
						playersHand += card1Value;
					}
					CheckSum();
					playerHit2 = false;
					playerHit3 = true;
				}
			}
			
			// hit button 3
			if(playerHit3)
			{
				if(GUI.Button(new Rect(400, 520, 55, 55), "", "hit"))
				{
					
					GameObject newCard = DealCard();
					
					newCard.transform.position = posHit3.transform.position;
					newCard.name = "hit3";
					playersHitCard3 = GameObject.Find("hit3");
					WhatCard card1s = (WhatCard) playersHitCard3.GetComponent(typeof(WhatCard));
					int card1Value = card1s.cardNumber;
					
					
					if(card1Value == 11)
					{
						howManyAces++;
						playersHand += 11;
					}else{
						playersHand += card1Value;
					}
					CheckSum();
					playerHit3 = false;
					playerHit4 = true;
				}
			}
			
			// hit button 4
			if(playerHit4)
			{
				if(GUI.Button(new Rect(400, 520, 55, 55), "", "hit"))
				{
					
					GameObject newCard = DealCard();
					
					newCard.transform.position = posHit4.transform.position;
					newCard.name = "hit4";
					playersHitCard4 = GameObject.Find("hit4");
					WhatCard card1s = (WhatCard) playersHitCard4.GetComponent(typeof(WhatCard));
					int card1Value = card1s.cardNumber;
					
					
					if(card1Value == 11)
					{
						howManyAces++;
						playersHand += 11;
					}else{
						playersHand += card1Value;
					}
					CheckSum();
					playerHit4 = false;
					playerHit5 = true;
				}
			}
			
			// hit button 5
			if(playerHit5)
			{
				if(GUI.Button(new Rect(400, 520, 55, 55), "", "hit"))
				{
					
					GameObject newCard = DealCard();
					
					newCard.transform.position = posHit5.transform.position;
					newCard.name = "hit5";
					playersHitCard5 = GameObject.Find("hit5");
					WhatCard card1s = (WhatCard) playersHitCard5.GetComponent(typeof(WhatCard));
					int card1Value = card1s.cardNumber;
					
					
					if(card1Value == 11)
					{
						howManyAces++;
						playersHand += 11;
					}else{
						playersHand += card1Value;
					}
					CheckSum();
					playerHit5 = false;
				}
			}

		}
	}
	
	
	
	// MAIN FUNCTIONS
	public IEnumerator StartDealing()
	{
		//first card dealt for player
		yield return new WaitForSeconds(waitTime);
		// Deals player, dealer, player, then a face-down placeholder for the dealer's second card.
		// That card is only drawn in FinishDealersHand. Aces are added as 11 here and reduced
		// later by CheckSum.
		GameObject newCard3 = DealCard();
		
		newCard3.transform.position = pPos1.transform.position;
		newCard3.name = "playerFirst";
		playerFirstCard = GameObject.Find("playerFirst");
		WhatCard card3 = (WhatCard) playerFirstCard.GetComponent(typeof(WhatCard));
		int card1Value = card3.cardNumber;

		if(card1Value == 11) howManyAces++;
		 playersHand += card1Value;
		 
		//first card dealt for dealer
		yield return new WaitForSeconds(waitTime);
		GameObject newCard1 = DealCard();	
		
		newCard1.transform.position = dpos1.transform.position;
		newCard1.name = "dealerFirst";
		dealerFirstCard = GameObject.Find("dealerFirst");
		WhatCard card1 = (WhatCard) dealerFirstCard.GetComponent(typeof(WhatCard));
		
		int dCard1 = card1.cardNumber;
		if(dCard1 == 11) dealerAces++;
		dealersHand += dCard1;
		
		//second card dealt for player
		yield return new WaitForSeconds(waitTime);
		GameObject newCard4 = DealCard();	
		
		newCard4.transform.position = pPos2.transform.position;
		newCard4.name = "playerSecond";
		playerSecondCard = GameObject.Find("playerSecond");
		WhatCard card4 = (WhatCard) playerSecondCard.GetComponent(typeof(WhatCard));
		int card2Value = card4.cardNumber;
	
		if(card2Value == 11) howManyAces++;
		 playersHand += card2Value;
		 
		 // upside card dealt for dealer
		yield return new WaitForSeconds(waitTime);
		 
		// Blank only places a placeholder, so dealersHand still holds one card. At most 11, it
		// cannot trigger a settlement in CheckDealerSum.
		Blank();
		 
		CheckSum();
		CheckDealerSum();
		
		playerTextMesh.text = prefix + playersHand;
		
		playerTextMesh.gameObject.active = true;
		textBackingPlayer.gameObject.active = true;
		dealerTextMesh.text = dPrefix + dealersHand;
		dealerTextMesh.gameObject.active = true;
		textBackingDealer.gameObject.active = true;
		
		// This must stay last. Once OnGUI sees playerHit1 it shows Stand, and the blackjack test
		// in the CheckSum call above only fires while Stand is not yet showing.
		playerHit1 = true;
	}
	
	public void Blank()
	{
		// Placed at dpos2, where FinishDealersHand later puts the dealer's real second card after
		// destroying this one.
		blankCard = (GameObject) Instantiate (blank, dpos2.transform.position, dpos2.transform.rotation); 
		blankCard.name = "blank";
	}
	
	/// <summary>
	/// Each stage draws only if the stage before it ran and keepGoing is still true, then arms the
	/// next stage. The waits let Update refresh keepGoing from the new total. The dealer can hold
	/// at most seven cards.
	/// </summary>
	public IEnumerator FinishDealersHand()
	{
		// destroys upside down dealer card
		Destroy(blankCard);
		
		// first part of the draw - draws second card in dealers hand
		if(dh2 && keepGoing)
		{
			GameObject dealer2 = DealCard();	
			
			dealer2.transform.position = dpos2.transform.position;
			dealer2.name = "dealerSecond";
			dealer2Card = GameObject.Find("dealerSecond");
			WhatCard card2 = (WhatCard) dealer2Card.GetComponent(typeof(WhatCard));
			int dCard2 = card2.cardNumber;
			if(dCard2 == 11)
			{
				dealerAces++;
				dealersHand += 11;
			}else{
				dealersHand += dCard2;
			}
			CheckDealerSum();
			
			dh3 = true;
			
			yield return new WaitForSeconds(waitTime);
		}
		
		
		// second part of the draw - draws third card in dealers hand
		if(dh3 && keepGoing)
		{	
			GameObject dealer3 = DealCard();	
			
			dealer3.transform.position = dpos3.transform.position;
			dealer3.name = "dealer3";
			dealer3Card = GameObject.Find("dealer3");
			WhatCard card3 = (WhatCard) dealer3Card.GetComponent(typeof(WhatCard));
			int dCard3 = card3.cardNumber;
			if(dCard3 == 11)
			{
				dealerAces++;
				dealersHand += 11;
			}else{
				dealersHand += dCard3;
			}
			CheckDealerSum();
			
			dh4 = true;	
			
			yield return new WaitForSeconds(waitTime);
		}
		
		// third part of the draw - draws fourth card in dealers hand
		if(dh4 && keepGoing)
		{
			GameObject dealer4 = DealCard();	
			
			dealer4.transform.position = dpos4.transform.position;
			dealer4.name = "dealer4";
			dealer4Card = GameObject.Find("dealer4");
			WhatCard card4 = (WhatCard) dealer4Card.GetComponent(typeof(WhatCard));
			int dCard4 = card4.cardNumber;
			if(dCard4 == 11)
			{
				dealerAces++;
				dealersHand += 11;
			}else{
				dealersHand += dCard4;
			}
			CheckDealerSum();
			
			dh5 = true;
			
			yield return new WaitForSeconds(waitTime);
		}
		
		// fourth part of the draw - draws fifth card in dealers hand
		if(dh5 && keepGoing)
		{
			
			GameObject dealer5 = DealCard();	
			
			dealer5.transform.position = dpos5.transform.position;
			dealer5.name = "dealer5";
			dealer5Card = GameObject.Find("dealer5");
			WhatCard card5 = (WhatCard) dealer5Card.GetComponent(typeof(WhatCard));
			int dCard5 = card5.cardNumber;
			if(dCard5 == 11)
			{
				dealerAces++;
				dealersHand += 11;
			}else{
				dealersHand += dCard5;
			}
			CheckDealerSum();
			
			dh6 = true;
			
			yield return new WaitForSeconds(waitTime);
		}
		
		// fifth part of the draw - draws sixth card in dealers hand
		if(dh6 && keepGoing)
		{
			
			GameObject dealer6 = DealCard();	
			
			dealer6.transform.position = dpos6.transform.position;
			dealer6.name = "dealer6";
			dealer6Card = GameObject.Find("dealer6");
			WhatCard card6 = (WhatCard) dealer6Card.GetComponent(typeof(WhatCard));
			int dCard6 = card6.cardNumber;
			if(dCard6 == 11)
			{
				dealerAces++;
				dealersHand += 11;
			}else{
				dealersHand += dCard6;
			}
			CheckDealerSum();
			
			dh7 = true;
			
			yield return new WaitForSeconds(waitTime);
		}
		
		// sixth part of the draw - draws seventh card in dealers hand
		if(dh7 && keepGoing)
		{
			
			GameObject dealer7 = DealCard();	
			
			dealer7.transform.position = dpos7.transform.position;
			dealer7.name = "dealer7";
			dealer7Card = GameObject.Find("dealer7");
			WhatCard card7 = (WhatCard) dealer7Card.GetComponent(typeof(WhatCard));
			int dCard7 = card7.cardNumber;
			if(dCard7 == 11)
			{
				dealerAces++;
				dealersHand += 11;
			}else{
				dealersHand += dCard7;
			}
			CheckDealerSum();
		}
		
		GetTotals();
	}
	
	// Determins the winner by comparing the player and dealers totals
	// and awarding or taken bets and turning on/off GUI elements for
	// win/lose/push
	
	public void GetTotals()
	{
		if (dealersHand == playersHand)
		{
			Tie();
		}
		
		// The < 21 guards skip dealer totals that CheckDealerSum has already settled: over 21 as a
		// player win, 21 as a dealer blackjack. A dealer 21 against a player 21 falls to the push
		// above.
		if (dealersHand > playersHand && dealersHand < 21)
		{
			Lose();
		}
		
		if (dealersHand < playersHand && dealersHand < 21)
		{
			Win();
		}
	}
	
	//  Player sum error checking to allow the ace value to change from 11 to 1
	//  Also functions to trigger busted gui and playerblackjack or turn on/off it
	
	
	public void CheckSum()
	{
		
				
		// Each ace drops from 11 to 1 only as needed: A, 9, 5 is 25, then 15 with the ace as 1.
		while(playersHand > 21 && howManyAces > 0)
		{
			howManyAces--;
			playersHand -= 10;  // changes the value of the ace from 11 returns 10 to current value 1
		}
		
		
		playerTextMesh.text = prefix + playersHand;
	
		// The stake already left cash when it was placed, so Bust only zeroes it.
		if(playersHand > 21) Bust();
		// a blackjack is 21 on the first two cards, before any hit or double down
		if(playersHand == 21 && !showStandButton && !hideHitButtons) PlayerBlackJack();
	}
	
	//  Dealer sum error checking to allow the ace value to change from 11 to 1
	//  Also triggers a player win when the dealer busts, or the dealer blackjack
	
	public void CheckDealerSum()
	{
		// checks errors in dealer hand total
		while(dealersHand > 21 && dealerAces > 0)
		{
			dealerAces--;
			dealersHand -= 10;  // changes the card value to 1
		}
		
		
		
		dealerTextMesh.text = dPrefix + dealersHand;
		
		// A dealer bust pays the player here, even mid-draw. The total is then over 17, so
		// keepGoing stops further cards.
		if(dealersHand > 21) Win();
		if(dealersHand == 21 && playersHand != 21) DealerBlackJack();
	}
	
	
	// GUI functions for winning and losing
	public void Bust()
	{
		print("YOU BUSTED");

		bustedText.active = true;
		bustedCube.active = true;
		hideHitButtons = true;
		showStandButton = false;
		showDoubleDown = false;
		madeBet = false;
		placeBet = 0;
		yourBet.gameObject.active = false;
		showRebetButton = true;
		
	
	}
	
	public void Win()
	{
		print("WINNER");
	
		youWinText.active = true;
		youWinCube.active = true;
		// Pays the stake back plus an equal win: a bet of 100 returns 200.
		int winnings = placeBet*2;
		cash = cash + winnings;
		placeBet = 0;
		iTweenEvent.GetEvent(bounceCashText, "cash").Play();
		madeBet = false;
		yourBet.gameObject.active = false;
		showRebetButton = true;
	
	}
	
	public void Lose()
	{
		print("You Losttt!!!");
		
		youLoseText.active = true;
		youLoseCube.active = true;
		placeBet = 0;
		madeBet = false;
		yourBet.gameObject.active = false;
		showRebetButton = true;

	}
	
	public void Tie()
	{
		print("It's a Push or Tie");
	
		pushText.active = true;
		pushCube.active = true;
		madeBet = false;
		yourBet.gameObject.active = false;
		// A push returns only the stake.
		cash = cash + placeBet;
		placeBet = 0;
		showRebetButton = true;
	}
	
	public void DealerBlackJack()
	{
		print("BLACKJACK");
		
		dBJText.active = true;
		dBJCube.active = true;
		placeBet = 0;
		madeBet = false;
		yourBet.gameObject.active = false;
		showRebetButton = true;
		
	}
	
	public void PlayerBlackJack()
	{
		print("YOU THE MAN 21 Blackjack");
		
		pBJText.active = true;
		pBJCube.active = true;
		hideHitButtons = true;
		showStandButton = false;
		showDoubleDown = false;
		// Pays 2.5 times the stake, the bet back plus 3 to 2. A bet of 5 gives 12.5 and the cast
		// drops the half, so cash of 995 ends at 1007.
		float winningBlackjack = placeBet*2.5f;
		
		// cast the float back to an integer for display purposes!!!!!!
		cash = (int)(cash + winningBlackjack);
		iTweenEvent.GetEvent(bounceCashText, "cash").Play();
		
		placeBet = 0;
		madeBet = false;
		yourBet.gameObject.active = false;
		
		showRebetButton = true;
		
		
		
		
	}
	
	// deals a random card from the remaining cards and takes it out of them
	public GameObject DealCard()
	{
		if(cards.Count == 0) ResetDeck();
	
		// The int overload of Range excludes the maximum, so the index stays within cards. deck
		// must hold at least one card, or the refill leaves nothing to index.
		int randomCard = Random.Range(0, cards.Count);
		GameObject result = Instantiate(cards[randomCard]) as GameObject;
		// Removing the drawn entry means no prefab repeats until the remaining cards run out and
		// are refilled.
		cards.RemoveAt(randomCard);
		
		return result;
	}
	
	// refills the remaining cards from the full deck
	public void ResetDeck()
	{
		cards.Clear();
		// Copies the references, so removing from cards leaves deck intact for the next refill.
		cards.AddRange(deck);
	}
	
	// Destroys player and dealer objects
	public void DestroyAll()
	{
		if(playerFirstCard != null) Destroy(playerFirstCard);
		if(playerSecondCard != null) Destroy(playerSecondCard);
		
		if(playersHitCard1 != null) Destroy(playersHitCard1);
		if(playersHitCard2 != null) Destroy(playersHitCard2);
		if(playersHitCard3 != null) Destroy(playersHitCard3);
		if(playersHitCard4 != null) Destroy(playersHitCard4);
		if(playersHitCard5 != null) Destroy(playersHitCard5);
		
		if(dealerFirstCard != null) Destroy(dealerFirstCard);
		if(dealer2Card != null) Destroy(dealer2Card);
		if(dealer3Card != null) Destroy(dealer3Card);
		if(dealer4Card != null) Destroy(dealer4Card);
		if(dealer5Card != null) Destroy(dealer5Card);
		if(dealer6Card != null) Destroy(dealer6Card);
		if(dealer7Card != null) Destroy(dealer7Card);
		
		if(blankCard != null) Destroy(blankCard);
		if(doubleDown != null) Destroy(doubleDown);
		
		playerTextMesh.gameObject.active = false;
		textBackingPlayer.gameObject.active = false;
		dealerTextMesh.gameObject.active = false;
		textBackingDealer.gameObject.active = false;

		youWinText.active = false;
		youWinCube.active = false;
		youLoseText.active = false;
		youLoseCube.active = false;
		bustedText.active = false;
		bustedCube.active = false;
		pushText.active = false;
		pushCube.active = false;
		dBJText.active = false;
		dBJCube.active = false;
		pBJText.active = false;
		pBJCube.active = false;
		
		playerHit1 = false;
		playerHit2 = false;
		playerHit3 = false;
		playerHit4 = false;
		playerHit5 = false;
		
		// dh2 is never cleared here, so each dealer draw chain starts again at the second card.
		dh3 = false;
		dh4 = false;
		dh5 = false;
		dh6 = false;
		dh7 = false;
	
		// Ace counts and hand totals must return to zero, since the next deal only adds onto them.
		howManyAces = 0;
		dealerAces = 0;
		
		playersHand = 0;
		dealersHand = 0;
		
	}
	
}
