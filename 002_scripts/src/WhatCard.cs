using UnityEngine;

public class WhatCard : MonoBehaviour {

	public int cardNumber;
	
	// Use this for initialization
	void Start () {

		// Logs this card's number once, when the object starts.
		print("I am Nuber: " + cardNumber);

	}
}
