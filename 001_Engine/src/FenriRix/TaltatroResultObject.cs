/*
 * Holds a created flag and the update time as text.
 */
using UnityEngine;

namespace FenriRix
{
	internal class TaltatroResultObject : TaltatroObject
	{
		[TaltatroExpose] public bool Created = false;
		[TaltatroExpose] public string UpdatedAt = "";
	}
}
