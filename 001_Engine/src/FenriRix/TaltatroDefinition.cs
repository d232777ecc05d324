/*
 * Holds shared constants: the default timeout that the cache calls pass to callServer, and the
 * underscore-prefixed JSON key names.
 */
namespace FenriRix
{
	public class TaltatroDefinition
	{
		public TaltatroDefinition ()
		{
		}

		public const int DEFAULT_TIMEOUT = 15000;
        
		/// <summary>
		/// These keys are static fields, not const or readonly, so any code can reassign them at
		/// runtime and change the name seen by every reader.
		/// </summary>
		public static string KEY_JSON_CLASSNAME = "_ClassName";
		public static string KEY_JSON_TABLE_NAME = "_TableName";
		public static string KEY_JSON_OBJECTID = "_Id";
		public static string KEY_JSON_CREATION_TIME = "_CreationTime";
		public static string KEY_JSON_MODIFIED_TIME = "_ModifiedTime";
		public static string KEY_JSON_DATA_TYPE = "_DataType";
		public static string KEY_JSON_VALUE_SET = "_ValueSet";
		public static string KEY_JSON_REFERENCE_TYPE = "_ReferenceType";
		public static string KEY_JSON_FILE_REFERENCE_TYPE = "_FileType";
		public static string KEY_JSON_REFERENCE_DIRTY_FLAG = "_ReferenceDirtyFlag";
		public static string KEY_JSON_REFERENCE_VALUE = "_Object";
		public static string KEY_JSON_PERMISSION = "_ACL";
		public static string KEY_JSON_LOCAL_STORAGE_OPS = "_LocalStroageOps";
		public static string KEY_JSON_CLOUD_STORAGE_OPS = "_CloudStroageOps";
		public static string KEY_JSON_HASH_CODE = "_TaltatroHashCode";
		public static string KEY_JSON_DIRTY_FLAG = "_DirtyFlag";
	}
}
