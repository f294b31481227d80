/*
 * Holds the metadata of one database table, read from a data record, and derives from its name the
 * key, validation and history table names that other code builds queries with. The static
 * TableTypesDictionary is shared by all instances and must be filled before TypeData or TypeText
 * is used. AddField and RemoveField change Fields and record each change in AddedFields or
 * RemovedFields. Setting Modified to false then clears both records, so it acts as the point after
 * which changes are counted again.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SOLLAVIA.Common.TableManagement
{
    public class Table : DBObject
    {
        public enum TableType
        {
            Single,
            WithHistory,
            Authorization
        }
        public class TableTypeData
        {
            private int id;
            private string name;
            private string visibleName;

            public int ID
            {
                get { return id; }
            }

            public TableType Type
            {
                // Parses the stored name on every read, so a name that is not a TableType member
                // makes this getter throw rather than the constructor.
                get { return (TableType)Enum.Parse(typeof(TableType), name); }
            }

            public string VisibleName
            {
                get { return visibleName; }
            }

            public TableTypeData() {}
            public TableTypeData(IDataRecord record)
            {
                id = (int)record["PK Table Type ID"];
                name = record["Table Type Name"].ToString();
                visibleName = record["Table Type Visible Name"].ToString();
            }
        }

        /// <summary>
        /// TypeText returns a VisibleName and TypeData uses that text as a key, so the two only
        /// agree when the dictionary is keyed by visible name.
        /// </summary>
        private static Dictionary<string, TableTypeData> tableTypesDictionary;
        private TableType tableType;
        private bool customTable = true;
        private bool needsValidation = true;
        private Dictionary<string, Field> fields;
        private string queryName;
        private bool usedInListWithFilter;

        public static Dictionary<string,TableTypeData> TableTypesDictionary
        {
            get { return tableTypesDictionary; }
            set { tableTypesDictionary = value; }
        }

        public TableType Type
        {
            get { return tableType; }
        }

        public TableTypeData TypeData
        {
            // If no entry matches tableType, TypeText is "" and this indexer throws
            // KeyNotFoundException.
            get { return tableTypesDictionary[TypeText]; }
        }

        public string TypeText
        {
            get
            {
                string returnValue = "";
                // A linear scan where the first entry whose parsed Type equals tableType wins.
                foreach (KeyValuePair<string, TableTypeData> item in tableTypesDictionary)
                    if (item.Value.Type == tableType)
                    {
                        returnValue = item.Value.VisibleName;
                        break;
                    }
                return returnValue;
            }
            set
            {
                // Only the enum is kept, not the key, and an unknown key throws
                // KeyNotFoundException.
                tableType = tableTypesDictionary[value].Type;
            }
        }


        public bool CustomTable
        {
            get { return customTable; }
            set { customTable = value; }
        }

        public bool NeedsValidation
        {
            get { return needsValidation; }
            set { needsValidation = value; }
        }

        public string PrimaryKeyFieldName
        {
            // For a table named Aircraft this gives "PK Aircraft ID".
            get { return "PK " + name + " ID"; }
        }

        public string ForeignKeyFieldName
        {
            get { return "FK " + name + " ID"; }
        }

        public string ValidationTableName
        {
            get { return name + " Validation"; }
        }

        public string HistoryTableName
        {
            // Tables of any other type get String.Empty, so callers can test for an empty name.
            get { return tableType == TableType.WithHistory? name + Constants.HISTORY_TABLE_SUFFIX: String.Empty; }
        }

        public string ValidationPrimaryKeyFieldName
        {
            // For Aircraft this gives "PK Aircraft Validation ID", while the foreign key below
            // gives "FK Aircraft Validation ID".
            get { return "PK " + ValidationTableName + " ID"; }
        }

        public string ValidationForeignKeyFieldName
        {
            get { return "FK " + name + " Validation ID"; }
        }

        public string VisibleTextFieldName
        {
            get
            {
                // This local shadows the table's own name, which is why the prefix test below uses
                // this.name.
                string name = "";
                if (Fields != null)
                {
                    // The first pass takes the first field flagged IsNameField, and uses its FK
                    // column name when that field is a lookup.
                    foreach (KeyValuePair<string, Field> pair in Fields)
                    {
                        if (pair.Value.IsNameField)
                        {
                            name = pair.Value.Name;
                            if (pair.Value.IsLookupField)
                                name = "FK " + name + " ID";
                            break;
                        }
                    }
                    if (name == "")
                    {
                        foreach (KeyValuePair<string, Field> pair in Fields)
                        {
                            // The second pass applies only to tables whose name starts with the
                            // evaluator or protector prefix and takes the first SingleLookup
                            // field's foreign key. The prefix test does not change between
                            // iterations.
                            if ((this.name.StartsWith(Constants.EVALUATOR_PREFIX) || this.name.StartsWith(Constants.PROTECTOR_PREFIX)) &&
                                pair.Value.Type == Field.FieldType.SingleLookup)
                            {
                                name = pair.Value.ForeignKeyFieldName;
                                break;
                            }
                        }
                    }
                    if (name == "")
                    {
                        // The last pass takes the first field that is not a lookup or a label, and
                        // "" is returned when nothing qualifies. Which field counts as "first"
                        // follows the dictionary's enumeration order.
                        foreach (KeyValuePair<string, Field> pair in Fields)
                        {
                            if (pair.Value.Type != Field.FieldType.SingleLookup &&
                                pair.Value.Type != Field.FieldType.MultipleLookup &&
                                pair.Value.Type != Field.FieldType.Label)
                            {
                                name = pair.Value.Name;
                                break;
                            }
                        }
                    }
                }
                return name;
            }
        }

        public Dictionary<string, Field> Fields
        {
            get { return fields; }
            set { fields = value; }
        }

        public string QueryName
        {
            // Falls back to the table name only when the stored value is exactly "". A queryName
            // never set by the record constructor stays null and is returned as null.
            get { return queryName == ""? name : queryName; }
            set { queryName = value; }
        }

        public string MultipleLookupForeignKey
        {
            get { return "FK " + Name + " ID"; }
        }

        public bool HistoryTable
        {
            get
            {
                // Needs at least one character before the suffix, so a name equal to the suffix
                // alone is not a history table.
                if (Name.Length < Constants.HISTORY_TABLE_SUFFIX.Length + 1) return false;
                return Name.Substring(Name.Length - Constants.HISTORY_TABLE_SUFFIX.Length, Constants.HISTORY_TABLE_SUFFIX.Length) == Constants.HISTORY_TABLE_SUFFIX;
            }
        }

        /// <summary>
        /// True for WithHistory tables except the facility and department tables.
        /// </summary>
        public bool WithHistoryValidation { get { return tableType == TableType.WithHistory && name != Constants.FACILITY_TABLE_NAME && name != Constants.DEPARTMENT_TABLE_NAME; } }

        public Table ()
        {
        }

        public Table(IDataRecord record)
        {
            id = (int)record["PK Table ID"];
            name = record["Table Name"].ToString();
            // Enum.Parse and int.Parse throw on unexpected text. Each flag is true only when its
            // column parses to exactly 1.
            tableType = (TableType)Enum.Parse(typeof(TableType), record["Table Type Name"].ToString());
            customTable = int.Parse(record["Custom Table"].ToString()) == 1;
            needsValidation = int.Parse(record["Needs Validation"].ToString()) == 1;
            queryName = record["Query Name"].ToString();
            // This column is treated as optional: any failure, such as a missing column or
            // non-numeric text, leaves the flag false.
            try
            {
                usedInListWithFilter = int.Parse(record["Used In List With Filter"].ToString()) == 1;
            }
            catch { usedInListWithFilter = false; }
        }

        private Dictionary<string, Field> addedFields = new Dictionary<string, Field>();
        public Dictionary<string, Field> AddedFields { get { return addedFields; } }

        private Dictionary<string, Field> removedFields = new Dictionary<string, Field>();
        public Dictionary<string, Field> RemovedFields { get { return removedFields; } }

        private bool modified = false;
        public bool Modified
        {
            get { return modified; }
            set 
            { 
                // Resetting clears both change records, while setting true keeps what has been
                // gathered so far.
                if (!value) 
                {
                    RemovedFields.Clear();
                    AddedFields.Clear();
                }
                modified = value; 
            }
        }

        public bool AddHistoryAllowed
        {
            get
            {
                // Adding history is offered only for Single tables that were marked as used in a
                // filtered list.
                return usedInListWithFilter && tableType == TableType.Single;
            }
        }

        public bool ValidateField(Field field, ref string returnMessage)
        {
            // validate required properties
            if (field.Name == null || field.Name.Length == 0)
            {
                returnMessage = Messages.TABLE_FIELD_NAME_MISSING;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike ValidateField, this also rejects a name already present in Fields. returnMessage
        /// is left unchanged when the result is true.
        /// </summary>
        public bool ValidateNewField(Field newField, ref string returnMessage)
        {
            // validate required properties
            if (newField.Name == null || newField.Name.Length == 0)
            {
                returnMessage = Messages.TABLE_FIELD_NAME_MISSING;
                return false;
            }
            if (Fields.ContainsKey(newField.Name))
            {
                returnMessage = Messages.TABLE_FIELD_ALREADY_EXISTS;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the foreign key name of the first field related to the given table ID. It
        /// returns "" when there is no match or when fields is null.
        /// </summary>
        public string GetForeignKeyFieldNameByTableID(int tableID)
        {
            string answer = "";
            if (fields != null)
            {
                foreach (KeyValuePair<string, Field> item in fields)
                {
                    Field field = item.Value;
                    if (field.RelatedTable != null && field.RelatedTable.ID == tableID)
                    {
                        answer = field.ForeignKeyFieldName;
                        break;
                    }
                }
            }
            return answer;
        }

        public bool AddField(Field newField, ref string returnMessage)
        {
            // The field is attached to this table before validation, so even a rejected field ends
            // up pointing here.
            newField.Table = this;
            bool answer = ValidateNewField(newField,ref returnMessage);
            if (answer)
            {
                AddedFields.Add(newField.Name,newField);
                Fields.Add(newField.Name,newField);
                Modified = true;
            }
            return answer;
        }

        public bool RemoveField(Field removedField, ref string returnMessage)
        {
            // Removing a field added since the last reset just cancels that addition, so it is
            // never reported as removed. Removing the same stored field twice before a reset makes
            // RemovedFields.Add throw.
            if (AddedFields.ContainsKey(removedField.Name))
                AddedFields.Remove(removedField.Name);
            else
                RemovedFields.Add(removedField.Name,removedField);
            // Dictionary.Remove ignores missing keys, so the method still returns true and sets
            // Modified even when the field was not in Fields.
            Fields.Remove(removedField.Name);
            Modified = true;
            return true;
        }
    }
}
