/*
 * Describes one field of a table, read from a database record, with its type, size and necessity
 * held as enums plus display flags, an optional related table and a query name. Three static
 * dictionaries, shared by every Field, map display text to lookup data for types, sizes and
 * necessities. The *Text properties translate between an enum value and that text, and the *Data
 * properties look the text up again. The dictionaries must therefore be assigned before any of
 * these properties is used. They must also be keyed by the same visible names the getters return,
 * or the lookups throw.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;
using SOLLAVIA.Common.Localization;

namespace SOLLAVIA.Common.TableManagement {
	public class Field:DBObject {
		public class FieldTypeData {
			private int id;
			public int ID { get { return id; } }

			private string name;
			/// <summary>
			/// Parsed from the stored name on every read; Enum.Parse throws if the name does not
			/// match a member exactly.
			/// </summary>
			public Field.FieldType Type { get { return (FieldType)Enum.Parse(typeof(FieldType),name); } }

			private string visibleName;
			public string VisibleName { get { return visibleName; } }

			public FieldTypeData() {
			}

			public FieldTypeData(IDataRecord record) {
				id=(int)record["PK Field Type ID"];
				name=record["Field Type Name"].ToString();
				visibleName=record["Field Type Visible Name"].ToString();
			}
		}

		public class FieldSizeData {
			private int id;
			public int ID { get { return id; } }

			private string name;
			public Field.FieldSize Type { get { return (FieldSize)Enum.Parse(typeof(FieldSize),name); } }

			private string visibleName;
			public string VisibleName { get { return visibleName; } }

			private FieldType fieldType;
			public Field.FieldType FieldType { get { return fieldType; } }

			public FieldSizeData() {
			}

			public FieldSizeData(IDataRecord record) {
				id=(int)record["PK Field Size ID"];
				name=record["Field Size Name"].ToString();
				visibleName=record["Field Size Visible Name"].ToString();
                // Taken from the joined field type column, tying each size to the field type it
                // belongs to.
                fieldType = (FieldType)Enum.Parse(typeof(FieldType), record["Field Type Name"].ToString());
			}
		}

		public class NecessityTypeData {
			private int id;
			public int ID { get { return id; } }

			private string name;
			public Field.NecessityType Type { get { return (NecessityType)Enum.Parse(typeof(NecessityType),name); } }

			private string visibleName;
			public string VisibleName { get { return visibleName; } }

			public NecessityTypeData() {
			}

			public NecessityTypeData(IDataRecord record) {
				id=(int)record["PK Necessity Type ID"];
				name=record["Necessity Type Name"].ToString();
				visibleName=record["Necessity Type Visible Name"].ToString();
			}
		}

		public enum FieldType {
			Text,
			Date,
			Numeric,
			SingleLookup,
			MultipleLookup,
			LookupPlusIntegerValue,
			LookupPlusScientificValue,
			Link,
			Logical,
			Label,
			LookupReadOnly,
			MultiLookupReadOnly,
			CalculatedField,
			Relation_1_to_1_Type1,
			Relation_1_to_1_Type2,
			Relation_1_to_N,
			Tree
		}
		public enum FieldSize {
			Large,
			Medium,
			Memo,
			Small,
            Integer,
            Rational,
            Scientific,
            TimeInterval,
            Year
		}
		public enum NecessityType {
			Required,
			Suggested,
			NotRequired
		}

		/// <summary>
		/// Static, so one assignment serves all Field instances; it stays null until assigned.
		/// </summary>
		private static Dictionary<string,FieldTypeData> fieldTypesDictionary;
		public static Dictionary<string,FieldTypeData> FieldTypesDictionary { get { return fieldTypesDictionary; } set { fieldTypesDictionary=value; } }

		private static Dictionary<string,FieldSizeData> fieldSizesDictionary;
		public static Dictionary<string,FieldSizeData> FieldSizesDictionary { get { return fieldSizesDictionary; } set { fieldSizesDictionary=value; } }

		private static Dictionary<string,NecessityTypeData> necessityTypesDictionary;
		public static Dictionary<string,NecessityTypeData> NecessityTypesDictionary { get { return necessityTypesDictionary; } set { necessityTypesDictionary=value; } }

		private Table table;
		public Table Table { get { return table; } set { table=value; } }

		private string localLanguageFieldName="";
		public string LocalLanguageFieldName { get { return localLanguageFieldName; } set { localLanguageFieldName=value; } }

		private string fieldPurpose="";
		public string FieldPurpose { get { return fieldPurpose; } set { fieldPurpose=value; } }

		private string localLanguageFieldPurpose="";
		public string LocalLanguageFieldPurpose { get { return localLanguageFieldPurpose; } set { localLanguageFieldPurpose=value; } }

		private FieldType fieldType;
		public FieldType Type { get { return fieldType; } }
		/// <summary>
		/// Looks up the visible name from TypeText; when no entry matches the type, that text is ""
		/// and the indexer throws KeyNotFoundException.
		/// </summary>
		public FieldTypeData TypeData { get { return fieldTypesDictionary[TypeText]; } }
		public string TypeText {
			get {
				string text="";
				// Linear scan that returns the visible name of the first entry whose parsed type
				// equals the field's type, or "" when none does.
				foreach(KeyValuePair<string,FieldTypeData> entry in fieldTypesDictionary) if (entry.Value.Type==fieldType) { text=entry.Value.VisibleName; break; }
				return text;
			}
			set {
				fieldType=fieldTypesDictionary[value].Type;
				// Changing the type clears the size, so SizeText reads "" and SizeData null until
				// a size is set again.
				fieldSize=null;
			}
		}

		private FieldSize? fieldSize;
		public FieldSize? Size { get { return fieldSize; } }
		/// <summary>
		/// A null size returns null without touching the dictionary; otherwise it goes through
		/// SizeText as TypeData does.
		/// </summary>
		public FieldSizeData SizeData { get { return fieldSize==null?null:fieldSizesDictionary[SizeText]; } }
		public string SizeText {
			get {
				string text="";
				// Comparing a nullable with an enum value is false while the size is null, so a
				// field without a size gets "".
				foreach(KeyValuePair<string,FieldSizeData> entry in fieldSizesDictionary) if (entry.Value.Type==fieldSize) { text=entry.Value.VisibleName; break; }
				return text;
			}
			set {
				// An empty string clears the size; any other text must be a dictionary key or the
				// indexer throws.
				if (value=="") fieldSize=null; else fieldSize=fieldSizesDictionary[value].Type;
			}
		}

		private NecessityType necessityType;
		public NecessityType Necessity { get { return necessityType; } }
		public NecessityTypeData NecessityData { get { return necessityTypesDictionary[NecessityText]; } }
		public string NecessityText {
			get {
				string text="";
				foreach(KeyValuePair<string,NecessityTypeData> entry in necessityTypesDictionary) if (entry.Value.Type==necessityType) { text=entry.Value.VisibleName; break; }
				return text;
			}
			set {
				necessityType=necessityTypesDictionary[value].Type;
			}
		}
        
		private int order;
		public int Order { get { return order; } set { order=value; } }
        
		private bool isNameField=false;
		public bool IsNameField { get { return isNameField; } set { isNameField=value; } }
        
		private bool systemField=false;
		public bool SystemField { get { return systemField; } set { systemField=value; } }
        
		private bool lockedField=false;
		public bool LockedField { get { return lockedField; } set { lockedField=value; } }

		private bool visibleOnForms=true;
		public bool VisibleOnForms { get { return visibleOnForms; } set { visibleOnForms=value; } }

		private bool uniqueValue;
		public bool UniqueValue { get { return uniqueValue; } set { uniqueValue=value; } }

		private bool needsTranslation=false;
		public bool NeedsTranslation { get { return needsTranslation; } set { needsTranslation=value; } }

		private bool multiline;
		public bool Multiline { get { return multiline; } set { multiline=value; } }

		private bool highField=false;
		public bool HighField { get { return highField; } set { highField=value; } }

		private bool readOnly=false;
		public bool ReadOnly { get { return readOnly; } set { readOnly=value; } }

		private Table relatedTable;
		public Table RelatedTable { get { return relatedTable; } set { relatedTable=value; } }
		/// <summary>
		/// Builds the foreign key column name from the related table's name, unless another field
		/// of the same table points to the same related table; then this field's own name is used
		/// to tell them apart. Example: fields "Birth Country" and "Home Country" both related to
		/// "Country" give "FK Birth Country ID" and "FK Home Country ID", while a lone one gives
		/// "FK Country ID". Needs Table and its fields set.
		/// </summary>
		public string ForeignKeyFieldName { 
			get { 
				if (RelatedTable==null) return ""; 
				else {
					foreach(Field field in this.Table.Fields.Values) {
						// The ID check keeps the field from matching itself when it scans its own
						// table's fields.
						if (field.RelatedTable!=null && field.ID!=this.ID && field.RelatedTable.ID==this.RelatedTable.ID) return String.Format("FK {0} ID",this.Name);
					}
					return String.Format("FK {0} ID",this.RelatedTable.Name);
				}
			}
		}

		private string queryName;
		public string QueryName { get { return queryName; } set { queryName=value; } }
		public string QueryNameWithoutParameters {
			get {
				// Cuts the text at the first '('. Example: "GetItems(5)" gives "GetItems"; text
				// without '(' is returned whole.
				int position=queryName.IndexOf('(');
				if (position==-1) return queryName; else return queryName.Substring(0,position);
			}
		}

		private int? parentFieldID=null;
		public int? ParentFieldID { get { return parentFieldID; } set { parentFieldID=value; } }

		/// <summary>
		/// Only the four text sizes map to a length constant; numeric sizes and a null size return
		/// 0.
		/// </summary>
		public int MaxLength { get { 
			if (fieldSize==FieldSize.Small) return Constants.SMALL_FIELD_MAX_LENGTH;
			if (fieldSize==FieldSize.Medium) return Constants.MEDIUM_FIELD_MAX_LENGTH;
			if (fieldSize==FieldSize.Large) return Constants.LARGE_FIELD_MAX_LENGTH;
			if (fieldSize==FieldSize.Memo) return Constants.MEMO_FIELD_MAX_LENGTH;
			return 0;
		} }
		
		public bool IsLookupField {
			get {
				// The read-only lookup types are not counted here, so LookupReadOnly and
				// MultiLookupReadOnly fields report false.
				if (fieldType==FieldType.LookupPlusIntegerValue
					|| fieldType==FieldType.LookupPlusScientificValue
					|| fieldType==FieldType.SingleLookup
					|| fieldType==FieldType.MultipleLookup) return true;
				else return false;
			}
		}

		public bool IsTextField {
			get {
				if (fieldType==FieldType.Text) return true;
				else return false;
			}
		}

		public Field() {
		}

		public Field(IDataRecord record) {
			ID=(int)record["PK Field ID"];
			Name=record["Field Name"].ToString();
            localLanguageFieldName = record["Local Language Field Name"].ToString();
			fieldPurpose=record["Field Purpose"].ToString();
			localLanguageFieldPurpose=record["Local Language Field Purpose"].ToString();
			fieldType=(FieldType)Enum.Parse(typeof(FieldType),record["Field Type Name"].ToString());
			// The size column may be null, which leaves the field without a size; any other value
			// must parse to a FieldSize.
			if (record["Field Size Name"] is DBNull) fieldSize=null; else fieldSize=(FieldSize)Enum.Parse(typeof(FieldSize),record["Field Size Name"].ToString());
			necessityType=(NecessityType)Enum.Parse(typeof(NecessityType),record["Necessity Type Name"].ToString());
			order=(int)record["Order"];
			// These flags are unboxed straight to bool, so the columns must hold booleans and not
			// be null, or the cast throws.
			isNameField=(bool)record["Is Name Field"];
			systemField=(bool)record["System Field"];
			visibleOnForms=(bool)record["Visible On Forms"];
			uniqueValue=(bool)record["Unique Value"];
			needsTranslation=(bool)record["Needs Translation"];
			multiline=(bool)record["Multiline"];
			highField=(bool)record["High Field"];
			readOnly=(bool)record["Read Only"];
			lockedField=(bool)record["Locked"];
			// The related table is read from columns of the same joined record; a DBNull key turns
			// into "" through ToString, so no related table is created then.
			if (record["PK Table ID"].ToString()!="") RelatedTable=new Table(record);
			queryName=record["Field Query Name"].ToString();
			// The parent field stays null unless the record holds a parent field key.
			if (!(record["FK Parent Field ID"] is DBNull)) parentFieldID=(int)record["FK Parent Field ID"];
		}
	}
}
