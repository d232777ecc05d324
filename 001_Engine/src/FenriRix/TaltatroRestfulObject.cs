/*
 * Holds a response code, a nested TaltatroResultObject and a ticket string.
 */
using UnityEngine;

namespace FenriRix
{
	internal class TaltatroRestfulObject : TaltatroObject
	{
		[TaltatroExpose] public int Code = 0;
		[TaltatroExpose] public TaltatroResultObject Result = null;
		[TaltatroExpose] public string Ticket = "";
	}
}
