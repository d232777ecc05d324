using UnityEngine;
using FenriRix;

namespace FenriRix
{	
	/// <summary>
	/// Holds two result values, each starting at -1 until it is set.
	/// </summary>
	class ValidationOut{		
		
		public int ret = -1;
		public int taltatroStatus = -1;
	}

}
