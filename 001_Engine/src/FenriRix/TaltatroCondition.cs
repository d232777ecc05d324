using System;
using System.Collections;

namespace FenriRix
{
	/// <summary>
	/// TaltatroCondition API class to provide data query condition.
	/// </summary>
	public class TaltatroCondition
	{
		
		/// <summary>
		/// "cond" marks a single comparison; "$or" and "$and" mark a condition combined by add.
		/// </summary>
		internal string mType;
		/// <summary>
		/// For "cond" this holds one ArrayList of field, operator and optional value; for
		/// "$or"/"$and" it holds the combined parts.
		/// </summary>
		internal ArrayList mConditions = new ArrayList (); 

		/// <summary>
		/// Protected, so instances come only from the static factories, add, or subclasses.
		/// </summary>
		protected TaltatroCondition()
		{
			mType = "cond";
		}

		/// <summary>
		/// Creates a TaltatroCondition from 3 parameters.
		/// </summary>
		/// <param name='arg1'>
		/// DataObject field name.
		/// </param>
		/// <param name='type'>
		/// One of the conditional operator. It should be one of the predefined constants:
		/// <list type="bullet">
		/// <item>
		/// <term>LT</term>
		/// </item>
		/// <item>
		/// <term>LT_OR_EQ</term>
		/// </item>
		/// <item>
		/// <term>EQ</term>
		/// </item>
		/// <item>
		/// <term>NEQ</term>
		/// </item>
		/// <item>
		/// <term>GT_OR_EQ</term>
		/// </item>
		/// <item>
		/// <term>GT</term>
		/// </item>
		/// <item>
		/// <term>ISNULL</term>
		/// </item>
		/// <item>
		/// <term>ISNOTNULL</term>
		/// </item>
		/// <item>
		/// <term>CONTAINS</term>
		/// </item>
		/// <item>
		/// <term>NOTCONTAINS</term>
		/// </item>
		/// <item>
		/// <term>STARTSWITH</term>
		/// </item>
		/// <item>
		/// <term>NOTSTARTSWITH</term>
		/// </item>
		/// <item>
		/// <term>ENDSWITH</term>
		/// </item>
		/// <item>
		/// <term>NOTENDSWITH</term>
		/// </item>
		/// <item>
		/// <term>IN</term>
		/// </item>
		/// <item>
		/// <term>NOTIN</term>
		/// </item>
		/// </list>
		/// </param>
		/// <param name='arg2'>
		/// The value that 'arg1' is compared with
		/// </param>
		/// <returns>
		/// The cond.
		/// </returns>
		public static TaltatroCondition cond (string arg1, string type, object arg2)
		{
			ArrayList param = new ArrayList ();
			param.Add (arg1);
			param.Add (type);
			// A null value is left out, giving a two-item list; eq("a", null) then has the same
			// shape as isNull("a") but with EQ.
			if (arg2 != null)
				param.Add (arg2);
	        
			TaltatroCondition _cond = new TaltatroCondition ();
			_cond.mConditions.Add (param);
	        
			return _cond;
		}
		
		public static TaltatroCondition selectIn (string arg1, IList arg2)
		{
			ArrayList param = new ArrayList ();
			param.Add (arg1);
			param.Add (IN);
			// Unlike cond, a null list is still added, so this entry always has three items.
			param.Add (arg2);

			TaltatroCondition _cond = new TaltatroCondition ();
			_cond.mConditions. Add (param);

			return _cond;
		}
		
		public static TaltatroCondition notSelectIn (string arg1, IList arg2)
		{
			ArrayList param = new ArrayList ();
			param.Add (arg1);
			param.Add (NOTIN);
			param.Add (arg2);

			TaltatroCondition _cond = new TaltatroCondition ();
			_cond.mConditions.Add (param);

			return _cond;
		}
		
		public static TaltatroCondition lt (string arg1, System.Object arg2)
		{
			return cond (arg1, LT, arg2);
		}
		
		public static TaltatroCondition ltOrEq (string arg1, System.Object arg2)
		{
			return cond (arg1, LT_OR_EQ, arg2);
		}
		
