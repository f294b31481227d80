/*
 * Records field-level change history for table rows as XML and reads that history back. A writer
 * instance gets its user, table, row and field values from DynamicMaskData or from explicit
 * arguments. Callers must then call Open, make any number of insert, delete, update or
 * multiple-lookup calls, and finish with Close. Close passes the whole HistoryRows document to
 * usp_AddHistoryUserOperations in one call. LoadHistory works the other way: it queries the
 * history table for one row, including linked rows of multiple-lookup tables. It then turns lookup
 * keys back into display text over a second connection.
 */
using System;
using System.Xml;
using System.Data;
using SOLLAVIA.Common;
using System.Text;
using System.Data.SqlClient;
using SOLLAVIA.Common.TableManagement;
using System.Collections.Generic;
using System.Transactions;
using SOLLAVIA.Common.MessageManagement;
using SOLLAVIA.Common.DynamicMaskManagement;

namespace SOLLAVIA.DataAccessLayer
{
    public class LoggingSystem
    {
        /// <summary>
        /// The writer is created by Open. Until then it is null, so WriteRow and Close fail if Open
        /// has not been called first.
        /// </summary>
        private XmlWriter xw;
        /// <summary>
        /// Holds the whole XML document. It is never cleared in this class, so one instance covers
        /// one Open–Close cycle.
        /// </summary>
        private StringBuilder modifiedXML =  new StringBuilder();
        private string curUser;
        private List<FieldData> curFields;
        private Table curTable;
        private DataRow curRow;

        /// <summary>
        /// The placeholder {0} takes a link-table name and {1} takes a primary key. The query
        /// self-joins the history rows of that link table on their history [Primary Key]. It picks
        /// records where some field value equals the key, then returns the other fields of those
        /// same records whose values differ from that key. The key value is aliased as [Primary
        /// Key] so the columns line up with the main query in the union.
        /// </summary>
        readonly string multiLookupQuery = "SELECT     suo1.[User], suo1.Operation, suo1.[Table],     suo1.[Field Value] [Primary Key], suo1.Date,     suo2.[Field Name], suo2.[Field Value] FROM [System - User Operations] suo1     left join [System - User Operations] suo2 on suo1.[Primary Key]=suo2.[Primary Key] WHERE suo1.[Table]= '{0}' AND suo2.[Table]= '{0}' AND suo1.[Field Value]='{1}' AND           suo1.[Field Value]!= suo2.[Field Value] ";

        public LoggingSystem(DynamicMaskData data)
        {
            curUser = data.CurrentUser.Login;
            curFields = data.CurrentRowValues;
            curTable = data.DynamicMask.Table;
            curRow = data.CurrentRow;
        }
        
        public LoggingSystem(string curUser, List<FieldData> curFields, Table curTable, DataRow curRow)
        {
            this.curUser = curUser;
            this.curFields = curFields;
            this.curTable = curTable;
            this.curRow = curRow;
        }

        /// <summary>
        /// This constructor suits reading history. The write methods depend on the user, fields,
        /// table and row that the other constructors set.
        /// </summary>
        public LoggingSystem() { }

        public  void WriteMultiLookupDelete(string tab, string multipleLookupName, string keyName, string multipleLookupValue, string keyValue)
        {
            WriteMultiLookup(true, tab, multipleLookupName, keyName, multipleLookupValue, keyValue);
        }

        public void WriteMultiLookupInsert(string tab, string multipleLookupName, string keyName, string multipleLookupValue, string keyValue)
        {
            WriteMultiLookup(false, tab, multipleLookupName, keyName, multipleLookupValue, keyValue);
        }

