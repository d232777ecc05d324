// Plain stand-in of the iTween Visual Editor plug-in (not its code): Play() logs which tween played on which object.
using UnityEngine;

public class iTweenEvent : MonoBehaviour
{
	public string tweenName;

	public static iTweenEvent GetEvent(GameObject obj, string name)
	{
		return new iTweenEvent { tweenName = name, target = obj };
	}

	GameObject target;

	public void Play()
	{
		Debug.Log("iTween: " + tweenName + " on " + (target == null ? "nothing" : target.name));
	}
}
