/*
 * Fills an on-screen progress bar over time. Each time it fills, it empties, the level goes up,
 * 100 cash is added to dealScript, and a star and bonus text show briefly. Update advances the
 * fill and sets the level labels, OnGUI draws two buttons and the bar, and the DisplayBonus
 * coroutine runs the timed bonus steps.
 */
using UnityEngine;
using System.Collections;

public class ProgressBar : MonoBehaviour
{
	public float barDisplay; //current progress
	public Vector2 pos = new Vector2(20,40);
	public Vector2 size = new Vector2(60,20);
	public Texture2D progressBarEmpty;
	public Texture2D progressBarFull;
	public float howFast = 0.05f;
	public GameObject star;
	public float delay1 = 1;
	public float delay2;
	public GameObject bonusText;
	public TextMesh levelNumber;
	public TextMesh levelName;
	public int level = 1;
	public Deal dealScript;
	public GUISkin pokerSkin;
	void Update()
	{
		
		// Scaling by deltaTime keeps the rate independent of frame rate; at 0.05 per second the
		// bar fills in about 20 seconds.
		barDisplay += Time.deltaTime * howFast;
		
		if(barDisplay >=1)
		{
			// Any overshoot past 1 is dropped.
			barDisplay = 0;
			StartCoroutine(DisplayBonus());
			
		}
		levelNumber.text = level.ToString();
		
		// Past level 5 the label keeps its level 5 text.
		if(level == 1) levelName.text = "Beginner    1/50";
		if(level == 2) levelName.text = "Hit Man    50/100";
		if(level == 3) levelName.text = "Marksman    100/500";
		if(level == 4) levelName.text = "Money Maker    500/1000";
		if(level == 5) levelName.text = "Professional    1000/5000"; 
	
	}
	
void OnGUI() //draw the GUI
	{
		GUI.skin = pokerSkin;
		if(GUI.Button(new Rect(20, 455, 115, 115), "", "post")){
               	print("GETTING MORE CHIPS");
       		}
		if(GUI.Button(new Rect(20, 340, 115, 115), "", "more")){
               	print("POSTING TO WALL");
       		}
		
 		//draw the background:
		GUI.BeginGroup (new Rect (pos.x, pos.y, size.x, size.y));
		GUI.Box (new Rect(0,0, size.x, size.y),progressBarEmpty);

		//draw the filled in part:
		GUI.BeginGroup(new Rect(0,0, size.x * barDisplay, size.y));
		// The enclosing group is only size.x * barDisplay wide, so this full-width box is clipped
		// to the filled fraction; 0.5 of 60 shows 30 pixels.
		GUI.Box (new Rect(0,0, size.x, size.y),progressBarFull);
		GUI.EndGroup();
		
		GUI.EndGroup();
		
	}	
	
	IEnumerator DisplayBonus()
	{
		level ++;	
		bonusText.gameObject.active = true;
		star.gameObject.active = true;
		dealScript.cash +=100;
		// The star's "bonus" tween starts after delay1 seconds, and both objects are hidden delay2
		// seconds later.
		yield return new WaitForSeconds (delay1);
		iTweenEvent.GetEvent(star, "bonus").Play();
		yield return new WaitForSeconds (delay2);
		star.gameObject.active = false;
		bonusText.gameObject.active = false;
	}
}