        /// <summary>
        /// Looks up the link-table row that matches both values in order to get its primary key. It
        /// then writes two history rows under that key: one for the key field and one for the
        /// lookup field. Because the key is read from the database, a delete must be logged before
        /// the link row is removed, and an insert after it exists. If no row matches, the primary
        /// key and its column name stay empty, but both rows are still written.
        /// </summary>
        private  void WriteMultiLookup(bool isDelete, string tab, string multipleLookupName, string keyName, string multipleLookupValue, string keyValue)
        {
            string primaryKeyName = string.Empty;
            string primaryKey = string.Empty;
            Message.ModificationType modType = Message.ModificationType.Add;
            if (isDelete) modType = Message.ModificationType.Delete;
            using (SqlConnection sqlConnection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConnection.Open();
                using (SqlCommand sqlCommand = new SqlCommand("", sqlConnection))
                {
                    // The table and column names are spliced into the SQL inside brackets. The two
                    // values are passed as NVarChar parameters.
                    sqlCommand.CommandText = string.Format("select * from [{0}] WHERE [{0}].[{1}] = @MultipleLookupValue AND [{0}].[{2}] = @KeyValue", tab, multipleLookupName, keyName);
                    DataAccessUtilities.AddParameter(sqlCommand, "@MultipleLookupValue", multipleLookupValue);
                    DataAccessUtilities.AddParameter(sqlCommand, "@KeyValue", keyValue);
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // The key column name follows the pattern "PK <table> ID". For
                            // example, the table "A B" gives the column "PK A B ID".
                            primaryKeyName = "PK " + tab + " ID";
                            primaryKey = reader["PK " + tab + " ID"].ToString();                           
                        }
                    }
                }
            }
            WriteRow(tab, modType, primaryKey, keyValue, keyName, primaryKeyName);
            WriteRow(tab, modType, primaryKey, multipleLookupValue, multipleLookupName, primaryKeyName);
        }
        

        /// <summary>
        /// Writes one Delete history row for each field of the current row. Labels, the primary key
        /// and multiple lookups are skipped; multiple lookups are logged through
        /// WriteMultiLookupDelete instead. A single lookup logs its foreign-key column, because
        /// that is the column the DataRow holds. Every logged column must exist in the current row.
        /// </summary>
        public void DeleteRow()
        {
            string key;
            foreach (FieldData fd in curFields)
            {
                if (fd.Field.Type == Field.FieldType.Label)
                    continue;
                if (fd.Field.Name == curTable.PrimaryKeyFieldName || fd.Field.Type == Field.FieldType.MultipleLookup)
                    continue;
                if (fd.Field.Type == Field.FieldType.SingleLookup)
                    key = fd.Field.ForeignKeyFieldName;
                else key = fd.Field.Name;
                WriteRow(curTable.Name, Message.ModificationType.Delete, curRow[curTable.PrimaryKeyFieldName].ToString(), curRow[key].ToString(), key, curTable.PrimaryKeyFieldName);
            }
        }

        /// <summary>
        /// Mirrors DeleteRow with the same skips and column choice, but writes Add operations.
        /// </summary>
        public void InsertRow()
        {
            string key;
            foreach (FieldData fd in curFields)
            {
                if (fd.Field.Type == Field.FieldType.Label)
                    continue;
                if (fd.Field.Name == curTable.PrimaryKeyFieldName || fd.Field.Type == Field.FieldType.MultipleLookup)
                    continue;
                if (fd.Field.Type == Field.FieldType.SingleLookup)
                    key = fd.Field.ForeignKeyFieldName;
                else key = fd.Field.Name;
                WriteRow(curTable.Name, Message.ModificationType.Add, curRow[curTable.PrimaryKeyFieldName].ToString(), curRow[key].ToString(), key, curTable.PrimaryKeyFieldName);
            }
        }

        /// <summary>
        /// Identical strings, including two nulls, log nothing. The row is logged under Field.Name
        /// even for lookups. GetFieldByName matches either the name or the foreign-key name when
        /// the history is read back.
        /// </summary>
        public  void UpdateValue(string oldValue, string newValue, FieldData field)
        {
            if (oldValue == newValue)
                return;
            WriteRow(curTable.Name, Message.ModificationType.Edit, curRow[curTable.PrimaryKeyFieldName].ToString(), newValue, field.Field.Name, curTable.PrimaryKeyFieldName);
        }

        public void Open()
        {
            xw = XmlWriter.Create(modifiedXML);
            // Every Row element written afterwards is nested under this single root until Close
            // ends it.
            xw.WriteStartElement("HistoryRows");
        }

        /// <summary>
        /// Closing the writer flushes all pending output into the StringBuilder, so the text is
        /// complete before it is sent.
        /// </summary>
        public void Close()
        {
            xw.WriteEndElement();
            xw.Close();
            
            // XmlWriter writes this declaration when it writes into a StringBuilder. Removing it
            // leaves only the HistoryRows element to be sent as the NVarChar @xml parameter.
            modifiedXML.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "");

            using (SqlConnection sqlConnection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConnection.Open();
                using (SqlCommand sqlCommand = new SqlCommand("", sqlConnection))
                {
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandText = "usp_AddHistoryUserOperations";
                    DataAccessUtilities.AddParameter(sqlCommand, "@xml", modifiedXML.ToString());
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Each call writes one Row element. Its Operation attribute holds the numeric value of the
        /// modification type.
        /// </summary>
        private void WriteRow(string table, Message.ModificationType operation, string primaryKey , string fieldValue , string fieldName , string primaryName)
        {
            xw.WriteStartElement("Row");
            xw.WriteAttributeString("User", curUser);
            xw.WriteAttributeString("Operation", ((int)operation).ToString());
            xw.WriteAttributeString("Table", table);
            xw.WriteAttributeString("PrimaryKey", primaryKey);
            xw.WriteAttributeString("FieldValue", fieldValue);
            xw.WriteAttributeString("FieldName", fieldName);
            xw.WriteAttributeString("PrimaryName", primaryName);
            xw.WriteEndElement();
        }

        /// <summary>
        /// Builds a map of the table's fields, keyed by the column that history rows store. Single
        /// and multiple lookups are keyed by their foreign-key name, and all other fields by their
        /// name. If two fields share a key, the later one wins. The three out collections are
        /// returned empty.
        /// </summary>
        private Dictionary<string, Field> FillLookupValues(Table tab, out Dictionary<string, Dictionary<int, string>> lookupValues, out Dictionary<string, Dictionary<int, string>> multiLookupValues, out List<string> multiLookupTables)
        {
            Dictionary<string, Field> fields = TableManagement.GetFieldsByTable(tab);
            Dictionary<string, Field> allFields = new Dictionary<string, Field>();
            lookupValues = new Dictionary<string, Dictionary<int, string>>();
            multiLookupValues = new Dictionary<string, Dictionary<int, string>>();
            multiLookupTables = new List<string>();
            foreach (Field curField in fields.Values)
            {
                if (curField.Type == Field.FieldType.SingleLookup)
                {
                    allFields[curField.ForeignKeyFieldName] = curField;
                }
                else if (curField.Type == Field.FieldType.MultipleLookup)
                {
                    allFields[curField.ForeignKeyFieldName] = curField;
                }
                else
                    allFields[curField.Name] = curField;
            }
            return allFields;
        }

        /// <summary>
        /// Builds the main history query for one table and primary key, adds one union branch per
        /// link table, and sorts by date. For example, table X, key 5 and link table "X Y" give
        /// "...WHERE [Table]='X' and [Primary Key]=5 union &lt;link query for 'X Y', 5&gt; order by
        /// [Date]". Single quotes in names are doubled, and the key is an int, so it is inserted as
        /// is.
        /// </summary>
        private string GetCommandText(int primaryKey, List<string> multiLookupTables, string tabName)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT [User], [Operation], [Table], [Primary Key],  [Date], [Field Name], [Field Value] FROM [dbo].[System - User Operations] WHERE [Table]='" + tabName.Replace("'", "''") + "' and [Primary Key]=" + primaryKey);
            foreach (string curMultiLookup in multiLookupTables)
                sb.Append(" union " + string.Format(multiLookupQuery, curMultiLookup.Replace("'", "''"), primaryKey));
            sb.Append(" order by [Date] ");
            return sb.ToString();
        }

        /// <summary>
        /// Scans the fields in dictionary order and returns the first whose name or foreign-key
        /// name matches. It returns null when none match.
        /// </summary>
        public Field GetFieldByName(string fieldName, Dictionary<string, Field> fields)
        {
            foreach (Field field in fields.Values)
            {
                if (field.Name == fieldName || field.ForeignKeyFieldName == fieldName)
                    return field;
            }
            return null;
        }

        public List<Dictionary<string,object>> LoadHistory(int tableID, int primaryKey)
        {
            Table table = TableManagement.GetTableByTableID(tableID);
            Dictionary<string,Field> fields =  TableManagement.GetFieldsByTable(table);
            List<string> multiLookup = new List<string>();
            // Link tables are named "<table> <related table>". For example, table "A" with a
            // multiple lookup to "B" gives "A B".
            foreach (Field field in fields.Values)
                if (field.Type == Field.FieldType.MultipleLookup)
                    multiLookup.Add(table.Name + " " + field.RelatedTable.Name);
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            // Reading needs no transaction; two connections open at once in one would make it distributed.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress))
            {
                using (SqlConnection historyConnection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    historyConnection.Open();
                    // A second connection is needed because the open history reader keeps the
                    // first connection busy while GetLookupValue runs its own commands.
                    using (SqlConnection lookupConnection = new SqlConnection(DataAccessUtilities.ConnectionString))
                    {
                        lookupConnection.Open();
                        using (SqlCommand cmdHistory = new SqlCommand(GetCommandText(primaryKey, multiLookup, table.Name), historyConnection))
                        {
                            using (SqlDataReader historyReader = cmdHistory.ExecuteReader())
                            {
                                while (historyReader.Read())
                                {
                                    Dictionary<string, object> row = new Dictionary<string, object>();
                                    row["Date"] = historyReader["Date"];
                                    row["User"] = historyReader["User"];
                                    row["Operation"] = historyReader["Operation"];
                                    // A NULL field name or value in the history would make these
                                    // casts throw InvalidCastException.
                                    string fieldName = (string)historyReader["Field Name"];
                                    string fieldValue = (string)historyReader["Field Value"];
                                    Field field = GetFieldByName(fieldName, fields);
                                    if (field == null)
                                    {
                                        // History entries for fields that the table no longer has
                                        // are left out of the result.
                                        continue;
                                    }
                                    else if (field.Type == Field.FieldType.SingleLookup)
                                    {
                                        if (!string.IsNullOrEmpty(fieldValue))
                                            row["Field Value"] = GetLookupValue(lookupConnection, field, fieldValue);
                                        else
                                            row["Field Value"] = "";
                                        row["Field Name"] = field.Name;
                                    }
                                    else if (field.Type == Field.FieldType.MultipleLookup)
                                    {
                                        if (!string.IsNullOrEmpty(fieldValue))
                                            row["Field Value"] = GetLookupValue(lookupConnection, field, fieldValue);
                                        else
                                            row["Field Value"] = "";
                                        row["Field Name"] = field.Name;
                                    }
                                    else
                                    {
                                        row["Field Name"] = fieldName;
                                        row["Field Value"] = fieldValue;
                                    }
                                    result.Add(row);
                                }
                            }
                        }
                    }
                }
                // Completing a suppressed scope commits nothing. It only ends the scope normally.
                scope.Complete();
            }
            return result;
            
        }

        /// <summary>
        /// Returns the display text for one key of the related table, using the first matching row
        /// only. The text comes from the VisibleTextFieldName column if one is set, otherwise from
        /// the second column, otherwise from the only column. If no row matches, it returns an
        /// empty string. Each call also reloads the related table's field list into the shared
        /// Table object.
        /// </summary>
        private string GetLookupValue(SqlConnection sqlConnection, Field field, string fieldValue)
        {
            field.RelatedTable.Fields = TableManagement.GetFieldsByTable(field.RelatedTable);

            using (SqlCommand cmd = new SqlCommand("", sqlConnection))
            {
                cmd.CommandText = "select * from [" + field.RelatedTable.Name + "] where [" + field.RelatedTable.PrimaryKeyFieldName + "] = @FieldValue";
                DataAccessUtilities.AddParameter(cmd, "@FieldValue", fieldValue);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string res = string.Empty;
                        if (!string.IsNullOrEmpty(field.RelatedTable.VisibleTextFieldName))
                            res += reader[field.RelatedTable.VisibleTextFieldName].ToString();
                        else if (reader.FieldCount > 1)
                            res += reader[1].ToString();
                        else if (reader.FieldCount == 1)
                            res += reader[0].ToString();
                        return res;
                    }
                }
            }
            return "";
        }
    }
}
