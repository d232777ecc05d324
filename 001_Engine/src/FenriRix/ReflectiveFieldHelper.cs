/*
 * Uses reflection to find which fields and properties of a type take part in Taltatro object
 * handling, and caches the result per type. GetAllFields and GetAllProperties walk a type and its
 * base classes. GetFieldsAndProperties wraps each member in an InternalValueType, so fields and
 * properties are read and written the same way. collectProperties keeps only members marked
 * TaltatroExpose or TaltatroReference, and fills the static caches and a two-way type/table-name
 * map. getProperty, isReferenceType and getTableName read only those caches, so collectProperties
 * must run for a type first, either directly or through getPropertyType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 219
namespace FenriRix
{
    /// <summary>
    /// Gives one interface over a PropertyInfo or a FieldInfo. Every member checks which of the two
    /// mTypeInfo is, casts it, and returns a neutral result when it is neither.
    /// </summary>
    internal class InternalValueType
    {
        object mTypeInfo;

        /// <summary>
        /// A null typeInfo is stored as is, and every member then throws when it calls GetType on
        /// it.
        /// </summary>
        public InternalValueType(object typeInfo)
        {
            mTypeInfo = typeInfo;
        }

        public string Name
        {
            get
            {
                if (typeof(System.Reflection.PropertyInfo).IsAssignableFrom(mTypeInfo.GetType()))
                {
                    return ((System.Reflection.PropertyInfo)mTypeInfo).Name;
                }
                else if (typeof(System.Reflection.FieldInfo).IsAssignableFrom(mTypeInfo.GetType()))
                {
                    return ((System.Reflection.FieldInfo)mTypeInfo).Name;
                }
                // Placeholder name returned when the wrapped object is neither a property nor a
                // field.
                return ">____<";
            }
        }

        public Type DataType
        {
            get
            {
                if (typeof(System.Reflection.PropertyInfo).IsAssignableFrom(mTypeInfo.GetType()))
                {
                    return ((System.Reflection.PropertyInfo)mTypeInfo).PropertyType;
                }
                else if (typeof(System.Reflection.FieldInfo).IsAssignableFrom(mTypeInfo.GetType()))
                {
                    return ((System.Reflection.FieldInfo)mTypeInfo).FieldType;
                }
                return null;
            }
        }

        public bool IsTaltatroExpose
        {
            get
            {
                if (typeof(System.Reflection.PropertyInfo).IsAssignableFrom(mTypeInfo.GetType()))
                {
                    return ((System.Reflection.PropertyInfo)mTypeInfo).GetCustomAttributes(typeof(TaltatroExpose), false).Length > 0;
                }
                else if (typeof(System.Reflection.FieldInfo).IsAssignableFrom(mTypeInfo.GetType()))
                {
                    return ((System.Reflection.FieldInfo)mTypeInfo).GetCustomAttributes(typeof(TaltatroExpose), false).Length > 0;
                }
                return false;
            }
        }

        public bool IsTaltatroReference
        {
            get
            {
                if (typeof(System.Reflection.PropertyInfo).IsAssignableFrom(mTypeInfo.GetType()))
                {
                    return ((System.Reflection.PropertyInfo)mTypeInfo).GetCustomAttributes(typeof(TaltatroReference), false).Length > 0;
                }
                else if (typeof(System.Reflection.FieldInfo).IsAssignableFrom(mTypeInfo.GetType()))
                {
                    return ((System.Reflection.FieldInfo)mTypeInfo).GetCustomAttributes(typeof(TaltatroReference), false).Length > 0;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns null when the wrapped object is neither kind. Property reads pass no index
        /// arguments, so this expects a non-indexed property.
        /// </summary>
        public object GetValue(object instance)
        {
            object value = null;
            if (typeof(System.Reflection.PropertyInfo).IsAssignableFrom(mTypeInfo.GetType()))
            {
                System.Reflection.PropertyInfo propInfo = (System.Reflection.PropertyInfo)mTypeInfo;
                value = propInfo.GetValue(instance, null);
            }
            else if (typeof(System.Reflection.FieldInfo).IsAssignableFrom(mTypeInfo.GetType()))
            {
                System.Reflection.FieldInfo fieldInfo = (System.Reflection.FieldInfo)mTypeInfo;
                value = fieldInfo.GetValue(instance);
            }
            return value;
        }

        /// <summary>
        /// Does nothing when the wrapped object is neither a property nor a field.
        /// </summary>
        public void SetValue(object instance, object value)
        {
            if (typeof(System.Reflection.PropertyInfo).IsAssignableFrom(mTypeInfo.GetType()))
            {
                System.Reflection.PropertyInfo propInfo = (System.Reflection.PropertyInfo)mTypeInfo;
                propInfo.SetValue(instance, value, null);
            }
            else if (typeof(System.Reflection.FieldInfo).IsAssignableFrom(mTypeInfo.GetType()))
            {
                System.Reflection.FieldInfo fieldInfo = (System.Reflection.FieldInfo)mTypeInfo;
                fieldInfo.SetValue(instance, value);
            }
        }
    }


    internal class ReflectiveFieldHelper
    {
        /// <summary>
        /// Per type, the names of collected members that count as references: those marked
        /// TaltatroReference or typed TaltatroFile.
        /// </summary>
        static Dictionary<Type, ArrayList> refProperties = new Dictionary<Type, ArrayList>();

        /// <summary>
        /// Per type, maps each collected member name to its wrapper. A key here means
        /// collectProperties has already run for that type.
        /// </summary>
        static Dictionary<Type, Dictionary<string, InternalValueType>> typeProperties = new Dictionary<Type, Dictionary<string, InternalValueType>>();

        /// <summary>
        /// Two-way map between table name and type. Because of the ContainsKey guards, the first
        /// type registered for a name keeps it.
        /// </summary>
        static Dictionary<string, Type> mmTableNameType = new Dictionary<string, Type>();
        static Dictionary<Type, string> mmTypeTableName = new Dictionary<Type, string>();

        /// <summary>
        /// Collects the type on first use, then returns a new ArrayList of InternalValueType
        /// wrappers, so callers can change the list without touching the cache. Returns null for a
        /// null type.
        /// </summary>
        public static ArrayList getPropertyType(Type type)
        {
            if (type == null)
                return null;
            if (!typeProperties.ContainsKey(type))
            {
                collectProperties(type);
            }
            Dictionary<string, InternalValueType> outValue = null;
            if (!typeProperties.TryGetValue(type, out outValue))
                return null;
            if (outValue != null)
            {
                ArrayList list = new ArrayList();
                foreach (KeyValuePair<string, InternalValueType> v in outValue)
                    list.Add(v.Value);
                return list;
            }
            return null;
        }

        /// <summary>
        /// Reads only the cache and never collects. For a type not yet collected, or a name that
        /// was not marked, the result is null.
        /// </summary>
        public static InternalValueType getProperty(Type type, string propertyName)
        {
            if (type == null || propertyName == null)
                return null;
            if (!typeProperties.ContainsKey(type)) return null;
            Dictionary<string, InternalValueType> outValue = null;
            if (typeProperties.TryGetValue(type, out outValue) && outValue != null)
            {
                InternalValueType value = null;
                outValue.TryGetValue(propertyName, out value);
                return value;
            }
            return null;
        }

        /// <summary>
        /// Accepts direct types plus any TaltatroObject subtype, list, dictionary or DateTime. For
        /// example, List&lt;int&gt; passes through the IList check.
        /// </summary>
        public static bool isValidType(Type type)
        {
            if (isDirectSupportedType(type))
                return true;
            if (typeof(TaltatroObject).IsAssignableFrom(type) || typeof(System.Collections.IList).IsAssignableFrom(type) || typeof(System.Collections.IDictionary).IsAssignableFrom(type) || typeof(System.DateTime).IsAssignableFrom(type))
                return true;
            return false;
        }

        /// <summary>
        /// Like getProperty, returns false for any type not yet collected. The name is matched by
        /// value against the cached list.
        /// </summary>
        public static bool isReferenceType(Type type, string propertyName)
        {
            if (!refProperties.ContainsKey(type)) return false;
            ArrayList outValue = null;
            if (refProperties.TryGetValue(type, out outValue) && (outValue != null))
            {
                int index = outValue.IndexOf(propertyName);
                return index >= 0 ? true : false;
            }
            return false;
        }

        /// <summary>
        /// Direct types are strings, the numeric types (with bool counted among them by
        /// IsNumberType) and byte arrays.
        /// </summary>
        public static bool isDirectSupportedType(Type type)
        {
            if (type == typeof(string) || type == typeof(string) || IsNumberType(type) || type == typeof(bool) || type == typeof(byte[]))
                return true;
            return false;
        }

        /// <summary>
        /// Matches the exact type only, so int? and enum types do not count as numbers here.
        /// </summary>
        public static bool IsNumberType(Type value)
        {
            return value == typeof(sbyte)
                        || value == typeof(byte)
                        || value == typeof(short)
                        || value == typeof(ushort)
                        || value == typeof(int)
                        || value == typeof(uint)
                        || value == typeof(long)
                        || value == typeof(ulong)
                        || value == typeof(float)
                        || value == typeof(double)
                        || value == typeof(decimal)
                        || value == typeof(bool);
        }

        /// <summary>
        /// Tests the runtime value. A boxed enum fails every test here, and null returns false.
        /// </summary>
        public static bool IsNumber(object value)
        {
            return value is sbyte
                        || value is byte
                        || value is short
                        || value is ushort
                        || value is int
                        || value is uint
                        || value is long
                        || value is ulong
                        || value is float
                        || value is double
                        || value is decimal
                        || value is bool;
        }

        /// <summary>
        /// User and group subclasses map to fixed names before the cache is read. Other types use
        /// the name registered by collectProperties, or their own class name if not collected; an
        /// uncollected class Score gives Score.
        /// </summary>
        public static string getTableName(Type type)
        {
            string name = "";
            if (typeof(TaltatroUser).IsAssignableFrom(type))
                return "_User";
            else if (typeof(TaltatroGroup).IsAssignableFrom(type))
                return "_Group";
            if (!mmTypeTableName.TryGetValue(type, out name))
            {
                return type.Name;
            }
            return name;
        }

        /// <summary>
        /// Unlike isDirectSupportedType, this does not accept byte arrays. Null returns false.
        /// </summary>
        public static bool isDirectSupportedTypeForObject(object value)
        {

            if (value == null)
            {
                return false;
            }
            Type type = value.GetType();
            if (typeof(string).IsAssignableFrom(type) || typeof(string).IsAssignableFrom(type) || IsNumber(value))
                return true;
            return false;
        }

        /// <summary>
        /// Runs once per type: the early return checks typeProperties, which is only filled at the
        /// end.
        /// </summary>
        public static void collectProperties(Type type)
        {
            if (typeProperties.ContainsKey(type)) return;
            // A TaltatroObjectName attribute on the class sets the table name; otherwise the class
            // name is used.
            object[] attrs = type.GetCustomAttributes(typeof(TaltatroObjectName), false);
            if (attrs != null && attrs.Length > 0)
            {
                TaltatroObjectName objName = (TaltatroObjectName)attrs[0];
                if (!mmTableNameType.ContainsKey(objName.ObjectName))
                    mmTableNameType.Add(objName.ObjectName, type);

                if (!mmTypeTableName.ContainsKey(type))
                    mmTypeTableName.Add(type, objName.ObjectName);
            }
            else
            {
                if (!mmTableNameType.ContainsKey(type.Name))
                    mmTableNameType.Add(type.Name, type);

                if (!mmTypeTableName.ContainsKey(type))
                    mmTypeTableName.Add(type, type.Name);
            }

            ArrayList propList = new ArrayList();
            Dictionary<string, InternalValueType> properties = new Dictionary<string, InternalValueType>();
            ArrayList references = new ArrayList();

            // Members with neither attribute are skipped, so only marked fields and properties are
            // stored.
            InternalValueType[] props = GetFieldsAndProperties(type);
            foreach (InternalValueType prop in props)
            {
                bool expose = prop.IsTaltatroExpose;
                bool reference = prop.IsTaltatroReference;
                if (!expose && !reference)
                {
                    continue;
                }

                propList.Add(prop.Name);
                // Dictionary.Add throws if two marked members share a name, such as a field and a
                // property, or a base field hidden by a derived one.
                properties.Add(prop.Name, prop);

                // A marked TaltatroFile member counts as a reference even without the
                // TaltatroReference attribute.
                if (reference || prop.DataType == typeof(TaltatroFile))
                {
                    references.Add(prop.Name);
                }
            }

            if (!typeProperties.ContainsKey(type))
                typeProperties.Add(type, properties);
            if (!refProperties.ContainsKey(type))
                refProperties.Add(type, references);
        }

        /// <summary>
        /// Hashes member names only, whatever their order: names are sorted and then joined, so
        /// members b and a both give the string ab. Member types are ignored, and marked and
        /// unmarked members both count.
        /// </summary>
        public static int GetHashCodeByType(Type type)
        {
            InternalValueType[] props = GetFieldsAndProperties(type);
            ArrayList propList = new ArrayList();
            foreach (InternalValueType prop in props)
            {
                propList.Add(prop.Name);
            }
            propList.Sort();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string name in propList)
            {
                sb.Append(name);
            }
            return Utils.GetStableHashCode(sb.ToString());
        }

        /// <summary>
        /// Fields come first, then properties, each in the order its helper returns them.
        /// </summary>
        public static InternalValueType[] GetFieldsAndProperties(Type type)
        {
            System.Reflection.FieldInfo[] fieldInfos = GetAllFields(type);
            System.Reflection.PropertyInfo[] propertyInfos = GetAllProperties(type);

            InternalValueType[] objs = new InternalValueType[fieldInfos.Length + propertyInfos.Length];
            int index = 0;
            foreach (System.Reflection.FieldInfo f in fieldInfos)
                objs[index++] = new InternalValueType(f);
            foreach (System.Reflection.PropertyInfo p in propertyInfos)
                objs[index++] = new InternalValueType(p);

            return objs;
        }

        /// <summary>
        /// Collects non-static instance fields of the type and its bases, stopping before object or
        /// TaltatroObject.
        /// </summary>
        private static System.Reflection.FieldInfo[] GetAllFields(Type type)
        {
            // GetFields() returns public fields, static ones included. The second call adds
            // non-public instance fields, and the two arrays are merged.
            System.Reflection.FieldInfo[] fieldInfos = type.GetFields();
            System.Reflection.FieldInfo[] fieldInfos1 = type.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (fieldInfos1.Length > 0)
            {
                System.Reflection.FieldInfo[] fieldInfos2 = new System.Reflection.FieldInfo[fieldInfos.Length + fieldInfos1.Length];
                Array.Copy(fieldInfos, fieldInfos2, fieldInfos.Length);
                Array.Copy(fieldInfos1, 0, fieldInfos2, fieldInfos.Length, fieldInfos1.Length);
                fieldInfos = fieldInfos2;
            }
            // A class deriving straight from object, or TaltatroObject itself, yields no fields at
            // all, not even its own.
            if (type.BaseType == typeof(object) || type == typeof(TaltatroObject))
            {
                return new System.Reflection.FieldInfo[0];
            }

            List<System.Reflection.FieldInfo> list = new List<System.Reflection.FieldInfo>();
            foreach (System.Reflection.FieldInfo t in fieldInfos)
            {
                if (t.IsStatic)
                {
                    continue;
                }
                list.Add(t);
            }

            // Walking the bases picks up their private fields, which reflection on the derived
            // type does not return. Inherited public and protected fields come back again, so a
            // field with the same declaring type and name is skipped.
            while (type.BaseType != typeof(object) && type.BaseType != typeof(TaltatroObject))
            {
                type = type.BaseType;
                fieldInfos = type.GetFields();
                fieldInfos1 = type.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (fieldInfos1.Length > 0)
                {
                    System.Reflection.FieldInfo[] fieldInfos2 = new System.Reflection.FieldInfo[fieldInfos.Length + fieldInfos1.Length];
                    Array.Copy(fieldInfos, fieldInfos2, fieldInfos.Length);
                    Array.Copy(fieldInfos1, 0, fieldInfos2, fieldInfos.Length, fieldInfos1.Length);
                    fieldInfos = fieldInfos2;
                }

                for (int j = 0; j < fieldInfos.Length; j++)
                {
                    if (fieldInfos[j].IsStatic)
                    {
                        continue;
                    }
                    bool duplicate = false;
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].DeclaringType == fieldInfos[j].DeclaringType && list[i].Name == fieldInfos[j].Name)
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (!duplicate)
                        list.Add(fieldInfos[j]);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Keeps public instance properties that have both a getter and a setter, from the type and
        /// its bases up to object or TaltatroObject.
        /// </summary>
        private static System.Reflection.PropertyInfo[] GetAllProperties(Type type)
        {
            System.Reflection.PropertyInfo[] fieldInfos = type.GetProperties();
            // Unlike GetAllFields, this early return checks only for a direct base of object.
            if (type.BaseType == typeof(object))
            {
                return new System.Reflection.PropertyInfo[0];
            }

            List<System.Reflection.PropertyInfo> list = new List<System.Reflection.PropertyInfo>();
            foreach (System.Reflection.PropertyInfo t in fieldInfos)
            {
                if (!t.CanRead || !t.CanWrite)
                {
                    continue;
                }
                // GetGetMethod returns only a public getter, so a property with a non-public
                // getter is dropped even though CanRead is true.
                System.Reflection.MethodInfo getter = t.GetGetMethod();
                if (getter == null || getter.IsStatic)
                {
                    continue;
                }
                list.Add(t);
            }

            // Public properties of the bases already come back from the derived type's
            // GetProperties, so the declaring type and name check stops them being added twice.
            while (type.BaseType != typeof(object) && type.BaseType != typeof(TaltatroObject))
            {
                type = type.BaseType;
                fieldInfos = type.GetProperties();

                for (int j = 0; j < fieldInfos.Length; j++)
                {
                    if (!fieldInfos[j].CanRead || !fieldInfos[j].CanWrite)
                    {
                        continue;
                    }
                    System.Reflection.MethodInfo getter = fieldInfos[j].GetGetMethod();
                    if (getter == null || getter.IsStatic)
                    {
                        continue;
                    }
                    bool duplicate = false;
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].DeclaringType == fieldInfos[j].DeclaringType && list[i].Name == fieldInfos[j].Name)
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (!duplicate)
                        list.Add(fieldInfos[j]);
                }
            }

            return list.ToArray();
        }
    }
}
