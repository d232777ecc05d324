/*
 * Abstract storage backend: subclasses implement table creation and the insert, query, update,
 * delete and updateData commands, each passed as a multimap of commands. The protected helpers map
 * values and types to NUMERIC or TEXT column types.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FenriRix
{
	public abstract class TaltatroDataProvider
	{
		public abstract TaltatroError createTable(Object obj, string canonicalClassName);
		
		public abstract TaltatroError insert(LinkedListMultimap<string, Object> commands);
		
		public abstract IList query (LinkedListMultimap<string, Object> commands, TaltatroError error);
		
		public abstract TaltatroError update (LinkedListMultimap<string, Object> commands);
		
		public abstract TaltatroError delete (LinkedListMultimap<string, Object> commands);
		
		public abstract TaltatroError updateData (LinkedListMultimap<string, Object> commands);

		protected string dbTypeByObject (Object obj)
		{
			if (ReflectiveFieldHelper.IsNumber (obj))
				return "NUMERIC";
			return "TEXT";
		}
		
		/// <summary>
		/// Primitive types also count as numeric, so typeof(bool) gives NUMERIC while
		/// typeof(string) gives TEXT.
		/// </summary>
		protected string dbTypeByType (System.Type clazz)
		{
			if (ReflectiveFieldHelper.IsNumberType (clazz) || clazz.IsPrimitive)
				return "NUMERIC";
			return "TEXT";
		}
	}
}
