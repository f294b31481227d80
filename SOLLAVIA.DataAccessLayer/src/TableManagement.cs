using System;
using System.Collections.Generic;

using System.Text;

using System.Data.SqlClient;
using System.Data;

using System.Web;

using System.Xml;
using System.Transactions;
using SOLLAVIA.Common;
using SOLLAVIA.Common.TableManagement;
using SOLLAVIA.Common.DynamicMaskManagement;

using System.ComponentModel;

namespace SOLLAVIA.DataAccessLayer
{
    /// <summary>
    /// All members are static. If the static constructor below throws, no member of the class can
    /// run, so the database has to be reachable when the type is first initialised.
    /// </summary>
    public class TableManagement
    {
        # region dictionaries
        /// <summary>
        /// Each of these properties runs its loader on every read, so every access is a database
        /// round trip that returns a new dictionary. The dictionaries kept on Table, Field, Query
        /// and QueryParameter are filled once, by the static constructor, and reading these
        /// properties does not change them.
        /// </summary>
        public static Dictionary<string, Table.TableTypeData> TableTypes
        {
            get { return GetTableTypes(); }
        }

        public static Dictionary<string, Field.FieldTypeData> FieldTypes
        {
            get { return GetFieldTypes(); }
        }

        public static Dictionary<string, Field.FieldSizeData> FieldSizes
        {
            get { return GetFieldSizes(); }
        }

        public static Dictionary<string, Field.NecessityTypeData> NecessityTypes
        {
            get { return GetNecessityTypes(); }
        }

        public static Dictionary<string, TableGroup> TableGroups
        {
            get { return GetTableGroups(); }
        }

        /// <summary>
        /// Reading this property loads every table the procedure returns and then the fields of
        /// each one, opening one extra connection per table, so its cost grows with the number of
        /// tables.
        /// </summary>
        public static Dictionary<string, Table> AllTables
        {
            get { return GetAllTables(); }
        }

        public static Dictionary<string, Query.QueryTypeData> QueryTypes
        {
            get { return GetQueryTypes(); }
        }

        public static Dictionary<string, QueryParameter.QueryParameterTypeData> QueryParameterTypes
        {
            get { return GetQueryParameterTypes(); }
        }
        #endregion

        /// <summary>
        /// Runs once, before the first use of any static member. If a loader throws, for example
        /// because a lookup row has no matching enum member, the exception surfaces as a
        /// TypeInitializationException, and every later use of the class fails the same way for the
        /// life of the application domain.
        /// </summary>
        static TableManagement()
        {
            // Each loader opens its own connection. The results are assigned to static
            // dictionaries on the Common types; GetFieldSizesByFieldType, for one, reads them
            // later without a database call.
            Table.TableTypesDictionary = TableManagement.GetTableTypes();
            Field.FieldTypesDictionary = TableManagement.GetFieldTypes();
            Field.FieldSizesDictionary = TableManagement.GetFieldSizes();
            Field.NecessityTypesDictionary = TableManagement.GetNecessityTypes();

            Query.QueryTypesDictionary = TableManagement.GetQueryTypes();
            QueryParameter.QueryParameterTypesDictionary = TableManagement.GetQueryParameterTypes();

            // A DynamicMaskManagement is constructed only while
            // DynamicMask.DynamicMaskTypesDictionary is still null. AddTable indexes that
            // dictionary whenever a mask type is given.
            if (DynamicMask.DynamicMaskTypesDictionary == null)
                new DynamicMaskManagement();
        }

