/*
 * Holds one TaltatroObject reference; the setter accepts null or an instance whose runtime type is
 * TaltatroObject or derives from it.
 */
using SimpleJson;

namespace FenriRix
{
	public class TaltatroReferenceObject
	{
		private TaltatroObject mTaltatroObject = null;

		public TaltatroReferenceObject ()
		{
		}

		public TaltatroObject taltatroObject {
			get{ return mTaltatroObject;}
			set {
				if (value != null && value.GetType () != typeof(TaltatroObject) 
					&& !typeof(TaltatroObject).IsAssignableFrom (value.GetType()))
					return;
				mTaltatroObject = value;
			}
		}
	}
}
