using System;

namespace FenriRix
{
	/// <summary>
	/// Marks a field or property of a TaltatroObject that is saved and loaded with it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class TaltatroExpose : Attribute
	{
	}

	/// <summary>
	/// Marks a field or property that holds a reference to another TaltatroObject.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class TaltatroReference : Attribute
	{
	}

	/// <summary>
	/// Names the table of a TaltatroObject class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TaltatroObjectName : Attribute
	{
		/// <summary>
		/// Attribute arguments must be compile-time constants, so each class gives its table name
		/// as a literal.
		/// </summary>
		public TaltatroObjectName(string objectName)
		{
			ObjectName = objectName;
		}

		public string ObjectName {
			get;
			private set;
		}
	}
}
