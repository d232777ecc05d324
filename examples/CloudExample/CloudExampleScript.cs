/*
 * Once started, the component initializes the SDK with its application id, saves one Score object
 * with a player and points, then queries Score objects by the saved id and prints each one found.
 * Each of its three ways out sets done, which the host loop polls to stop running frames.
 */
using System.Collections;
using FenriRix;
using UnityEngine;

/// <summary>A Unity script: starts the SDK, saves a score to the cloud and reads it back with a query.</summary>
public class CloudExampleScript : MonoBehaviour
{
	public string applicationId = "CloudExample0123456789abcdefghijklmnopqr";
	public bool done;

	void Start()
	{
		if (!TaltatroCore.initializeCore(applicationId)) {
			print("initializeCore refused the application id");
			done = true;
			return;
		}
		StartCoroutine(SaveAndQuery());
	}

	IEnumerator SaveAndQuery()
	{
		TaltatroObject score = TaltatroObject.create("Score");
		score.put("Player", "alice");
		score.put("Points", 21);
		TaltatroError saveError = null;
		// The callback only stores the error, and the check after the yield reads it.
		yield return score.saveCoroutine((bool saved, TaltatroError error) => saveError = error);
		if (!saveError.isOk()) {
			print("save failed: " + saveError);
			done = true;
			yield break;
		}
		print("saved " + score.ObjectId);

		TaltatroQuery query = TaltatroQuery.Builder.createBuilder().query("Score").where(TaltatroCondition.eq("_Id", score.ObjectId)).build();
		yield return query.runQueryCoroutine((IList result, TaltatroError error) => {
			if (!error.isOk())
				print("query failed: " + error);
			else
				foreach (TaltatroObject found in result)
					print(string.Format("read back {0}: Player={1} Points={2}", found.ObjectId, found.get("Player"), found.get("Points")));
		});
		done = true;
	}
}