		public static TaltatroCondition eq (string arg1, System.Object arg2)
		{
			return cond (arg1, EQ, arg2);
		}
		
		public static TaltatroCondition neq (string arg1, System.Object arg2)
		{
			return cond (arg1, NEQ, arg2);
		}
		
		public static TaltatroCondition gtOrEq (string arg1, System.Object arg2)
		{
			return cond (arg1, GT_OR_EQ, arg2);
		}
		
		public static TaltatroCondition gt (string arg1, System.Object arg2)
		{
			return cond (arg1, GT, arg2);
		}
		
		public static TaltatroCondition isNull (string arg1)
		{
			return cond (arg1, ISNULL, null);
		}
		
		public static TaltatroCondition isNotNull (string arg1)
		{
			return cond (arg1, ISNOTNULL, null);
		}
		
		public static TaltatroCondition contains (string arg1, System.Object arg2)
		{
			return cond (arg1, CONTAINS, arg2);
		}

		public static TaltatroCondition notContains (string arg1, System.Object arg2)
		{
			return cond (arg1, NOTCONTAINS, arg2);
		}

		public static TaltatroCondition startsWith (string arg1, string arg2)
		{
			return cond (arg1, STARTSWITH, arg2);
		}
		
		public static TaltatroCondition notStartsWith (string arg1, string arg2)
		{
			return cond (arg1, NOTSTARTSWITH, arg2);
		}

		public static TaltatroCondition endsWith (string arg1, string arg2)
		{
			return cond (arg1, ENDSWITH, arg2);
		}

		public static TaltatroCondition notEndsWith (string arg1, string arg2)
		{
			return cond (arg1, NOTENDSWITH, arg2);
		}
		
		public TaltatroCondition or (TaltatroCondition arg)
		{
			return add ("$or", arg);
		}
		
		public TaltatroCondition and (TaltatroCondition arg)
		{
			return add ("$and", arg);
		}

		/// <summary>
		/// Builds a new condition; neither operand's list is modified, but the parts they hold are
		/// shared, not copied.
		/// </summary>
		private TaltatroCondition add (string type, TaltatroCondition arg)
		{
			TaltatroCondition _cond = new TaltatroCondition ();
			_cond.mType = type;
	        
			// Same-type chains are flattened: eq("a",1).or(eq("b",2)).or(eq("c",3)) gives one
			// "$or" with three parts. A single comparison is always added whole, since its type is
			// "cond".
			if (this.mType.Equals (type)) {
				foreach (object o in this.mConditions) {
					_cond.mConditions.Add (o);
				}
			} else {
				// A different type is nested: a.or(b).and(c) gives "$and" over ["$or" over a, b]
				// and c.
				_cond.mConditions.Add (this);
			}
	        
			// arg must not be null, as its type is read here. Its parts follow this condition's,
			// keeping left-to-right order.
			if (arg.mType.Equals (type)) {
				foreach (object o2 in arg.mConditions) {
					_cond.mConditions.Add (o2);
				}
			} else {
				_cond.mConditions.Add (arg);
			}
	        
			return _cond;
		}

		public const string LT = "$lt";
		public const string LT_OR_EQ = "$lte";
		public const string EQ = "$eq";
		public const string NEQ = "$ne";
		public const string GT_OR_EQ = "$gte";
		public const string GT = "$gt";
		/// <summary>
		/// ISNULL and ISNOTNULL lack the "$" prefix the other operators carry.
		/// </summary>
		public const string ISNULL = "ISNULL";
		public const string ISNOTNULL = "ISNOTNULL";
		internal const string MONGO_EXISTS = "$exists";
		public const string CONTAINS = "$contains";
		public const string NOTCONTAINS = "$notContains";
		public const string STARTSWITH = "$starts";
		public const string NOTSTARTSWITH = "$notStarts";
		public const string ENDSWITH = "$ends";
		public const string NOTENDSWITH = "$notEnds";
		public const string IN = "$in";
		public const string NOTIN = "$nin";
	}
}