        /// <summary>
        /// Counts all rows of the named table and returns true only when the count is 0. Any
        /// exception, such as a missing table or a failed connection, yields false, so false means
        /// either that the table has rows or that it could not be checked.
        /// </summary>
        public static bool IsEmptyFelds(string tableName, string fieldName)
        {


            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    // The table name goes into the command text inside square brackets, because an
                    // object name cannot be sent as a SQL parameter.
                    using (SqlCommand sqlComm = new SqlCommand(string.Format("select count(*) from [{0}]", tableName), sqlConn))
                    {
                        object obj = sqlComm.ExecuteScalar();
                        return !(obj is DBNull) && (int)obj == 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends only the group's ID and its Accepted flag to usp_UpdateTableGroup; no other group
        /// property is written. On failure, the exception text is returned with an HTML line break
        /// and a note appended, the same pattern the other write methods use.
        /// </summary>
        public static bool SaveTableGroup(TableGroup tableGroup, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlComm = new SqlCommand("usp_UpdateTableGroup", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@TableGroupID", tableGroup.ID);

                        DataAccessUtilities.AddParameter(sqlComm, "@Accepted", tableGroup.Accepted);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                // The success message is set only after the command and connection have been
                // disposed without an exception.
                returnMessage = Messages.TABLE_GROUP_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        public static Dictionary<string, Table> GetCustomTablesByTableGroup(TableGroup tableGroup)
        {
            Dictionary<string, Table> tables = new Dictionary<string, Table>();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();

                using (SqlCommand sqlComm = new SqlCommand("usp_GetTablesByTableGroupID", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(sqlComm, "@TableGroupID", tableGroup.ID);
                    DataAccessUtilities.AddParameter(sqlComm, "@CustomTable", 1);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Table table = new Table(rdr);
                            // The fields are read through the overload that opens a second
                            // connection, because this connection is still busy with the open
                            // reader.
                            table.Fields = TableManagement.GetFieldsByTable(table);

                            tables.Add(table.Name, table);
                        }
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Uses the same procedure as GetCustomTablesByTableGroup but without the custom-table
        /// filter. The two flags decide whether extra parameters are sent.
        /// </summary>
        public static Dictionary<string, Table> GetTablesByTableGroup(TableGroup tableGroup, bool showProtectors, bool showEvaluators)
        {
            Dictionary<string, Table> tables = new Dictionary<string, Table>();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();

                using (SqlCommand sqlComm = new SqlCommand("usp_GetTablesByTableGroupID", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(sqlComm, "@TableGroupID", tableGroup.ID);

                    // Each flag parameter is added only when it is true. When it is false it is
                    // left out of the call, so the procedure's own default for that parameter
                    // applies.
                    if (showProtectors)
                        DataAccessUtilities.AddParameter(sqlComm, "@ShowProtectors", 1);

                    if (showEvaluators)
                        DataAccessUtilities.AddParameter(sqlComm, "@ShowEvaluators", 1);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Table table = new Table(rdr);
                            table.Fields = TableManagement.GetFieldsByTable(table);

                            tables.Add(table.Name, table);
                        }
                    }
                }
            }

            return tables;
        }

        public static Dictionary<string, Table> GetAllTables()
        {
            Dictionary<string, Table> tables = new Dictionary<string, Table>();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();

                using (SqlCommand sqlComm = new SqlCommand("usp_GetTablesByTableGroupID", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Table table = new Table(rdr);
                            table.Fields = TableManagement.GetFieldsByTable(table);

                            tables.Add(table.Name, table);
                        }
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Loads one table and its fields on the caller's open connection, which is neither opened
        /// nor closed here. When no row matches, the default-constructed Table is kept, and
        /// GetFieldsByTable is still run for that table's ID.
        /// </summary>
        public static Table GetTableByTableID(int id, SqlConnection sqlConnection)
        {
            Table table = new Table();

            using (SqlCommand sqlComm = new SqlCommand("usp_GetTableByTableID", sqlConnection))
            {
                sqlComm.CommandType = CommandType.StoredProcedure;
                DataAccessUtilities.AddParameter(sqlComm, "@TableID", id);

                using (SqlDataReader rdr = sqlComm.ExecuteReader())
                {
                    // Read moves to the first row if there is one. HasRows then tells whether the
                    // procedure returned any row at all, and only in that case is the Table built
                    // from the current row.
                    rdr.Read();
                    if (rdr.HasRows)
                    {
                        table = new Table(rdr);
                    }
                }
            }
            // This runs after the reader's using block has closed the reader. A connection without
            // multiple active result sets cannot run a second command while a reader is open on
            // it.
            table.Fields = TableManagement.GetFieldsByTable(table, sqlConnection);

            return table;
        }

        /// <summary>
        /// Opens a connection just for this call and delegates to the overload above. The
        /// connection is disposed after the table and its fields have been read.
        /// </summary>
        public static Table GetTableByTableID(int id)
        {
            Table table = new Table();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                return GetTableByTableID(id, sqlConn);
            }
        }

        /// <summary>
        /// Unlike GetTableByTableID, fields are loaded only when a row was found, and they come
        /// from GetFieldsWithRelatedByTable, which asks for related fields too. With no match, the
        /// default-constructed Table is returned without fields being assigned.
        /// </summary>
        public static Table GetTableWithRelatedFieldsByTableID(int id)
        {
            Table table = new Table();
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand sqlComm = new SqlCommand("usp_GetTableByTableID", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(sqlComm, "@TableID", id);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        rdr.Read();
                        if (rdr.HasRows)
                        {
                            table = new Table(rdr);
                            // Called while the reader is still open, so the field query runs on
                            // the new connection that GetFieldsWithRelatedByTable opens.
                            table.Fields = TableManagement.GetFieldsWithRelatedByTable(table);
                        }
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Same as GetTableWithRelatedFieldsByTableID, except that the table is looked up by name
        /// through usp_GetTableByTableName.
        /// </summary>
        public static Table GetTableWithRelatedFieldsByTableName(string tableName)
        {
            Table table = new Table();
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand sqlComm = new SqlCommand("usp_GetTableByTableName", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(sqlComm, "@TableName", tableName);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        rdr.Read();
                        if (rdr.HasRows)
                        {
                            table = new Table(rdr);
                            table.Fields = TableManagement.GetFieldsWithRelatedByTable(table);
                        }
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// Creates a table through usp_AddTable, passing the table's own settings together with the
        /// mask, subcategory and dynamic-mask options, and writes the new ID back into table.ID.
        /// Returns false with the exception text if anything fails, including a dynamic mask type
        /// that is missing from DynamicMask.DynamicMaskTypesDictionary.
        /// </summary>
        public static bool AddTable(Table table, TableGroup tableGroup, string maskName, int subcategoryID,
            DynamicMask.DynamicMaskType? dynamicMaskType, string dynamicMaskName, bool addForeignKeyField, bool createDynemicMasks,
            ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlComm = new SqlCommand("usp_AddTable", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        // @TableID is an output parameter. table.ID is sent as its initial value,
                        // and the ID chosen by the procedure is read back after execution.
                        DataAccessUtilities.AddParameter(sqlComm, "@TableID", table.ID, ParameterDirection.Output);
                        DataAccessUtilities.AddParameter(sqlComm, "@TableName", table.Name);
                        DataAccessUtilities.AddParameter(sqlComm, "@TableGroupID", tableGroup.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@TableTypeID", table.TypeData.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@CustomTable", table.CustomTable);
                        DataAccessUtilities.AddParameter(sqlComm, "@NeedsValidation", table.NeedsValidation);

                        DataAccessUtilities.AddParameter(sqlComm, "@MaskName", maskName);
                        DataAccessUtilities.AddParameter(sqlComm, "@SubcategoryID", subcategoryID);
                        DataAccessUtilities.AddParameter(sqlComm, "@DynamicMaskName", dynamicMaskName);
                        // A null dynamic mask type is sent as a null parameter. Otherwise the enum
                        // value is turned into its database ID through the mask type dictionary,
                        // whose indexer throws KeyNotFoundException for a missing key; the catch
                        // below turns that into false.
                        if (!dynamicMaskType.HasValue)
                            DataAccessUtilities.AddParameter(sqlComm, "@DynamicMaskTypeID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@DynamicMaskTypeID",
                                DynamicMask.DynamicMaskTypesDictionary[dynamicMaskType.Value].ID);

                        // The foreign-key option is sent as 1 or 0, while the dynamic-mask option
                        // is sent as the bool itself.
                        DataAccessUtilities.AddParameter(sqlComm, "@AddForeignKeyField", addForeignKeyField ? 1 : 0);
                        DataAccessUtilities.AddParameter(sqlComm, "@CreateDynamicMask", createDynemicMasks);

                        sqlComm.ExecuteNonQuery();
                        // The output value is converted through its text form. table.ID changes
                        // only if both execution and parsing succeed.
                        table.ID = int.Parse(sqlComm.Parameters["@TableID"].Value.ToString());
                    }
                }

                returnMessage = Messages.TABLE_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Calls usp_DeleteTable with only table.ID; what is removed is decided by the procedure.
        /// </summary>
        public static bool RemoveTable(Table table, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_DeleteTable", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@TableID", table.ID);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.TABLE_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Opens its own connection for the field read. It serves callers whose connection is busy
        /// with a reader, or who have no connection.
        /// </summary>
        public static Dictionary<string, Field> GetFieldsByTable(Table table)
        {
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                return GetFieldsByTable(table, sqlConn);
            }
        }

        /// <summary>
        /// Reads the table's fields on the caller's open connection and returns them keyed by field
        /// name. Each Field gets a back-reference to the given Table object, so the fields and the
        /// table share one instance. A duplicate field name makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, Field> GetFieldsByTable(Table table, SqlConnection sqlConnection)
        {
            Dictionary<string, Field> fields = new Dictionary<string, Field>();

            using (SqlCommand sqlComm = new SqlCommand("usp_GetFieldsByTableID", sqlConnection))
            {
                sqlComm.CommandType = CommandType.StoredProcedure;
                DataAccessUtilities.AddParameter(sqlComm, "@TableID", table.ID);
                using (SqlDataReader rdr = sqlComm.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        Field field = new Field(rdr);
                        field.Table = table;
                        fields.Add(field.Name, field);
                    }
                }
            }

            return fields;
        }

        public static Dictionary<string, Field> GetFieldsWithRelatedByTable(Table table)
        {
            Dictionary<string, Field> fields = new Dictionary<string, Field>();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();

                using (SqlCommand sqlComm = new SqlCommand("usp_GetFieldsByTableID", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(sqlComm, "@TableID", table.ID);
                    DataAccessUtilities.AddParameter(sqlComm, "@WithRelatedFields", 1);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Field field = new Field(rdr);
                            field.Table = table;
                            fields.Add(field.Name, field);
                        }
                    }
                }
            }
            return fields;
        }

        /// <summary>
        /// Returns null when no field has the ID, unlike the table and query loaders, which return
        /// an empty object. The field's Table back-reference is not set here.
        /// </summary>
        public static Field GetFieldByID(int fieldID)
        {
            Field field = null;

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand sqlComm = new SqlCommand("usp_GetFieldByID", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(sqlComm, "@FieldID", fieldID);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        rdr.Read();
                        if (rdr.HasRows)
                        {
                            field = new Field(rdr);
                            // When the field points at a related table, that table's fields are
                            // loaded through a new connection, because this one still has the
                            // reader open.
                            if (field.RelatedTable != null)
                                field.RelatedTable.Fields = TableManagement.GetFieldsByTable(field.RelatedTable);
                        }
                    }
                }
            }

            return field;
        }

        /// <summary>
        /// Adds a field to the given table through usp_AddField and writes the new ID back into
        /// field.ID. TypeData and NecessityData are dereferenced, so a field without them fails
        /// with a caught NullReferenceException and returns false.
        /// </summary>
        public static bool AddField(Table table, Field field, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlComm = new SqlCommand("usp_AddField", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@FieldID", field.ID, ParameterDirection.Output);
                        DataAccessUtilities.AddParameter(sqlComm, "@FieldName", field.Name);
                        DataAccessUtilities.AddParameter(sqlComm, "@LocalLanguageFieldName", field.LocalLanguageFieldName);

                        DataAccessUtilities.AddParameter(sqlComm, "@FieldPurpose", field.FieldPurpose);
                        DataAccessUtilities.AddParameter(sqlComm, "@LocalLanguageFieldPurpose", field.LocalLanguageFieldPurpose);

                        DataAccessUtilities.AddParameter(sqlComm, "@TableID", table.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@FieldTypeID", field.TypeData.ID);
                        // Size and related table are optional. A missing one is sent as a null
                        // parameter rather than as an ID.
                        if (field.SizeData == null)
                            DataAccessUtilities.AddParameter(sqlComm, "@FieldSizeID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@FieldSizeID", field.SizeData.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@NecessityTypeID", field.NecessityData.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@Order", field.Order);
                        DataAccessUtilities.AddParameter(sqlComm, "@IsNameField", field.IsNameField);
                        DataAccessUtilities.AddParameter(sqlComm, "@SystemField", field.SystemField);
                        DataAccessUtilities.AddParameter(sqlComm, "@VisibleOnForms", field.VisibleOnForms);
                        DataAccessUtilities.AddParameter(sqlComm, "@UniqueValue", field.UniqueValue);
                        DataAccessUtilities.AddParameter(sqlComm, "@NeedsTranslation", field.NeedsTranslation);
                        DataAccessUtilities.AddParameter(sqlComm, "@Multiline", field.Multiline);
                        DataAccessUtilities.AddParameter(sqlComm, "@HighField", field.HighField);
                        DataAccessUtilities.AddParameter(sqlComm, "@ReadOnly", field.ReadOnly);

                        if (field.RelatedTable == null)
                            DataAccessUtilities.AddParameter(sqlComm, "@RelatedTableID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@RelatedTableID", field.RelatedTable.ID);

                        sqlComm.ExecuteNonQuery();
                        field.ID = int.Parse(sqlComm.Parameters["@FieldID"].Value.ToString());
                    }
                }

                returnMessage = Messages.TABLE_FIELD_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }


        /// <summary>
        /// Updates a field through usp_UpdateField. The field's type, table and order are not sent,
        /// so none of them can be changed here; order is saved by SaveFieldOrder.
        /// </summary>
        public static bool SaveField(Field field, ref string returnMessage)
        {
            try
            {

                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlComm = new SqlCommand("usp_UpdateField", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@FieldID", field.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@FieldName", field.Name);

                        DataAccessUtilities.AddParameter(sqlComm, "@LocalLanguageFieldName", field.LocalLanguageFieldName);

                        DataAccessUtilities.AddParameter(sqlComm, "@FieldPurpose", field.FieldPurpose);
                        DataAccessUtilities.AddParameter(sqlComm, "@LocalLanguageFieldPurpose", field.LocalLanguageFieldPurpose);

                        if (field.SizeData == null)
                            DataAccessUtilities.AddParameter(sqlComm, "@FieldSizeID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@FieldSizeID", field.SizeData.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@NecessityTypeID", field.NecessityData.ID);

                        DataAccessUtilities.AddParameter(sqlComm, "@IsNameField", field.IsNameField);
                        DataAccessUtilities.AddParameter(sqlComm, "@SystemField", field.SystemField);
                        DataAccessUtilities.AddParameter(sqlComm, "@VisibleOnForms", field.VisibleOnForms);
                        DataAccessUtilities.AddParameter(sqlComm, "@UniqueValue", field.UniqueValue);
                        DataAccessUtilities.AddParameter(sqlComm, "@NeedsTranslation", field.NeedsTranslation);
                        DataAccessUtilities.AddParameter(sqlComm, "@Multiline", field.Multiline);
                        DataAccessUtilities.AddParameter(sqlComm, "@HighField", field.HighField);
                        DataAccessUtilities.AddParameter(sqlComm, "@ReadOnly", field.ReadOnly);

                        if (field.RelatedTable == null)
                            DataAccessUtilities.AddParameter(sqlComm, "@RelatedTableID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@RelatedTableID", field.RelatedTable.ID);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.TABLE_FIELD_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                // Only a SqlException whose Number is 515 gets the wrong-necessity-type message.
                // Every other failure keeps the raw text with the SQL Server note.
                if (ex is System.Data.SqlClient.SqlException)
                    if (((System.Data.SqlClient.SqlException)ex).Number == 515)
                        returnMessage = Messages.WRONG_NECESSITY_TYPE;

                return false;
            }
        }

        /// <summary>
        /// Sends only field.ID and field.Order, so a reorder can be saved without passing the other
        /// field settings.
        /// </summary>
        public static bool SaveFieldOrder(Field field, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlComm = new SqlCommand("usp_UpdateField_Order", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@FieldID", field.ID);

                        DataAccessUtilities.AddParameter(sqlComm, "@Order", field.Order);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.TABLE_FIELD_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Sends only field.ID and field.QueryName to usp_UpdateField_QueryName. QueryName is not
        /// part of what AddField or SaveField send.
        /// </summary>
        public static bool SaveFieldQueryName(Field field, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlComm = new SqlCommand("usp_UpdateField_QueryName", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@FieldID", field.ID);

                        DataAccessUtilities.AddParameter(sqlComm, "@QueryName", field.QueryName);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.TABLE_FIELD_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Calls usp_DeleteField with only field.ID.
        /// </summary>
        public static bool RemoveField(Field field, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_DeleteField", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@FieldID", field.ID);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.TABLE_FIELD_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Filters the size dictionary loaded by the static constructor, with no database call. For
        /// example, if the dictionary holds three sizes and two of them have a FieldType equal to
        /// fieldType, the result holds those two under their original keys. An empty result means
        /// no size belongs to that type.
        /// </summary>
        public static Dictionary<string, Field.FieldSizeData> GetFieldSizesByFieldType(Field.FieldType fieldType)
        {
            Dictionary<string, Field.FieldSizeData> dictionary = new Dictionary<string, Field.FieldSizeData>();
            foreach (KeyValuePair<string, Field.FieldSizeData> kvp in Field.FieldSizesDictionary)
                if (kvp.Value.FieldType == fieldType)
                    dictionary.Add(kvp.Key, kvp.Value);
            return dictionary;
        }

        /// <summary>
        /// Runs asp_GetTableAndFieldXmlFromSOLLAVIATable and returns null when it gives no row.
        /// </summary>
        public static XmlDocument GetTableAndFieldXml()
        {
            XmlDocument result = null;
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand cmd = new SqlCommand("asp_GetTableAndFieldXmlFromSOLLAVIATable", sqlConn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        rdr.Read();
                        if (rdr.HasRows)
                        {
                            result = new XmlDocument();
                            // Only the first column of the first row is read. It is wrapped in a
                            // Tables element so that a fragment with several top-level elements
                            // becomes a document with one root. Text that is still not well-formed
                            // makes LoadXml throw, and that exception is not caught here.
                            result.LoadXml("<Tables>" + rdr[0].ToString() + "</Tables>");
                        }
                    }
                }
            }

            return result;
        }
        #region Query methods

        public static Dictionary<string, Query> GetQueries()
        {
            return GetQueries(null);
        }

        public static Query GetQueryByQueryID(int id)
        {
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                return GetQueryByQueryID(id, sqlConn);
            }
        }

        /// <summary>
        /// Loads a query by ID and then its parameters. When no row matches, the
        /// default-constructed Query is kept and its parameters are still requested. The parameters
        /// are read through the overload that opens a new connection, not on sqlConnection.
        /// </summary>
        public static Query GetQueryByQueryID(int id, SqlConnection sqlConnection)
        {
            Query query = new Query();

            using (SqlCommand sqlComm = new SqlCommand("usp_GetQueryByQueryID", sqlConnection))
            {
                sqlComm.CommandType = CommandType.StoredProcedure;
                DataAccessUtilities.AddParameter(sqlComm, "@QueryID", id);

                using (SqlDataReader rdr = sqlComm.ExecuteReader())
                {
                    rdr.Read();
                    if (rdr.HasRows)
                    {
                        query = new Query(rdr);
                    }
                }
            }
            query.QueryParameters = TableManagement.GetQueryParametersByQuery(query);

            return query;
        }

        /// <summary>
        /// Looks the query up by name. Parameters are loaded only when a row was found, through a
        /// new connection, because the reader here is still open. With no match, the
        /// default-constructed Query is returned.
        /// </summary>
        public static Query GetQueryByQueryName(string queryName)
        {
            Query query = new Query();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();

                using (SqlCommand sqlComm = new SqlCommand("usp_GetQueryByQueryName", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(sqlComm, "@QueryName", queryName);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        rdr.Read();
                        if (rdr.HasRows)
                        {
                            query = new Query(rdr);
                            query.QueryParameters = TableManagement.GetQueryParametersByQuery(query);
                        }
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// Turns the enum value into its type data through Query.GetQueryTypeDataByQueryType, then
        /// lists the queries of that type through GetQueries.
        /// </summary>
        public static Dictionary<string, Query> GetQueriesByQueryType(Query.QueryType queryType)
        {
            Query.QueryTypeData queryTypeData = Query.GetQueryTypeDataByQueryType(queryType);

            return GetQueries(queryTypeData);
        }

        /// <summary>
        /// Lists the names in the "Assigned Object Name" column returned for the query, without
        /// duplicates and in the order they are first seen. For rows A, B, A the result is [A, B].
        /// </summary>
        public static List<string> GetQueryAssignedObjectsNames(Query query)
        {
            List<string> result = new List<string>();
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();

                using (SqlCommand sqlComm = new SqlCommand("usp_GetQueryAssignedObjects", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(sqlComm, "@QueryID", query.ID);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            string objectName = rdr["Assigned Object Name"].ToString();
                            // List.Contains scans the whole list, so the check costs time in
                            // proportion to the names already collected.
                            if (!result.Contains(objectName))
                                result.Add(objectName);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the query row through usp_AddQuery and writes the new ID back into query.ID. The
        /// parameter names are sent as one XML value taken from query.NewParameterNamesInXml. The
        /// query is not compiled here; CreateQuery does that.
        /// </summary>
        public static bool AddQuery(Query query, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_AddQuery", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryID", query.ID, ParameterDirection.Output);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryName", query.Name);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryText", query.QueryText);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryTypeID", query.TypeData.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParametersXML", query.NewParameterNamesInXml);

                        sqlComm.ExecuteNonQuery();
                        query.ID = int.Parse(sqlComm.Parameters["@QueryID"].Value.ToString());
                    }
                }

                returnMessage = Messages.QUERY_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Updates the row for query.ID with the same values AddQuery sends, except that the ID is
        /// an input here.
        /// </summary>
        public static bool SaveQuery(Query query, ref string returnMessage)
        {
            try
            {

                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_UpdateQuery", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryID", query.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryName", query.Name);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryText", query.QueryText);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryTypeID", query.TypeData.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParametersXML", query.NewParameterNamesInXml);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.QUERY_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Calls usp_DeleteQuery with only query.ID.
        /// </summary>
        public static bool RemoveQuery(Query query, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_DeleteQuery", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryID", query.ID);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.QUERY_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Compiles a query into a SQL Server object named after it: a stored procedure for the
        /// RanAutogeneration type, and a table-valued function for every other type. When query is
        /// null it returns true and leaves returnMessage untouched. Otherwise it returns true only
        /// when every step succeeded, including marking the query compiled.
        /// </summary>
        public static bool CreateQuery(Query query, ref string returnMessage)
        {
            bool result = true;
            DataSet ds = new DataSet();
            // One adapter and one DataSet serve every step. Each step replaces
            // SelectCommand.CommandText and calls Fill, which opens the connection if it is closed
            // and closes it afterwards. The steps are separate batches because CREATE FUNCTION and
            // CREATE PROCEDURE must each start their own batch.
            SqlDataAdapter sda = new SqlDataAdapter(string.Empty, DataAccessUtilities.ConnectionString);
            StringBuilder sb = new StringBuilder();

            if (query != null)
            {

                if (query.Type == Query.QueryType.RanAutogeneration)
                {
                    // A text that fails leaves the compiled procedure as it was.
                    using (TransactionScope scope = new TransactionScope())
                    {
                        result = CreateStoredProcedure(query, ds, sda, ref returnMessage);
                        // Complete is called only on success. The connections that Fill and
                        // SaveQuery_SetCompiled open inside the scope enlist in its transaction,
                        // so disposing the scope without Complete rolls back the drop, create,
                        // grant, test run and compiled flag together.
                        if (result) scope.Complete();
                    }
                }
                else
                {
                    // The test function is made under the query's name, so it is rolled back to
                    // leave a compiled function as it was until the new text has passed.
                    using (new TransactionScope())
                        result = ValidateForbiddenCommandsInQuery(query, ds, sda, ref returnMessage);

                    // Only a text that passed the test function goes on to the placeholder run and
                    // compilation.
                    if (result)
                    {
                        // Declares one variable per parameter, using the SQL type that
                        // GetSqlTypeByParameterType gives, so the text can run outside a function.
                        // For parameters Id (Integer) and Name (Text), the lines are "DECLARE @Id
                        // int" and then a tab followed by ", @Name nvarchar(max)". With no
                        // parameters, no DECLARE is written.
                        bool first = true;
                        foreach (KeyValuePair<string, QueryParameter> parameterKvp in query.QueryParameters)
                        {
                            QueryParameter parameter = parameterKvp.Value;

                            sb.AppendLine(string.Format("{0} @{1} {2}", first ? "DECLARE" : "\t,", parameter.Name,
                                GetSqlTypeByParameterType(parameter.Type)));

                            first = false;
                        }

                        // Gives each variable a placeholder that matches its type, taken from
                        // GetParameterValueByParameterType. The example above gets "SET @Id = 0"
                        // and "SET @Name = ''".
                        first = true;
                        foreach (KeyValuePair<string, QueryParameter> parameterKvp in query.QueryParameters)
                        {
                            QueryParameter parameter = parameterKvp.Value;
                            sb.AppendLine(string.Format("SET @{0} = {1}", parameter.Name, GetParameterValueByParameterType(parameter.Type)));
                            first = false;
                        }

                        sb.AppendLine(string.Empty);
                        sb.AppendLine(query.QueryText);

                        // The declarations, a blank line and the query text are sent as one batch,
                        // because variables exist only within the batch that declares them. The
                        // rows returned are not used; the columns of the first result set in ds
                        // are what shape the function below.
                        sda.SelectCommand.CommandText = sb.ToString();

                        // A failing placeholder run ends the method with false before anything is
                        // dropped or created.
                        try
                        {
                            sda.Fill(ds);
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                        }

                        if (result)
                        {
                            // Setting Length to 0 empties the builder for the next batch.
                            sb.Length = 0;

                            try
                            {
                                // Drops an existing object of the query's name whose sys.objects
                                // type is one of the listed function codes, so that CREATE
                                // FUNCTION can reuse the name.
                                sb.AppendLine(string.Format("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{0}]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))",
                                    query.Name));
                                sb.AppendLine(string.Format("\tDROP FUNCTION [dbo].[{0}]",
                                    query.Name));

                                sda.SelectCommand.CommandText = sb.ToString();
                                sda.Fill(ds);


                                sb.Length = 0;
                                sb.AppendLine(string.Format("/******************************************************************************"));
                                sb.AppendLine(string.Format("**  Function Name: [{0}]", query.Name));
                                sb.AppendLine(string.Format("******************************************************************************/"));
                                sb.AppendLine(string.Format("CREATE Function [{0}](",
                                    query.Name));
                                sb.AppendLine(CreateParametersBlock(query));
                                sb.AppendLine(string.Format(")"));

                                // The return table gets one column per column of ds.Tables[0],
                                // which is the first result set the placeholder run produced. If
                                // the query text returns no result set, ds has no table, so the
                                // index throws and the catch below reports it.
                                sb.AppendLine(string.Format("RETURNS @ResultTable TABLE"));
                                sb.AppendLine(string.Format("("));
                                first = true;
                                // Column types come from the .NET type of each DataColumn. For an
                                // Int32 column Total followed by a String column Name, the lines
                                // are "[Total] int" and ", [Name] nvarchar(max)", each after a
                                // tab.
                                foreach (DataColumn dc in ds.Tables[0].Columns)
                                {
                                    sb.AppendLine(string.Format("\t{0}[{1}] {2}", first ? "  " : ", ", dc.ColumnName,
                                        GetSqlTypeByColumnType(dc.DataType.ToString())));
                                    first = false;
                                }
                                sb.AppendLine(string.Format(")"));
                                sb.AppendLine(string.Format("AS"));
                                sb.AppendLine(string.Format("BEGIN"));
                                // The query text is appended directly after INSERT @ResultTable,
                                // so it must be one statement, such as a SELECT, whose columns fit
                                // the return table in order.
                                sb.AppendLine(string.Format("\tINSERT @ResultTable"));
                                sb.AppendLine(string.Format("\t{0}", query.QueryText));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("\tRETURN"));
                                sb.AppendLine(string.Format("END"));

                                sda.SelectCommand.CommandText = sb.ToString();
                                sda.Fill(ds);


                                sb.Length = 0;
                                // Lets every database user select from the new function.
                                sb.AppendLine(string.Format("GRANT SELECT ON [{0}] TO PUBLIC", query.Name));

                                sda.SelectCommand.CommandText = sb.ToString();
                                sda.Fill(ds);

                                // The compiled flag is written last, through its own connection.
                                // When that succeeds, its QUERY_SAVED message is replaced with
                                // QUERY_CREATED.
                                result = SaveQuery_SetCompiled(query, true, ref returnMessage);

                                if (result)
                                    returnMessage = Messages.QUERY_CREATED;
                            }
                            catch (Exception ex)
                            {
                                result = false;
                                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                            }
                        }
                    }
                }
            }
            return result;
        }

        public static bool CheckQuery(Query query, ref string returnMessage)
        {
            bool result = true;
            DataSet ds = new DataSet();
            SqlDataAdapter sda = new SqlDataAdapter(query.QueryText, DataAccessUtilities.ConnectionString);

            try
            {
                // Run in a transaction that is rolled back, so the check changes no data.
                using (new TransactionScope())
                    sda.Fill(ds);
                // Reached only when Fill completed inside the rolled-back scope.
                returnMessage = Messages.QUERY_IS_VALID;
            }
            catch (Exception ex)
            {
                result = false;
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
            }

            return result;
        }
        #endregion

        #region QueryParameter methods

        /// <summary>
        /// Reads the query's parameters on the caller's open connection, keyed by parameter name.
        /// It then replaces each parameter's Table and RelatedQuery with full objects fetched by
        /// their IDs.
        /// </summary>
        public static Dictionary<string, QueryParameter> GetQueryParametersByQuery(Query query, SqlConnection sqlConnection)
        {
            Dictionary<string, QueryParameter> queryParameters = new Dictionary<string, QueryParameter>();

            using (SqlCommand sqlComm = new SqlCommand("usp_GetQueryParametersByQueryID", sqlConnection))
            {
                sqlComm.CommandType = CommandType.StoredProcedure;
                DataAccessUtilities.AddParameter(sqlComm, "@QueryID", query.ID);

                using (SqlDataReader rdr = sqlComm.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        QueryParameter queryParameter = new QueryParameter(rdr);
                        queryParameters.Add(queryParameter.Name, queryParameter);
                    }
                }
                // This loop runs after the reader is closed, so GetTableByTableID can use the same
                // connection for the table and its fields.
                foreach (QueryParameter queryParameter in queryParameters.Values)
                {
                    if (queryParameter.Table != null)
                        queryParameter.Table = TableManagement.GetTableByTableID(queryParameter.Table.ID, sqlConnection);

                    // The related query is loaded through the overload that opens a new
                    // connection, and it loads its own parameters in turn, so the chain continues
                    // to the related query's own related queries.
                    if (queryParameter.RelatedQuery != null)
                        queryParameter.RelatedQuery = TableManagement.GetQueryByQueryID(queryParameter.RelatedQuery.ID);
                }
            }

            return queryParameters;
        }

        /// <summary>
        /// Opens a connection for the duration of the read and delegates to the overload above.
        /// </summary>
        public static Dictionary<string, QueryParameter> GetQueryParametersByQuery(Query query)
        {
            Dictionary<string, QueryParameter> queryParameters = new Dictionary<string, QueryParameter>();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                return GetQueryParametersByQuery(query, sqlConn);
            }
        }

        /// <summary>
        /// Adds a parameter row for query.ID and writes the new ID back into queryParameter.ID.
        /// Table and related query are optional and are sent as null when absent.
        /// </summary>
        public static bool AddQueryParameter(Query query, QueryParameter queryParameter, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_AddQueryParameter", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParameterID", queryParameter.ID, ParameterDirection.Output);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryID", query.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParameterName", queryParameter.Name);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParameterTypeID", queryParameter.TypeData.ID);
                        if (queryParameter.Table == null)
                            DataAccessUtilities.AddParameter(sqlComm, "@TableID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@TableID", queryParameter.Table.ID);
                        if (queryParameter.RelatedQuery == null)
                            DataAccessUtilities.AddParameter(sqlComm, "@relatedQueryID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@relatedQueryID", queryParameter.RelatedQuery.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@Order", queryParameter.Order);
                        DataAccessUtilities.AddParameter(sqlComm, "@VisibleName", queryParameter.VisibleName);

                        sqlComm.ExecuteNonQuery();
                        queryParameter.ID = int.Parse(sqlComm.Parameters["@QueryParameterID"].Value.ToString());
                    }
                }

                returnMessage = Messages.QUERY_PARAMETER_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Updates the parameter row with the same values AddQueryParameter sends, except for the
        /// owning query, which is not sent.
        /// </summary>
        public static bool SaveQueryParameter(QueryParameter queryParameter, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_UpdateQueryParameter", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParameterID", queryParameter.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParameterName", queryParameter.Name);
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParameterTypeID", queryParameter.TypeData.ID);
                        if (queryParameter.Table == null)
                            DataAccessUtilities.AddParameter(sqlComm, "@TableID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@TableID", queryParameter.Table.ID);
                        if (queryParameter.RelatedQuery == null)
                            DataAccessUtilities.AddParameter(sqlComm, "@relatedQueryID", null);
                        else
                            DataAccessUtilities.AddParameter(sqlComm, "@relatedQueryID", queryParameter.RelatedQuery.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@Order", queryParameter.Order);
                        DataAccessUtilities.AddParameter(sqlComm, "@VisibleName", queryParameter.VisibleName);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.QUERY_PARAMETER_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Sends only the parameter's ID and its Order.
        /// </summary>
        public static bool SaveQueryParameterOrder(QueryParameter queryParameter, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_UpdateQueryParameter_Order", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParameterID", queryParameter.ID);

                        DataAccessUtilities.AddParameter(sqlComm, "@Order", queryParameter.Order);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.QUERY_PARAMETER_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Calls usp_DeleteQueryParameter with only the parameter's ID.
        /// </summary>
        public static bool RemoveQueryParameter(QueryParameter queryParameter, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();
                    using (SqlCommand sqlComm = new SqlCommand("usp_DeleteQueryParameter", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryParameterID", queryParameter.ID);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.QUERY_PARAMETER_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Asks usp_CreateHistoryTable to build the history table for table.ID. The table's name
        /// and fields are not sent.
        /// </summary>
        public static bool CreateHistoryTable(Table table, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlComm = new SqlCommand("usp_CreateHistoryTable", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@TableID", table.ID);

                        sqlComm.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.HISTORY_TABLE_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Returns whether the table, together with its history table, holds any row. For 0 rows in
        /// the table and 3 in its history table, the sum is 3 and the result is true. Any
        /// exception, such as a history table that does not exist, gives true, so a table that
        /// cannot be checked is treated as holding data.
        /// </summary>
        public static bool IsTableContainData(Table table)
        {
            int numberOfRows = 0;
            string sql = "select count(*) as [Count] from [{0}]";
            string tableName = table.Name;
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    // The table, then its history table if it has one.
                    for (int i = 0; i < 2 && tableName != ""; i++)
                    {
                        using (SqlCommand sqlComm = new SqlCommand(string.Format(sql, tableName), sqlConn))
                        {
                            using (SqlDataReader rdr = sqlComm.ExecuteReader())
                            {
                                rdr.Read();
                                // Each count is added to the running total, and the Count column
                                // is read as an int.
                                numberOfRows += (int)rdr["Count"];
                            }
                        }

                        // After the first pass, tableName becomes the history table's name. When
                        // that name is an empty string, the loop condition skips the second pass.
                        tableName = table.HistoryTableName;
                    }
                }
            }
            catch (Exception)
            {
                return true;
            }
            return numberOfRows > 0;
        }

        #region method for using in properties

        /// <summary>
        /// Loads table types keyed by VisibleName and checks them against Table.TableType. Reading
        /// Type throws for a row whose value has no enum member, and that is rethrown with an
        /// explanatory message. A duplicate VisibleName makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, Table.TableTypeData> GetTableTypes()
        {
            Dictionary<string, Table.TableTypeData> dictionary = new Dictionary<string, Table.TableTypeData>();
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand cmd = new SqlCommand("usp_GetTableTypes", sqlConn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Table.TableTypeData type = new Table.TableTypeData(rdr);

                            try { Table.TableType tt = type.Type; }
                            catch { throw new Exception("Table type " + type.VisibleName + " exists in DB but does not exist in Enum Table.TableType. The running ASP server is not up to date with respect to the DB."); }

                            dictionary.Add(type.VisibleName, type);
                        }

                        // Every row has already mapped to a member, so a count smaller than the
                        // enum's number of names means some member has no row in the database. For
                        // example, an enum with five names checked against four rows throws here.
                        if (System.Enum.GetNames(typeof(Table.TableType)).Length != dictionary.Count)
                            throw new Exception("There are table types which exist in Enum Table.TableType but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Same loading and enum check as GetTableTypes, for field types against Field.FieldType.
        /// </summary>
        private static Dictionary<string, Field.FieldTypeData> GetFieldTypes()
        {
            Dictionary<string, Field.FieldTypeData> dictionary = new Dictionary<string, Field.FieldTypeData>();
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand cmd = new SqlCommand("usp_GetFieldTypes", sqlConn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Field.FieldTypeData type = new Field.FieldTypeData(rdr);

                            try { Field.FieldType ft = type.Type; }
                            catch { throw new Exception("Field type " + type.VisibleName + " exists in DB but does not exist in Enum Field.FieldType. The running ASP server is not up to date with respect to the DB."); }

                            dictionary.Add(type.VisibleName, type);
                        }

                        if (System.Enum.GetNames(typeof(Field.FieldType)).Length != dictionary.Count)
                            throw new Exception("There are field types which exist in Enum Field.FieldType but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Same loading and enum check as GetTableTypes, for field sizes against Field.FieldSize.
        /// Each size carries its FieldType, which GetFieldSizesByFieldType filters on.
        /// </summary>
        private static Dictionary<string, Field.FieldSizeData> GetFieldSizes()
        {
            Dictionary<string, Field.FieldSizeData> dictionary = new Dictionary<string, Field.FieldSizeData>();
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand cmd = new SqlCommand("usp_GetFieldSizes", sqlConn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Field.FieldSizeData type = new Field.FieldSizeData(rdr);

                            try { Field.FieldSize ft = type.Type; }
                            catch { throw new Exception("Field size " + type.VisibleName + " exists in DB but does not exist in Enum Field.FieldSize. The running ASP server is not up to date with respect to the DB."); }

                            dictionary.Add(type.VisibleName, type);
                        }
                        if (System.Enum.GetNames(typeof(Field.FieldSize)).Length != dictionary.Count)
                            throw new Exception("There are field sizes which exist in Enum Field.FieldSize but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Same loading and enum check as GetTableTypes, for necessity types against
        /// Field.NecessityType.
        /// </summary>
        private static Dictionary<string, Field.NecessityTypeData> GetNecessityTypes()
        {
            Dictionary<string, Field.NecessityTypeData> dictionary = new Dictionary<string, Field.NecessityTypeData>();
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand cmd = new SqlCommand("usp_GetNecessityTypes", sqlConn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Field.NecessityTypeData type = new Field.NecessityTypeData(rdr);

                            try { Field.NecessityType ft = type.Type; }
                            catch { throw new Exception("Necessity type " + type.VisibleName + " exists in DB but does not exist in Enum Field.NecessityType. The running ASP server is not up to date with respect to the DB."); }

                            dictionary.Add(type.VisibleName, type);
                        }
                        if (System.Enum.GetNames(typeof(Field.NecessityType)).Length != dictionary.Count)
                            throw new Exception("There are necessity types which exist in Enum Field.NecessityType but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Loads table groups keyed by Name. There is no enum to check them against, and a
        /// duplicate name makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, TableGroup> GetTableGroups()
        {
            Dictionary<string, TableGroup> tableGroups = new Dictionary<string, TableGroup>();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand comm = new SqlCommand("usp_GetTableGroups", sqlConn))
                {
                    comm.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader rdr = comm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            TableGroup tableGroup = new TableGroup(rdr);
                            tableGroups.Add(tableGroup.Name, tableGroup);
                        }
                    }
                }
            }
            return tableGroups;
        }

        /// <summary>
        /// Same loading and enum check as GetTableTypes, for query types against Query.QueryType.
        /// </summary>
        private static Dictionary<string, Query.QueryTypeData> GetQueryTypes()
        {
            Dictionary<string, Query.QueryTypeData> dictionary = new Dictionary<string, Query.QueryTypeData>();
            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand comm = new SqlCommand("usp_GetQueryTypes", sqlConn))
                {
                    comm.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader rdr = comm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Query.QueryTypeData type = new Query.QueryTypeData(rdr);


                            try { Query.QueryType ft = type.Type; }
                            catch { throw new Exception("Query type " + type.VisibleName + " exists in DB but does not exist in Enum Query.QueryType. The running ASP server is not up to date with respect to the DB."); }

                            dictionary.Add(type.VisibleName, type);
                        }

                        if (System.Enum.GetNames(typeof(Query.QueryType)).Length != dictionary.Count)
                            throw new Exception("There are query types which exist in Enum Query.QueryType but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Same loading and enum check as GetTableTypes, for query parameter types against
        /// QueryParameter.QueryParameterType.
        /// </summary>
        private static Dictionary<string, QueryParameter.QueryParameterTypeData> GetQueryParameterTypes()
        {
            Dictionary<string, QueryParameter.QueryParameterTypeData> dictionary = new Dictionary<string, QueryParameter.QueryParameterTypeData>();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand comm = new SqlCommand("usp_GetQueryParameterTypes", sqlConn))
                {
                    comm.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader rdr = comm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            QueryParameter.QueryParameterTypeData type = new QueryParameter.QueryParameterTypeData(rdr);

                            try { QueryParameter.QueryParameterType ft = type.Type; }
                            catch { throw new Exception("Query parameter type " + type.VisibleName + " exists in DB but does not exist in Enum QueryParameter.QueryParameterType. The running ASP server is not up to date with respect to the DB."); }

                            dictionary.Add(type.VisibleName, type);
                        }
                        if (System.Enum.GetNames(typeof(QueryParameter.QueryParameterType)).Length != dictionary.Count)
                            throw new Exception("There are query parameter types which exist in Enum QueryParameter.QueryParameterType but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }

            return dictionary;
        }

        #endregion

        #region private static methods

        /// <summary>
        /// Loads queries keyed by name, filtered by type when queryTypeData is not null, and then
        /// loads the parameters of each one.
        /// </summary>
        private static Dictionary<string, Query> GetQueries(Query.QueryTypeData queryTypeData)
        {
            Dictionary<string, Query> dictionary = new Dictionary<string, Query>();

            using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                sqlConn.Open();
                using (SqlCommand sqlComm = new SqlCommand("usp_GetQueries", sqlConn))
                {
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    // With no filter, @QueryTypeID is left out of the call entirely, so the
                    // procedure's own default applies.
                    if (queryTypeData != null)
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryTypeID", queryTypeData.ID);

                    using (SqlDataReader rdr = sqlComm.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Query query = new Query(rdr);
                            dictionary.Add(query.Name, query);
                        }
                    }
                }

                // Parameters are read after the reader has closed, so they share this connection
                // instead of opening one per query.
                foreach (Query query in dictionary.Values)
                    query.QueryParameters = GetQueryParametersByQuery(query, sqlConn);
            }

            return dictionary;
        }

        /// <summary>
        /// Maps a parameter type to the SQL type used both in the DECLARE block of CreateQuery's
        /// placeholder run and in CreateParametersBlock, so the two agree. Any type not listed
        /// falls to sql_variant.
        /// </summary>
        private static string GetSqlTypeByParameterType(QueryParameter.QueryParameterType type)
        {
            string result = string.Empty;
            switch (type)
            {
                case QueryParameter.QueryParameterType.LookupFromTable:
                case QueryParameter.QueryParameterType.LookupFromQuery:
                case QueryParameter.QueryParameterType.Integer:
                case QueryParameter.QueryParameterType.Bit:
                case QueryParameter.QueryParameterType.ContextID:
                case QueryParameter.QueryParameterType.YearDropDown:
                case QueryParameter.QueryParameterType.MonthDropDown:
                case QueryParameter.QueryParameterType.WeekDropDown:
                    result = "int"; break;
                case QueryParameter.QueryParameterType.Text:
                    result = "nvarchar(max)"; break;
                case QueryParameter.QueryParameterType.Date:
                case QueryParameter.QueryParameterType.DatesRangeEndDate:
                case QueryParameter.QueryParameterType.DatesRangeStartDate:
                    result = "datetime"; break;
                case QueryParameter.QueryParameterType.Rational:
                    result = "float"; break;
                case QueryParameter.QueryParameterType.Xml:
                    result = "xml"; break;
                default:
                    result = "sql_variant"; break;
            }
            return result;
        }

        /// <summary>
        /// Gives the placeholder value for a declared variable, in step with
        /// GetSqlTypeByParameterType: 0 for the int and float types, an empty string literal for
        /// nvarchar(max) and xml, GETDATE() for datetime, and null for the sql_variant default.
        /// </summary>
        private static string GetParameterValueByParameterType(QueryParameter.QueryParameterType type)
        {

            string result = string.Empty;
            switch (type)
            {
                case QueryParameter.QueryParameterType.LookupFromTable:
                case QueryParameter.QueryParameterType.LookupFromQuery:
                case QueryParameter.QueryParameterType.Integer:
                case QueryParameter.QueryParameterType.Bit:
                case QueryParameter.QueryParameterType.ContextID:
                case QueryParameter.QueryParameterType.YearDropDown:
                case QueryParameter.QueryParameterType.MonthDropDown:
                case QueryParameter.QueryParameterType.WeekDropDown:
                case QueryParameter.QueryParameterType.Rational:
                    result = (0).ToString(); break;
                case QueryParameter.QueryParameterType.Text:
                case QueryParameter.QueryParameterType.Xml:
                    result = "''"; break;
                case QueryParameter.QueryParameterType.Date:
                case QueryParameter.QueryParameterType.DatesRangeEndDate:
                case QueryParameter.QueryParameterType.DatesRangeStartDate:
                    result = "GETDATE()"; break;
                default:
                    result = "null"; break;
            }
            return result;
        }

        /// <summary>
        /// Maps the full .NET type name of a result column, as DataColumn.DataType.ToString() gives
        /// it, to the SQL type of the function's return column. Any other type, for example
        /// System.Decimal or System.Boolean, becomes sql_variant.
        /// </summary>
        private static string GetSqlTypeByColumnType(string type)
        {
            string result = string.Empty;
            switch (type)
            {
                case "System.Int32":
                    result = "int"; break;
                case "System.String":
                    result = "nvarchar(max)"; break;
                case "System.DateTime":
                    result = "datetime"; break;
                case "System.Single":
                    result = "real"; break;
                case "System.Double":
                    result = "float"; break;
                default:
                    result = "sql_variant"; break;
            }
            return result;
        }

        /// <summary>
        /// Checks whether the query text can stand inside a function body by creating a test
        /// function with the query's name, inside the caller's transaction scope. The text is
        /// placed before a fixed insert of 0 into a single int column, so it only has to compile,
        /// not return rows.
        /// </summary>
        private static bool ValidateForbiddenCommandsInQuery(Query query, DataSet dataSet, SqlDataAdapter dataAdapter, ref string returnMessage)
        {
            bool result = true;
            StringBuilder sb = new StringBuilder();

            try
            {
                // Any function already under this name is dropped first, so that CREATE can reuse
                // the name.
                sb.AppendLine(string.Format("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{0}]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))",
                    query.Name));
                sb.AppendLine(string.Format("\tDROP FUNCTION [dbo].[{0}]", query.Name));

                dataAdapter.SelectCommand.CommandText = sb.ToString();
                dataAdapter.Fill(dataSet);

                sb.Length = 0;
                sb.AppendLine(string.Format("/******************************************************************************"));
                sb.AppendLine(string.Format("**  Function Name: [{0}]", query.Name));
                sb.AppendLine(string.Format("******************************************************************************/"));
                // The test function has an empty parameter list.
                sb.AppendLine(string.Format("CREATE Function [{0}](",
                    query.Name));
                sb.AppendLine(string.Format(")"));

                sb.AppendLine(string.Format("RETURNS @ResultTable TABLE"));
                sb.AppendLine(string.Format("("));
                sb.AppendLine(string.Format("\t[TestColumn] [int] NOT NULL"));
                sb.AppendLine(string.Format(")"));
                sb.AppendLine(string.Format("AS"));
                sb.AppendLine(string.Format("BEGIN"));
                // The query text comes first in the body, and the fixed insert follows, so the
                // function is complete even when the text itself returns nothing.
                sb.AppendLine(string.Format("\t{0}", query.QueryText));

                sb.AppendLine(string.Format("\tINSERT @ResultTable"));
                sb.AppendLine(string.Format("\tSELECT 0"));
                sb.AppendLine(string.Format(""));
                sb.AppendLine(string.Format("\tRETURN"));
                sb.AppendLine(string.Format("END"));

                dataAdapter.SelectCommand.CommandText = sb.ToString();
                dataAdapter.Fill(dataSet);

                returnMessage = string.Empty;
            }
            catch (SqlException e)
            {
                // Only a SqlException that carries error 443 among its errors fails the check,
                // with the forbidden-statements message. Any other SqlException leaves result true
                // and the message unchanged; an example is one caused by a text using parameters
                // this parameterless function lacks. The placeholder run in CreateQuery then
                // checks the text again.
                foreach (SqlError err in e.Errors)
                {
                    if (err.Number == 443)
                    {
                        result = false;
                        returnMessage = Messages.QUERY_ERROR_FORBIDDEN_STATEMENTS;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A non-SQL error fails the check and returns its message without the SQL Server
                // note.
                result = false;
                returnMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Writes the compiled flag for query.ID and copies it into query.Compiled only after the
        /// update succeeds.
        /// </summary>
        private static bool SaveQuery_SetCompiled(Query query, bool compiled, ref string returnMessage)
        {
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlComm = new SqlCommand("usp_UpdateQuery_Compiled", sqlConn))
                    {
                        sqlComm.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(sqlComm, "@QueryID", query.ID);
                        DataAccessUtilities.AddParameter(sqlComm, "@Compiled", compiled);

                        sqlComm.ExecuteNonQuery();
                        query.Compiled = compiled;
                    }
                }

                returnMessage = Messages.QUERY_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Builds a stored procedure named after the query, with the query's parameters and its
        /// text as the body. It then grants EXEC to PUBLIC, runs the procedure once and marks the
        /// query compiled. CreateQuery calls it inside a transaction scope, so a failure at any
        /// step is rolled back there.
        /// </summary>
        private static bool CreateStoredProcedure(Query query, DataSet dataSet, SqlDataAdapter dataAdapter, ref string returnMessage)
        {
            StringBuilder sb = new StringBuilder();
            bool result = true;

            try
            {
                // Looks in sysobjects for a type 'P' object of the same name and drops it, so that
                // CREATE can reuse the name.
                sb.AppendLine(string.Format("IF  EXISTS (SELECT * FROM sysobjects WHERE type = 'P' AND name = '{0}')", query.Name));
                sb.AppendLine(string.Format("\tDROP PROCEDURE [dbo].[{0}]", query.Name));

                dataAdapter.SelectCommand.CommandText = sb.ToString();
                dataAdapter.Fill(dataSet);

                sb.Length = 0;
                sb.AppendLine(string.Format("/******************************************************************************"));
                sb.AppendLine(string.Format("**  Stored Procedure Name: [{0}]", query.Name));
                sb.AppendLine(string.Format("******************************************************************************/"));
                // The parameters block follows the name without parentheses, which a procedure
                // allows, and the query text becomes the body after AS.
                sb.AppendLine(string.Format("CREATE Procedure [{0}]", query.Name));
                sb.AppendLine(CreateParametersBlock(query));

                sb.AppendLine(string.Format("AS"));
                sb.AppendLine(string.Format("\t{0}", query.QueryText));

                dataAdapter.SelectCommand.CommandText = sb.ToString();
                dataAdapter.Fill(dataSet);

                sb.Length = 0;
                sb.AppendLine(string.Format("GRANT EXEC ON [{0}] TO PUBLIC", query.Name));

                dataAdapter.SelectCommand.CommandText = sb.ToString();
                dataAdapter.Fill(dataSet);

                sb.Length = 0;
                // Test run that passes 0 for each parameter by position. With three parameters the
                // text is "EXEC [Name]0,0,0", and with none it is just "EXEC [Name]". The position
                // of each zero follows the enumeration order of QueryParameters, the same order
                // CreateParametersBlock uses.
                sb.Append(string.Format("EXEC [{0}]", query.Name));
                for (int i = 0; i < query.QueryParameters.Count; i++)
                    if (i == query.QueryParameters.Count - 1)
                        sb.Append("0");
                    else
                        sb.Append("0,");


                dataAdapter.SelectCommand.CommandText = sb.ToString();
                dataAdapter.Fill(dataSet);

                // The compiled flag is set only after the test run succeeded.
                result = SaveQuery_SetCompiled(query, true, ref returnMessage);

                if (result)
                    returnMessage = Messages.QUERY_CREATED;

            }
            catch (Exception ex)
            {
                // Failures return the raw exception message, without the SQL Server note that
                // CreateQuery adds elsewhere.
                result = false;
                returnMessage = ex.Message;
            }

            return result;
        }

        private static string CreateParametersBlock(Query query)
        {
            bool first = true;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, QueryParameter> parameterKvp in query.QueryParameters)
            {
                QueryParameter parameter = parameterKvp.Value;

                sb.AppendLine(string.Format("{0} @{1} {2}", first ? "\t  " : "\t, ", parameter.Name,
                    GetSqlTypeByParameterType(parameter.Type)));
                first = false;
            }

            return sb.ToString();
        }


        #endregion
    }
}
