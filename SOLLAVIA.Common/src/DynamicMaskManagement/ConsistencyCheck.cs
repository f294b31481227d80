/*
 * Holds one consistency check read from a data record: its query name, its message and the record
 * type it applies to. Its Name is the query name cut before any '('. The static
 * RecordTypesDictionary links each enum value to its visible text and is looked up by that text,
 * so it must be assigned before TypeText or TypeData is used.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SOLLAVIA.Common.DynamicMaskManagement {
	public class ConsistencyCheck : DBObject {
		/// <summary>
		/// Shared by all instances; until it is assigned, TypeText, TypeText's setter and TypeData
		/// throw.
		/// </summary>
		private static Dictionary<string, RecordTypeData> recordTypesDictionary;
		private string queryName;
		private string message;
		private RecordType type = RecordType.AllRecords;

		public static Dictionary<string, RecordTypeData> RecordTypesDictionary {
			get { return recordTypesDictionary; }
			set { recordTypesDictionary = value; }
		}

		public string Name {
			get { return name; }
		}

		public string QueryName {
			get { return queryName; }
			set {
				queryName = value;
				// Keeps Name in step with the new query name.
				name = GetNameFromQueryName();
			}
		}

		public string Message {
			get { return message; }
			set	{ message = value; }
		}

		public RecordType Type {
			get { return type; }
			set { type = value; }
		}

		public RecordTypeData TypeData {
			// If no entry matches type, TypeText is empty and this indexer throws
			// KeyNotFoundException.
			get { return RecordTypesDictionary[TypeText]; }
		}

		public string TypeText {
			get {
				string result = string.Empty;
				// Linear scan for the first entry whose parsed Type equals this check's type;
				// empty string if none matches.
				foreach (KeyValuePair<string, RecordTypeData> pair in recordTypesDictionary) {
					if(pair.Value.Type == type) {
						result = pair.Value.VisibleName;
						break;
					}
				}
				return result;
			}
			// The value must be an existing key, otherwise the indexer throws.
			set { type = recordTypesDictionary[value].Type; }
		}

		public ConsistencyCheck() {}

		public ConsistencyCheck(IDataRecord record) {
			id = (int) record["PK Consistency Check ID"];
			queryName = record["Query Name"].ToString();
			message = record["Message"].ToString();
			// Enum.Parse throws if the stored text is not a RecordType member name.
			type = (RecordType) Enum.Parse(typeof(RecordType), record["Record Type Name"].ToString());
			name = GetNameFromQueryName();
		}

		private string GetNameFromQueryName() {
			// For example, "CheckDates(x)" gives "CheckDates"; without '(', the whole query name
			// is returned.
			int index = queryName.IndexOf('(');
			if(index == -1)
				return queryName;
			else
				return queryName.Substring(0, index);
		}

		#region Nested types
		public class RecordTypeData : DBTypeObject {
			public RecordType Type {
				// Parsed from the internal name on each read, so it throws if name is not a
				// RecordType member.
				get { return (RecordType) Enum.Parse(typeof(RecordType), name); }
			}

			public RecordTypeData() {}

			public RecordTypeData(IDataRecord record) {
				id = (int) record["PK Record Type ID"];
				name = record["Record Type Name"].ToString();
				visibleName = record["Record Type Visible Name"].ToString();
			}
		}

		public enum RecordType { AllRecords, NewRecords, OldRecords }
		#endregion
	}
}
