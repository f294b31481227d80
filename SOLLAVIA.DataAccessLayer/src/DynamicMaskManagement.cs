/*
 * Loads, edits and saves records shown in configurable data-entry masks on SQL Server, and manages
 * the mask, filter and consistency-check definitions stored in the database. A caller builds a
 * DynamicMaskData with GetDynamicMaskData, loads the record with GetCurrentRowFieldsValues or
 * starts one with CreateNewRecord, refreshes dependent lookups with GetLookupValues, may run
 * ValidateConsistencyChecks, and writes back with SaveChanges. SaveChanges copies the FieldData
 * values into DataRows, then runs the adapter updates and the multilookup link-table inserts and
 * deletes inside one TransactionScope. Tables that need validation are written to a parallel
 * "<table> Validation" table, together with a validation message, instead of the main table.
 * Stored query names with a parenthesised parameter list are rewritten by
 * ReplaceParamsInQueryName, which substitutes current field values, the user ID and the row key
 * before the query runs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

using SOLLAVIA.Common;
using SOLLAVIA.Common.TableManagement;
using SOLLAVIA.Common.DynamicMaskManagement;
using SOLLAVIA.Common.MessageManagement;
using SOLLAVIA.Common.UserManagement;

namespace SOLLAVIA.DataAccessLayer
{
    /// <summary>
    /// All members are static; per-screen state lives in the DynamicMaskData passed to each method,
    /// and every method opens and disposes its own connections from
    /// DataAccessUtilities.ConnectionString.
    /// </summary>
    public class DynamicMaskManagement
    {
        /// <summary>
        /// Facility filter ID copied in by GetLookupValues from the mask data; as a static field,
        /// one value is shared by every caller in the process and each call overwrites it.
        /// </summary>
        public static int SelectedFacility;
        /// <summary>
        /// Department counterpart of SelectedFacility, written at the same point and shared in the
        /// same way.
        /// </summary>
        public static int SelectedDepartment;

        /// <summary>
        /// Runs once, before the first use of the class, and fills the two type dictionaries from
        /// the database. Both loaders throw when database rows and enum members disagree; an
        /// exception here leaves the type uninitialised, so every later access to this class fails
        /// with a TypeInitializationException.
        /// </summary>
        static DynamicMaskManagement()
        {
            // Mask types are loaded before record types; if the first loader throws, the second
            // one never runs.
            DynamicMask.DynamicMaskTypesDictionary = GetDynamicMaskTypes();
            ConsistencyCheck.RecordTypesDictionary = GetRecordTypes();
        }

        #region GetData, Insert, Update, Delete

        /// <summary>
        /// Builds a fresh DynamicMaskData for one mask. The caller's context is stored before
        /// anything is loaded because GetDynamicMaskDataProperties, through
        /// GetSingleListFieldValues, reads ParentID. The masks come back keyed by their order, and
        /// the table of the mask at key 0 is the one passed as parent table to
        /// GetForeignKeyFieldNameByTableID throughout this class. No row values are loaded here;
        /// GetCurrentRowFieldsValues or CreateNewRecord does that.
        /// </summary>
        public static DynamicMaskData GetDynamicMaskData(int maskID, int tabID, int parentID,
            UserData currentUser, bool isNewRow)
        {
            DynamicMaskData dynamicMaskData = new DynamicMaskData();
            dynamicMaskData.ParentID = parentID;
            dynamicMaskData.TabID = tabID;
            dynamicMaskData.CurrentUser = currentUser;
            dynamicMaskData.IsNewRow = isNewRow;

            dynamicMaskData.DynamicMasks = GetDynamicMasks(maskID);

            GetDynamicMaskDataProperties(dynamicMaskData);

            return dynamicMaskData;
        }
        /// <summary>
        /// Loads the extra data the current mask type needs. A SingleRowMaskWithList gets its list
        /// of rows; ListWithFilter and ReportMask get their filter definitions with lookup lists;
        /// any other type leaves both properties as they were.
        /// </summary>
        public static void GetDynamicMaskDataProperties(DynamicMaskData dynamicMaskData)
        {
            if (dynamicMaskData.DynamicMask.Type == DynamicMask.DynamicMaskType.SingleRowMaskWithList)
            {
                GetSingleListFieldValues(dynamicMaskData);
            }
            if (dynamicMaskData.DynamicMask.Type == DynamicMask.DynamicMaskType.ListWithFilter 
                || dynamicMaskData.DynamicMask.Type == DynamicMask.DynamicMaskType.ReportMask)
            {
                dynamicMaskData.FiltersData = GetDynamicMaskFiltersData(dynamicMaskData);
            }
        }
        /// <summary>
        /// Fills SingleListFieldValues with key-to-text pairs from the mask's table or query.
        /// Without multipaging the whole list is loaded. With multipaging only rows whose foreign
        /// key to the table of the mask at key 0 equals ParentID are loaded; a ParentID of 0 is
        /// sent as -1 because GetNameFieldValues drops the WHERE clause for 0, which would return
        /// the unfiltered list.
        /// </summary>
        public static void GetSingleListFieldValues(DynamicMaskData dynamicMaskData)
        {
            if (!dynamicMaskData.IsMultipaged)
                dynamicMaskData.SingleListFieldValues = GetAllNameFieldValues
                    (dynamicMaskData.DynamicMask.Table, dynamicMaskData.DynamicMask.QueryName);
            else
                dynamicMaskData.SingleListFieldValues = GetNameFieldValuesWithFilter
                    (dynamicMaskData.DynamicMask.Table, dynamicMaskData.DynamicMask.QueryName,
                        dynamicMaskData.DynamicMask.Table.GetForeignKeyFieldNameByTableID(dynamicMaskData.DynamicMasks[0].Table.ID),
                        dynamicMaskData.ParentID == 0 ? -1 : dynamicMaskData.ParentID);
        }
        /// <summary>
        /// Loads the record to edit into dynamicMaskData.DataSet and returns one FieldData per
        /// table field. GetSelectStrings picks the row by rowId and, for child tables, by parentID;
        /// GetDataAdapter fills the DataSet and the adapter is kept for the later SaveChanges or
        /// DeleteRecord. The returned list is not stored on dynamicMaskData, so the caller assigns
        /// it to CurrentRowValues.
        /// </summary>
        public static List<FieldData> GetCurrentRowFieldsValues(DynamicMaskData dynamicMaskData, int parentID, int rowId)
        {
            Table table = dynamicMaskData.DynamicMask.Table;
            List<FieldData> currentRowValues = new List<FieldData>();

            string[] selectStrings = GetSelectStrings(
                table, dynamicMaskData.DynamicMasks[0].Table.ID, parentID, rowId, dynamicMaskData.IsNewRow);

            // The ForInsert string is appended to the adapter's insert command, so after an insert
            // the new row's database values, including its identity key, are read back into the
            // DataRow.
            dynamicMaskData.DataAdapter = GetDataAdapter(
                selectStrings[(int)SelectType.MainSelect], selectStrings[(int)SelectType.ForInsert], dynamicMaskData.DataSet);
            // Tables that need validation get a second adapter over "<table> Validation"; its main
            // select matches no rows, so this fill only gives the validation DataSet its columns,
            // to which FillRowsFromFieldsValues later adds a row.
            if (dynamicMaskData.DynamicMask.Table.NeedsValidation)
            {
                dynamicMaskData.ValidationDataAdapter = GetDataAdapter(
                    selectStrings[(int)SelectType.Validation], selectStrings[(int)SelectType.ValidationForInsert],
                    dynamicMaskData.ValidationDataSet);
            }

            // An empty result (a new row, or no row matching the keys) skips the protector lookup
            // and yields FieldData with blank values.
            if (dynamicMaskData.DataSet.Tables[0].Rows.Count != 0)
            {
                DataRow row = dynamicMaskData.DataSet.Tables[0].Rows[0];

                // When exactly two rows came back, the first is removed and the second is used;
                // with more than two, the first row is used as is. Rows.Remove takes the row out
                // of the collection rather than marking it deleted, so a later adapter Update
                // sends no DELETE for it.
                if (dynamicMaskData.DataSet.Tables[0].Rows.Count == 2)
                {
                    dynamicMaskData.DataSet.Tables[0].Rows.Remove(row);
                    row = dynamicMaskData.DataSet.Tables[0].Rows[0];
                }

                currentRowValues = FillFieldDataListFromTableRow(table, row, false, dynamicMaskData.CurrentUser.ID);

                // Protector data is read only for an existing row; for a new row the Protector
                // property is not assigned here.
                dynamicMaskData.Protector = GetProtector(table.Name, rowId);
            }
            else
            {
                currentRowValues = FillFieldDataListFromTableRow(table, null, false, dynamicMaskData.CurrentUser.ID);
            }

            return currentRowValues;
        }
        /// <summary>
        /// Refreshes every lookup list and query-derived value of CurrentRowValues, expanding each
        /// field's query with the current row values. The selected facility and department are
        /// first copied to the static fields. Fields are visited in list order, and changes made to
        /// earlier fields in this loop, such as a cleared lookup, are already visible to later
        /// fields' queries. It returns false only when a single lookup's query result has no column
        /// named like the related table's primary key; database errors propagate as exceptions.
        /// </summary>
        public static bool GetLookupValues(DynamicMaskData dynamicMaskData, ref string returnMessage)
        {
            //Save the form filters selected values
            SelectedDepartment = dynamicMaskData.SelectedDepartmentID;
            SelectedFacility = dynamicMaskData.SelectedFacilityID;

            //loop all the fields
            foreach (FieldData fieldData in dynamicMaskData.CurrentRowValues)
            {

                //only do lookup field
                if (fieldData.Field.Type == Field.FieldType.SingleLookup || fieldData.Field.Type == Field.FieldType.MultipleLookup || 
                    fieldData.Field.Type == Field.FieldType.LookupReadOnly || fieldData.Field.Type == Field.FieldType.MultiLookupReadOnly ||
                    fieldData.Field.QueryName != string.Empty )
                {
                    // Three branches follow: a MultipleLookup reloads its list of values not yet
                    // selected; any other lookup field reloads its full list and drops a selection
                    // the list no longer holds; any remaining field with a query gets its Value
                    // from the query's first column, but only when the value is empty or when a
                    // new row gets an EXEC query, so values already typed are kept.
                    Field field = fieldData.Field;

                    // Set by ReplaceParamsInQueryName: ResetAll when one of the query's parameter
                    // fields raised a postback, ResetSource when a non-compliance category
                    // parameter is used, otherwise left as NotReset.
                    MultilookupResetType resetMultilookup = MultilookupResetType.NotReset;
                    //0.replace the parameters in the query
                    string final_query = ReplaceParamsInQueryName(field.QueryName, dynamicMaskData.CurrentRowValues, fieldData,
                        dynamicMaskData.CurrentUser.ID, 0,
                        ref resetMultilookup);

                    //1.read values

                    //a.multi lookup
                    if (fieldData.Field.Type == Field.FieldType.MultipleLookup)
                    {
                        Table table = dynamicMaskData.DynamicMask.Table;
                        // The link rows for the current record are read through the second row
                        // when the table holds two, otherwise through the first.
                        DataRow row = dynamicMaskData.DataSet.Tables[0].Rows.Count == 2 ?
                                        dynamicMaskData.DataSet.Tables[0].Rows[1] :
                                        dynamicMaskData.DataSet.Tables[0].Rows[0];
                        //1.a act on multilookup reset
                        if (resetMultilookup != MultilookupResetType.NotReset)
                        {
                            // ResetAll and ResetSource both drop the saved list of available
                            // values before the list is reloaded below.
                            if (resetMultilookup == MultilookupResetType.ResetAll ||
                                resetMultilookup == MultilookupResetType.ResetSource)
                            {
                                //reset
                                fieldData.SavedVisibleLookupValues = null;
                            }
                            // Only ResetAll also drops the saved selected values.
                            if (resetMultilookup == MultilookupResetType.ResetAll)
                            {
                                fieldData.SavedVisibleSelectedMultiLookupValues = null;
                            }
                        }

                        //1.b get the not selected values
                        fieldData.LookupValues = GetNotSelectedMultipleLookupValues(table, final_query, row, field,
                            false);

                    }
                    //b.single lookup
                    else if (field.IsLookupField)
                    {
                        // get lookup matches
                        Dictionary<int, string> lookupValues = GetAllNameFieldValues(fieldData.Field.RelatedTable, final_query);

                        // hold lookup matches
                        fieldData.LookupValues = lookupValues;

                        // no matches found
                        if (lookupValues == null)
                        {
                            // GetNameFieldValues returns null when a result row has no column
                            // named after the related table's primary key, so the lookup cannot be
                            // keyed; processing stops here and later fields are not refreshed.
                            returnMessage = "Primary key in query don't equals with primary key in table.";
                            return false;
                        }

                        // A stored selection missing from the refreshed list is cleared to key 0
                        // and empty text, so a dependent lookup does not keep a choice its new
                        // parameters no longer return. Example: the list is reloaded as {3, 4}
                        // while CurrentLookupValue is 7, giving 0 and an empty text.
                        if (!fieldData.LookupValues.ContainsKey(fieldData.CurrentLookupValue))
                        {
                            fieldData.CurrentLookupValue = 0;
                            fieldData.CurrentLookupText = string.Empty;
                        }
                    }
                    //c.noLookupField
                    else
                    {
                        // get lookup text
                        if (fieldData.Value == string.Empty || (dynamicMaskData.IsNewRow && final_query.StartsWith("EXEC ")))
                            fieldData.Value = GetNotLookupFieldValueFromQuery(final_query);

                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Adds an empty DataRow to the main table and builds CurrentRowValues from it. For a child
        /// mask (ParentID not 0) the first field whose foreign key matches the link to the mask-0
        /// table is preset with ParentID, both as text and as lookup key, so the new row refers to
        /// its parent when saved; later matching fields are left blank.
        /// </summary>
        public static void CreateNewRecord(DynamicMaskData dynamicMaskData)
        {
            dynamicMaskData.DataSet.Tables[0].Rows.Add();
            dynamicMaskData.CurrentRowValues = FillFieldDataListFromTableRow
                (dynamicMaskData.DynamicMask.Table, dynamicMaskData.DataSet.Tables[0].Rows[dynamicMaskData.DataSet.Tables[0].Rows.Count - 1],
                false, dynamicMaskData.CurrentUser.ID);

            if (dynamicMaskData.ParentID != 0)
            {
                foreach (FieldData fieldData in dynamicMaskData.CurrentRowValues)
                {
                    if (fieldData.Field.ForeignKeyFieldName == dynamicMaskData.DynamicMask.Table.GetForeignKeyFieldNameByTableID
                        (dynamicMaskData.DynamicMasks[0].Table.ID))
                    {
                        fieldData.Value = dynamicMaskData.ParentID.ToString();
                        fieldData.CurrentLookupValue = dynamicMaskData.ParentID;
                        break;
                    }
                }
            }
        }    
        /// <summary>
        /// Writes the edited values back. Loggers are opened and FillRowsFromFieldsValues copies
        /// the FieldData into DataRows before the TransactionScope starts; inside it the parent
        /// mask, when there is one, is saved first, then this mask. Any exception, including those
        /// thrown by the message helpers, skips Complete, so connections enlisted in the scope are
        /// rolled back, and the catch turns it into false with the error text.
        /// mainMaskModificationType only decides between a new validation message and a history
        /// link in CallDataAdapterUpdate.
        /// </summary>
        public static bool SaveChanges(DynamicMaskData dynamicMaskData, Message.ModificationType modificationType,
            Message.ModificationType mainMaskModificationType, ref string returnMessage)
        {
            try
            {
                // The parent mask gets its own logger; both loggers are opened before the fill
                // step, which records edited old and new values through them.
                LoggingSystem parentLog = null;
                if (dynamicMaskData.ParentDynamicMaskData != null)
                {
                    parentLog = new LoggingSystem(dynamicMaskData.ParentDynamicMaskData);
                    parentLog.Open();
                }

                LoggingSystem log = new LoggingSystem(dynamicMaskData);
                log.Open();

                // Fill order: parent rows first, then this mask's rows, both before any database
                // write.
                if (dynamicMaskData.ParentDynamicMaskData != null)
                    FillRowsFromFieldsValues(dynamicMaskData.ParentDynamicMaskData, modificationType, parentLog);
                FillRowsFromFieldsValues(dynamicMaskData, modificationType, log);

                using (TransactionScope transactionScope = new TransactionScope())
                {
                    if (dynamicMaskData.ParentDynamicMaskData != null)
                    {
                        CallDataAdapterUpdate(dynamicMaskData.ParentDynamicMaskData, modificationType, mainMaskModificationType);
                        // After the parent's update its key is copied into this row's column named
                        // after the parent table's foreign key, and ParentID and
                        // ValidationMessageID are inherited, so this save refers to the parent
                        // record and, in validation mode, to the message created for it.
                        dynamicMaskData.CurrentRow[dynamicMaskData.ParentDynamicMaskData.DynamicMask.Table.ForeignKeyFieldName] =
                            dynamicMaskData.ParentDynamicMaskData.CurrentRowKeyValue;
                        dynamicMaskData.ParentID = dynamicMaskData.ParentDynamicMaskData.ParentID;
                        dynamicMaskData.ValidationMessageID = dynamicMaskData.ParentDynamicMaskData.ValidationMessageID;

                        // The parent's insert log entry and its multilookup branch are chosen by
                        // this mask's NeedsValidation value.
                        if (!dynamicMaskData.NeedsValidation && modificationType == Message.ModificationType.Add)
                            parentLog.InsertRow();

                        // In validation mode InsertMultilookupValues is called without checking
                        // the insertion flag, and DeleteMultilookupValues is not called; in direct
                        // mode each runs only when FillTableRowFromFieldDataList found something
                        // to insert or delete.
                        if (dynamicMaskData.NeedsValidation)
                        {
                            InsertMultilookupValues(dynamicMaskData.ParentDynamicMaskData, parentLog);
                        }
                        else
                        {
                            if (dynamicMaskData.ParentDynamicMaskData.MultilookupInsertionNeeded)
                                InsertMultilookupValues(dynamicMaskData.ParentDynamicMaskData, parentLog);
                            if (dynamicMaskData.ParentDynamicMaskData.MultilookupDeletionNeeded)
                                DeleteMultilookupValues(dynamicMaskData.ParentDynamicMaskData, parentLog);
                        }

                        // The parent's logger is closed inside the scope, before this mask's own
                        // update starts.
                        parentLog.Close();
                    }

                    // CallDataAdapterUpdate either updates the main table or writes a validation
                    // row and its message.
                    CallDataAdapterUpdate(dynamicMaskData, modificationType, mainMaskModificationType);

                    if (!dynamicMaskData.NeedsValidation && modificationType == Message.ModificationType.Add)
                        log.InsertRow();

                    if (dynamicMaskData.NeedsValidation)
                    {
                        InsertMultilookupValues(dynamicMaskData, log);
                    }
                    else
                    {
                        if (dynamicMaskData.MultilookupInsertionNeeded)
                            InsertMultilookupValues(dynamicMaskData, log);
                        if (dynamicMaskData.MultilookupDeletionNeeded)
                            DeleteMultilookupValues(dynamicMaskData, log);
                    }

                    log.Close();

                    // Complete is the last step inside the scope; until it runs, nothing done
                    // within the scope is committed.
                    transactionScope.Complete();
                }

                // The returned text tells whether the changes are waiting for validation or
                // already stored.
                if (dynamicMaskData.NeedsValidation)
                    returnMessage = Messages.CHANGES_SENT_FOR_VALIDATION;
                else
                    returnMessage = Messages.CHANGES_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                // The error text is joined with an HTML line break, so callers render
                // returnMessage as HTML; the other methods here format their errors the same way.
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        /// <summary>
        /// Deletes the row loaded into the DataSet through the adapter kept from
        /// GetCurrentRowFieldsValues, logging it first, all inside one TransactionScope. With no
        /// row loaded it reports success with an empty message and touches nothing.
        /// </summary>
        public static bool DeleteRecord(DynamicMaskData dynamicMaskData, ref string returnMessage)
        {
            if (dynamicMaskData.DataSet.Tables[0].Rows.Count != 0)
            {
                try
                {
                    using (TransactionScope transactionScope = new TransactionScope())
                    {
                        LoggingSystem log = new LoggingSystem(dynamicMaskData);
                        log.Open();

                        // The row is logged while it is still intact; after Delete() its current
                        // values can no longer be read.
                        log.DeleteRow();

                        // Delete only marks the row; the adapter's Update sends the DELETE through
                        // the command generated in GetDataAdapter, on a connection enlisted in the
                        // scope.
                        dynamicMaskData.DataSet.Tables[0].Rows[0].Delete();
                        dynamicMaskData.DataAdapter.Update(dynamicMaskData.DataSet);

                        log.Close();

                        transactionScope.Complete();
                    }

                    returnMessage = Messages.RECORD_DELETED;
                    return true;
                }
                catch (Exception ex)
                {
                    returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                    return false;
                }
            }
            else
            {
                returnMessage = "";
                return true;
            }
        }


        /// <summary>
        /// Deletes one row of the mask's table by primary key, for list views where no DataSet row
        /// is loaded. The key goes in as a parameter, while table and key names are bracketed into
        /// the text. Unlike DeleteRecord there is no logging, no TransactionScope of its own and no
        /// validation step.
        /// </summary>
        public static bool DeleteRecordFromList(DynamicMaskData dynamicMaskData, string keyValue, ref string returnMessage)
        {
            try
            {
                string deleteStatement = string.Format("DELETE FROM [{0}] WHERE [{1}] = @KeyValue",
                    dynamicMaskData.DynamicMask.Table.Name, dynamicMaskData.DynamicMask.Table.PrimaryKeyFieldName);

                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(deleteStatement, connection))
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        DataAccessUtilities.AddParameter(command, "@KeyValue", keyValue);
                        command.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.RECORD_DELETED;
                return true;
            }

            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        #region Multilook Insert Delete

        /// <summary>
        /// After a filter selection changes, reloads the lookup lists of the filters that depend on
        /// it. A parent with CurrentLookupValue 0 or without children is skipped, so its children
        /// keep their previous lists; each child's query is built from all of its parent filters'
        /// current values.
        /// </summary>
        public static void GetChildFiltersLookupValues(DynamicMaskData dynamicMaskData)
        {
            foreach (KeyValuePair<int, DynamicMaskFilterData> filterPair in dynamicMaskData.FiltersData)
            {
                DynamicMaskFilterData filterData = filterPair.Value;

                if (filterData.ChildFilters != null && filterData.CurrentLookupValue != 0)
                {
                    foreach (KeyValuePair<int, DynamicMaskFilterData> childFilterPair in filterData.ChildFilters)
                    {
                        DynamicMaskFilterData childFilterData = childFilterPair.Value;
                        childFilterData.LookupValues = GetFilterLookupValues(childFilterData, dynamicMaskData.CurrentUser.ID);
                    }
                }
            }
        }
        /// <summary>
        /// Fills the DataSet for a list or report mask from the SQL built by GetSelectString. The
        /// empty insert string makes GetDataAdapter skip command generation, so the returned
        /// adapter is only used to read.
        /// </summary>
        public static void GetDataSetForListMask(DynamicMaskData dynamicMaskData)
        {
            string selectString = GetSelectString(dynamicMaskData);
            dynamicMaskData.DataAdapter = GetDataAdapter(selectString, "", dynamicMaskData.DataSet);
        }

        /// <summary>
        /// Turns one DataRow into FieldData objects, one per entry of table.Fields in its
        /// enumeration order. Plain columns are copied as text, single lookups get their key and
        /// display text, and multilookups get both their available and their selected lists. With a
        /// null row every FieldData is blank. A field's parent link and its query parameters can
        /// only use fields built before it, because both look at what has been collected so far.
        /// </summary>
        public static List<FieldData> FillFieldDataListFromTableRow
            (Table table, DataRow row, bool fromValidationTable, int userID)
        {
            List<FieldData> fieldsData = new List<FieldData>();
            Dictionary<int, FieldData> fieldDataForID = new Dictionary<int, FieldData>();
            foreach (KeyValuePair<string, Field> fieldPair in table.Fields)
            {
                Field field = fieldPair.Value;
                string fieldName = field.Name;

                string value = "";
                int currentLookupValue = 0;
                string currentLookupText = "";
                Dictionary<int, string> lookupValues = null;
                Dictionary<int, string> selectedMultiLookupValues = null;

                // Columns are read by field name for every type except SingleLookup,
                // MultipleLookup and CalculatedField; the two read-only lookup types get both this
                // text value and the lookup data below.
                if (row != null && field.Type != Field.FieldType.SingleLookup && field.Type != Field.FieldType.MultipleLookup &&
                    field.Type != Field.FieldType.CalculatedField)
                {
                    value = row[fieldName].ToString();
                }

                if (row != null && (field.Type == Field.FieldType.SingleLookup || field.Type == Field.FieldType.MultipleLookup ||
                    field.Type == Field.FieldType.LookupReadOnly || field.Type == Field.FieldType.MultiLookupReadOnly))
                {
                    // The related table's field list is loaded on first use and kept on that table
                    // object, so later calls reuse it.
                    if (field.RelatedTable.Fields == null)
                        field.RelatedTable.Fields = TableManagement.GetFieldsWithRelatedByTable(field.RelatedTable);
                    fieldName = field.RelatedTable.VisibleTextFieldName;

                    MultilookupResetType resetMultilookup = MultilookupResetType.NotReset;
                    // Parameters are filled from fieldsData as built so far and with no current
                    // field, so only fields earlier in table.Fields can supply values. Example:
                    // for the query q(A, B), where A comes before this field and B after it, A's
                    // value is used and B becomes null. The primary key parameter is given 0.
                    string final_query = ReplaceParamsInQueryName(field.QueryName, fieldsData, null, userID, 0,
                        ref resetMultilookup);

                    if (field.Type == Field.FieldType.MultipleLookup)
                    {
                        lookupValues = GetNotSelectedMultipleLookupValues(
                            table, final_query, row, field, fromValidationTable);
                        selectedMultiLookupValues = GetSelectedMultipleLookupValues(table, row, field, fromValidationTable);
                    }
                    else
                    {
                        // A DBNull foreign key counts as 0, which means no selection, and then no
                        // text query is run.
                        currentLookupValue = row[field.ForeignKeyFieldName] is DBNull ?
                            0 : (int)row[field.ForeignKeyFieldName];
                        if (currentLookupValue != 0)
                        {
                            // The text is fetched for this one key; if the expanded query does not
                            // return that key, the text stays empty.
                            Dictionary<int, string> lookupDict = GetNameFieldValuesByKey
                                (field.RelatedTable, final_query, currentLookupValue);

                            currentLookupText = "";
                            if (lookupDict.ContainsKey(currentLookupValue))
                            {
                                currentLookupText = lookupDict[currentLookupValue];
                            }
                        }
                    }
                }

                FieldData parentFieldData = null;
                // The parent FieldData is linked only when the parent field was already built; a
                // parent later in table.Fields leaves ParentFieldData null.
                if (field.ParentFieldID != null)
                {
                    int parentFieldId = (int)field.ParentFieldID;
                    if (fieldDataForID.ContainsKey(parentFieldId))
                    {
                        parentFieldData = fieldDataForID[parentFieldId];
                    }
                }

                FieldData fieldData = new FieldData(field, value, currentLookupValue, currentLookupText,
                    lookupValues, selectedMultiLookupValues, parentFieldData);

                // Dictionary.Add throws if two fields share an ID.
                fieldDataForID.Add(field.ID, fieldData);
                fieldsData.Add(fieldData);
            }

            // Parameter flags are set after every field exists, so references to later fields are
            // marked as well.
            FillIsUsedAsParameter(fieldsData);

            return fieldsData;
        }
        /// <summary>
        /// Marks every field whose name appears, trimmed, in another field's query parameter list.
        /// Example: fields A, B and C, where C's query is q(A, B), give A and B IsUsedAsParameter =
        /// true. Parameter names that match no field are ignored. Flags are only set to true here,
        /// never cleared.
        /// </summary>
        private static void FillIsUsedAsParameter(List<FieldData> fieldsData)
        {
            foreach (FieldData fieldData in fieldsData)
            {
                string[] parameters = ParseQueryParameters(fieldData.Field.QueryName);
                if (parameters == null)
                {
                    continue;
                }

                foreach (string parameter in parameters)
                {
                    foreach (FieldData parameterFieldData in fieldsData)
                    {
                        if (parameterFieldData.Field.Name == parameter.Trim())
                        {
                            parameterFieldData.IsUsedAsParameter = true;
                            break;
                        }
                    }
                }
            }            
        }
        /// <summary>
        /// Returns the comma-separated parameter list between the first '(' and the first ')' of a
        /// query name, untrimmed. Example: "q(A, B)" gives "A" and " B". An empty name, a name
        /// without '(' and an empty list such as "q()" all give null, which callers treat as a
        /// query without parameters.
        /// </summary>
        private static string[] ParseQueryParameters(string queryName)
        {
            string[] parameters = null;
            
            if(queryName == String.Empty)
            {
                return null;
            }
            else if (!queryName.Contains("("))
            {
                //queries can be defined without parenthesis
                return null;
            }
            else
            {
                // indexEnd points at the last character before ')', so the length indexEnd -
                // indexStart + 1 covers exactly the list; for "q(A)" indexStart is 2, indexEnd is
                // 2 and the length is 1.
                int indexStart = queryName.IndexOf('(') + 1;
                int indexEnd = queryName.IndexOf(')') - 1;
                string strParameters = queryName.Substring(indexStart, indexEnd - indexStart + 1);
                if (strParameters != "")
                {
                    parameters = strParameters.Split(',');
                }
                return parameters;
            }
        }
        /// <summary>
        /// Creates an adapter for sqlString, fills dataSet with it and returns it for later Update
        /// calls. When sqlForInsert is given, delete, insert and update commands are generated
        /// through a SqlCommandBuilder, and the insert command gets sqlForInsert appended so the
        /// inserted row is read back. With an empty sqlForInsert no commands are set.
        /// </summary>
        public static SqlDataAdapter GetDataAdapter(string sqlString, string sqlForInsert, DataSet dataSet)
        {
            SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlString, DataAccessUtilities.ConnectionString);

            SqlCommandBuilder commandBuilder = new SqlCommandBuilder(dataAdapter);

            // Configure the SqlDataAdapter and SqlCommand.
            dataAdapter = new SqlDataAdapter(sqlString, DataAccessUtilities.ConnectionString);

            // Configure the SqlDataAdapter and SqlCommand.
            if (sqlForInsert != string.Empty)
            {
                // If command generation throws, the exception is discarded and the adapter is
                // still filled and returned, without the commands not yet assigned.
                try
                {
                    dataAdapter.DeleteCommand = commandBuilder.GetDeleteCommand();
                    dataAdapter.InsertCommand = commandBuilder.GetInsertCommand();
                    // Appending the select makes the INSERT batch return the new row;
                    // FirstReturnedRecord copies that record's values, such as the identity key,
                    // into the DataRow after Update.
                    dataAdapter.InsertCommand.CommandText += " " + sqlForInsert;
                    dataAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
                    dataAdapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                }
                catch
                {
                }
            }
            // Existing rows are cleared first, so refilling the same DataSet replaces its rows
            // instead of adding to them; a DataSet without tables gets its table created by Fill.
            if (dataSet != null && dataSet.Tables.Count > 0)
                dataSet.Tables[0].Rows.Clear();
            dataAdapter.Fill(dataSet);

            return dataAdapter;
        }
        /// <summary>
        /// Reads the Protector for one row of a table through usp_GetProtector and returns null
        /// when the procedure returns no row; only the first row is used.
        /// </summary>
        public static Protector GetProtector(string tableName, int rowID)
        {
            Protector protector = null;

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetProtector", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(command, "@TableName", tableName);
                    DataAccessUtilities.AddParameter(command, "@RowID", rowID);

                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        // Read advances to the first row; HasRows then decides whether a Protector
                        // is built from it.
                        sqlDataReader.Read();
                        if (sqlDataReader.HasRows)
                        {
                            protector = new Protector(sqlDataReader);
                        }
                    }
                }
            }

            return protector;
        }
        #endregion
        #region DynamicMask Methods
        /// <summary>
        /// Loads every dynamic mask belonging to maskID, keyed by Order, each with its table
        /// (fields and related tables loaded) and its consistency checks; two masks with the same
        /// Order make Add throw. After loading, the first mask met in enumeration that has a table
        /// and a non-empty AuthorizationType lends its table to the mask at key 0, which then must
        /// exist or the indexer throws.
        /// </summary>
        public static Dictionary<int, DynamicMask> GetDynamicMasks(int maskID)
        {
            Dictionary<int, DynamicMask> dynamicMasks = new Dictionary<int, DynamicMask>();
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetDynamicMasksByMaskID", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(command, "@MaskID", maskID);
                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            DynamicMask dynamicMask = new DynamicMask(sqlDataReader);
                            if (dynamicMask.Table != null)
                                dynamicMask.Table = TableManagement.GetTableWithRelatedFieldsByTableID(dynamicMask.Table.ID);

                            // Consistency checks are loaded per mask, each with its own connection
                            // and query.
                            dynamicMask.ConsistencyChecks = GetConsistencyChecks(dynamicMask.ID);
                            dynamicMasks.Add(dynamicMask.Order, dynamicMask);                            
                        }
                    }
                }
            }

            Table tableFirstFound = null;
            foreach (DynamicMask curDynMask in dynamicMasks.Values)
            {
                // Masks without a table are passed over; the empty branch only keeps the search
                // going.
                if (curDynMask.Table == null) {
                }
                else if (curDynMask.AuthorizationType != ""){
                    tableFirstFound = curDynMask.Table;
                    break;
                }
            }

            if (tableFirstFound != null)
                dynamicMasks[0].Table = tableFirstFound;

            return dynamicMasks;
        }
        /// <summary>
        /// Creates a mask together with its first dynamic mask through usp_AddMaskAndDynamicMask,
        /// passing the filters as XML. Returns true with a confirmation text or false with the
        /// error text; nothing is written back to dynamicMask.
        /// </summary>
        public static bool AddDynamicMask(int subcategoryID, string maskName, DynamicMask dynamicMask, ref string returnMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("usp_AddMaskAndDynamicMask", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(command, "@SubcategoryID", subcategoryID);
                        DataAccessUtilities.AddParameter(command, "@MaskName", maskName);
                        DataAccessUtilities.AddParameter(command, "@DynamicMaskName", dynamicMask.Name);
                        DataAccessUtilities.AddParameter(command, "@DynamicMaskTypeID", dynamicMask.TypeData.ID);
                        DataAccessUtilities.AddParameter(command, "@QueryName", dynamicMask.QueryName);
                        DataAccessUtilities.AddParameter(command, "@Grouping", dynamicMask.Grouping);
                        DataAccessUtilities.AddParameter(command, "@Widths", dynamicMask.Widths);
                        DataAccessUtilities.AddParameter(command, "@DynamicMaskFiltersXML", dynamicMask.FiltersXml);

                        command.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.REPORT_MASK_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        /// <summary>
        /// Updates the stored query, grouping, widths, footer and filter XML of an existing dynamic
        /// mask identified by its ID.
        /// </summary>
        public static bool SaveDynamicMask(DynamicMask dynamicMask, ref string returnMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("usp_UpdateDynamicMask", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(command, "@DynamicMaskID", dynamicMask.ID);
                        DataAccessUtilities.AddParameter(command, "@QueryName", dynamicMask.QueryName);
                        DataAccessUtilities.AddParameter(command, "@Grouping", dynamicMask.Grouping);
                        DataAccessUtilities.AddParameter(command, "@Widths", dynamicMask.Widths);
                        DataAccessUtilities.AddParameter(command, "@Footer", dynamicMask.Footer);
                        DataAccessUtilities.AddParameter(command, "@DynamicMaskFiltersXML", dynamicMask.FiltersXml);

                        command.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.DYNAMIC_MASK_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        /// <summary>
        /// Removes one dynamic mask by ID through usp_DeleteDynamicMask; anything removed along
        /// with it is decided by that procedure.
        /// </summary>
        public static bool RemoveDynamicMask(DynamicMask dynamicMask, ref string returnMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("usp_DeleteDynamicMask", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(command, "@DynamicMaskID", dynamicMask.ID);

                        command.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.REPORT_MASK_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        #endregion

        //ConsistencyChecks
        public static List<ConsistencyCheck> GetConsistencyChecks(int dynamicMaskID)
        {
            // Returns the consistency checks of one dynamic mask in the order the procedure
            // returns them, or an empty list when there are none.
            List<ConsistencyCheck> consistencyChecks = new List<ConsistencyCheck>();
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetConsistencyChecksByDynamicMaskID", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(command, "@DynamicMaskID", dynamicMaskID);
                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            ConsistencyCheck consistencyCheck = new ConsistencyCheck(sqlDataReader);
                            consistencyChecks.Add(consistencyCheck);
                        }
                    }
                }
            }

            return consistencyChecks;
        }
        #region LookupValues Methods
        /// <summary>
        /// Passes whereFieldValue 0, which makes GetNameFieldValues add no filter, so every row of
        /// the table or query is returned.
        /// </summary>
        public static Dictionary<int, string> GetAllNameFieldValues(Table table, string queryName)
        {
            return GetNameFieldValuesWithFilter(table, queryName, "", 0);
        }
        #endregion

        #region ConsistencyChecks Methods
        /// <summary>
        /// Loads the consistency-check record types keyed by visible name and checks them against
        /// ConsistencyCheck.RecordType in both directions.
        /// </summary>
        public static Dictionary<string, ConsistencyCheck.RecordTypeData> GetRecordTypes()
        {
            Dictionary<string, ConsistencyCheck.RecordTypeData> recordTypes = new Dictionary<string, ConsistencyCheck.RecordTypeData>();
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetRecordTypes", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            ConsistencyCheck.RecordTypeData recordType = new ConsistencyCheck.RecordTypeData(sqlDataReader);

                            // check that a corresponding Enum.RecordType exists for this record
                            try
                            {
                                // Reading Type throws for a database row with no matching enum
                                // member; the value read is not used.
                                ConsistencyCheck.RecordType temp = recordType.Type;
                            }
                            catch
                            {
                                throw (new Exception("Record type " + recordType.VisibleName + " exists in DB but does not exist in Enum ConsistencyCheck.RecordType. The running ASP server is not up to date with respect to the DB."));
                            }

                            // A repeated visible name makes Add throw. After the loop the count is
                            // compared with the enum's member count: with three enum members and
                            // two rows, an exception reports that the database lacks record types.
                            recordTypes.Add(recordType.VisibleName, recordType);
                        }

                        // check that the "outer" foreach loop went through all the Enum.RecordType possible values
                        if (Enum.GetNames(typeof(ConsistencyCheck.RecordType)).Length != recordTypes.Count)
                            throw (new Exception("There are record types which exist in Enum ConsistencyCheck.RecordType but does not exist in DB. The running DB is not up to date with respect to the ASP server."));
                    }
                }
            }

            return (recordTypes);
        }
        #region Multilookup Fields
        /// <summary>
        /// Returns the related values already linked to the current row. The related table's name
        /// is passed as the query name, so GetMultipleLookupValues builds its join on that table
        /// directly rather than on the field's query.
        /// </summary>
        private static Dictionary<int, string> GetSelectedMultipleLookupValues(Table table, DataRow row, Field field,
            bool fromValidationTable)
        {
            bool selected = true;

            return (GetMultipleLookupValues(table, field.RelatedTable.Name, row,
                field, selected, fromValidationTable));
        }

        /// <summary>
        /// Returns the related values not yet linked to the current row, taken from the expanded
        /// query; an empty query falls back to the field's own query inside
        /// GetMultipleLookupValues.
        /// </summary>
        private static Dictionary<int, string> GetNotSelectedMultipleLookupValues(Table table, string queryName,
            DataRow row, Field field, bool fromValidationTable)
        {
            bool selected = false;

            return (GetMultipleLookupValues(table, queryName, row,
                field, selected, fromValidationTable));
        }
        /// <summary>
        /// Writes multilookup link rows for the saved record on a connection opened inside
        /// SaveChanges' TransactionScope, so it joins the same transaction. In validation mode
        /// every value in NewMultiLookupValues becomes a row of "&lt;table&gt; &lt;related&gt;
        /// Validation" tied to the validation row, the main row (null for a new record) and the
        /// related key, marked as an Add. Otherwise only MultiLookupToInsert is written to
        /// "&lt;table&gt; &lt;related&gt;", and each insert is logged.
        /// </summary>
        private static void InsertMultilookupValues(DynamicMaskData dynamicMaskData, LoggingSystem log)
        {
            Table table = dynamicMaskData.DynamicMask.Table;
            // Row 0 is the row just updated; after an insert its key has been read back by the
            // adapter's insert command.
            DataRow row = dynamicMaskData.DataSet.Tables[0].Rows[0];
            DataRow validationRow = null;
            string sql = null;
            
            if (dynamicMaskData.NeedsValidation)
                validationRow = dynamicMaskData.ValidationDataSet.Tables[0].Rows[0];

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("", connection))
                {
                    command.CommandType = CommandType.Text;


                    foreach (FieldData field in dynamicMaskData.CurrentRowValues)
                    {
                        sql = "";
                        if (dynamicMaskData.NeedsValidation)
                        {
                            if (field.NewMultiLookupValues != null && field.NewMultiLookupValues.Count > 0)
                            {
                                foreach (KeyValuePair<int, string> kvp in field.NewMultiLookupValues)
                                {
                                    // Example: table Orders with related table Tags targets
                                    // "Orders Tags Validation" with the validation key, the order
                                    // key or null, the tag key and the Add type ID.
                                    sql = string.Format("INSERT [{0}] " +
                                        "(   [{0}].[{1}] , [{0}].[{2}] , [{0}].[{3}] , [{0}].[FK Modification Type ID] ) " +
                                        "VALUES ({4}, {5}, {6}, {7})",
                                        table.Name + " " + field.Field.RelatedTable.Name + " Validation",
                                        table.ValidationForeignKeyFieldName,
                                        table.ForeignKeyFieldName,
                                        field.Field.ForeignKeyFieldName,
                                        validationRow[table.ValidationPrimaryKeyFieldName],
                                        row[table.PrimaryKeyFieldName].ToString() == "" ? 
                                        "null" : 
                                        row[table.PrimaryKeyFieldName].ToString(),
                                        kvp.Key,
                                        MessageManagement.ModificationTypes[Message.ModificationType.Add].ID);

                                    command.CommandText = sql;
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                        else
                        {
                            if (field.MultiLookupToInsert != null && field.MultiLookupToInsert.Count > 0)
                            {
                                foreach (KeyValuePair<int, string> kvp in field.MultiLookupToInsert)
                                {
                                    // Example: record 12 and tag 3 give INSERT [Orders Tags] with
                                    // values (12, 3) in the multilookup foreign key and the tag
                                    // foreign key columns.
                                    sql = string.Format("INSERT [{0}] ([{0}].[{1}], [{0}].[{2}]) VALUES ({3}, {4})",
                                        table.Name + " " + field.Field.RelatedTable.Name,
                                        table.MultipleLookupForeignKey,
                                        field.Field.ForeignKeyFieldName,
                                        row[table.PrimaryKeyFieldName],
                                        kvp.Key);

                                    command.CommandText = sql;
                                    command.ExecuteNonQuery();
                                    log.WriteMultiLookupInsert(table.Name + " " + field.Field.RelatedTable.Name,
                                        table.MultipleLookupForeignKey,
                                        field.Field.ForeignKeyFieldName,
                                        row[table.PrimaryKeyFieldName].ToString(),
                                        kvp.Key.ToString());
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Removes multilookup links that are no longer selected, using MultiLookupToDelete as
        /// computed by FillTableRowFromFieldDataList. In validation mode the removal is instead
        /// recorded as a Delete-typed row in the validation link table; otherwise the deletion is
        /// logged before its DELETE runs. Statements run on a connection opened inside the caller's
        /// transaction scope.
        /// </summary>
        private static void DeleteMultilookupValues(DynamicMaskData dynamicMaskData, LoggingSystem log)
        {
            Table table = dynamicMaskData.DynamicMask.Table;
            DataRow row = dynamicMaskData.DataSet.Tables[0].Rows[0];
            DataRow validationRow = null;
            string sql = null;

            if (dynamicMaskData.NeedsValidation)
                validationRow = dynamicMaskData.ValidationDataSet.Tables[0].Rows[0];

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("", connection))
                {
                    command.CommandType = CommandType.Text;

                    foreach (FieldData field in dynamicMaskData.CurrentRowValues)
                    {
                        if (field.MultiLookupToDelete != null && field.MultiLookupToDelete.Count > 0)
                        {
                            foreach (KeyValuePair<int, string> kvp in field.MultiLookupToDelete)
                            {
                                if (dynamicMaskData.NeedsValidation)
                                {
                                    sql = string.Format("INSERT [{0}] " +
                                        "(   [{0}].[{1}] , [{0}].[{2}] , [{0}].[{3}] , [{0}].[FK Modification Type ID] ) " +
                                        "VALUES ({4}, {5}, {6}, {7})",
                                        table.Name + " " + field.Field.RelatedTable.Name + " Validation",
                                        table.ValidationForeignKeyFieldName,
                                        table.ForeignKeyFieldName,
                                        field.Field.ForeignKeyFieldName,
                                        validationRow[table.ValidationPrimaryKeyFieldName],
                                        row[table.PrimaryKeyFieldName].ToString() == "" ?
                                        "null" :
                                        row[table.PrimaryKeyFieldName].ToString(),
                                        kvp.Key,
                                        MessageManagement.ModificationTypes[Message.ModificationType.Delete].ID);
                                }
                                else
                                {
                                    log.WriteMultiLookupDelete(table.Name + " " + field.Field.RelatedTable.Name,
                                        table.MultipleLookupForeignKey,
                                        field.Field.ForeignKeyFieldName,
                                        row[dynamicMaskData.DynamicMask.Table.PrimaryKeyFieldName].ToString(),
                                        kvp.Key.ToString());
                                    // The link row is matched on both the record key (placeholder
                                    // 3) and the related key (placeholder 4).
                                    sql = string.Format("DELETE FROM [{0}] WHERE [{0}].[{1}] = {3} AND [{0}].[{2}] = {4}",
                                        table.Name + " " + field.Field.RelatedTable.Name,
                                        table.MultipleLookupForeignKey,
                                        field.Field.ForeignKeyFieldName,
                                        row[table.PrimaryKeyFieldName],
                                        kvp.Key);
                                }
                                command.CommandText = sql;
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }
        #endregion


        #endregion
        #region AddValidationMessage Methods
        /// <summary>
        /// Saves one mask's row. Without validation the main adapter updates the table, and a
        /// multipaged mask without a parent yet takes the new row's key as ParentID, which later
        /// pages use as their parent. With validation only the validation table is written, then a
        /// validation message is created, except for a history mask whose main mask is being added:
        /// that row is linked to the message already referenced by ValidationMessageID.
        /// </summary>
        private static void CallDataAdapterUpdate(DynamicMaskData dynamicMaskData, Message.ModificationType modificationType,
            Message.ModificationType mainMaskModificationType)
        {
            if (!dynamicMaskData.NeedsValidation)
            {
                dynamicMaskData.DataAdapter.Update(dynamicMaskData.DataSet);

                if (dynamicMaskData.IsMultipaged && dynamicMaskData.ParentID == 0)
                    dynamicMaskData.ParentID = dynamicMaskData.CurrentRowKeyValue;
            }
            else
            {
                dynamicMaskData.ValidationDataAdapter.Update(dynamicMaskData.ValidationDataSet);

                if (!dynamicMaskData.IsHistoryMask ||
                    mainMaskModificationType != Message.ModificationType.Add)
                {
                    CreateValidationMessage(dynamicMaskData, modificationType);
                }
                else
                {
                    SaveValidationMessageHistoryRowID(dynamicMaskData);
                }
            }
        }
        /// <summary>
        /// Creates one not-yet-validated message for the saved validation row, addressed to no
        /// particular user (UserToID null), and stores its ID in ValidationMessageID. A failed
        /// AddMessage is turned into an exception, so the surrounding TransactionScope is not
        /// completed.
        /// </summary>
        private static void CreateValidationMessage(DynamicMaskData dynamicMaskData, Message.ModificationType modificationType)
        {
            // create a new Message object
            string returnMessage = string.Empty;

            Message message = new Message();
            message.UserFromID = dynamicMaskData.CurrentUser.ID;
            message.UserToID = null;
            message.TableID = dynamicMaskData.DynamicMask.Table.ID;
            // The validation row's key is available because the validation adapter's insert
            // command read the inserted row back.
            message.RowID = (int)dynamicMaskData.ValidationDataSet.Tables[0].Rows[0][dynamicMaskData.DynamicMask.Table.ValidationPrimaryKeyFieldName];
            message.Modification = modificationType;
            message.Validation = Message.ValidationStatus.NotValidated;

            bool added = MessageManagement.AddMessage(message, ref returnMessage);
            if (added)
                dynamicMaskData.ValidationMessageID = message.ID;
            else
                throw (new Exception(returnMessage));
        }
        /// <summary>
        /// Links the validation row of a history mask to the message created for the main mask; a
        /// failure throws for the same rollback reason as in CreateValidationMessage.
        /// </summary>
        private static void SaveValidationMessageHistoryRowID(DynamicMaskData dynamicMaskData)
        {
            string returnMessage = string.Empty;

            int rowID = (int)dynamicMaskData.ValidationDataSet.Tables[0].Rows[0][dynamicMaskData.DynamicMask.Table.ValidationPrimaryKeyFieldName];

            bool added = MessageManagement.SaveMessageHistoryRowID(
                dynamicMaskData.ValidationMessageID, rowID, ref returnMessage);
            if (!added)
                throw (new Exception(returnMessage));
        }
        /// <summary>
        /// Sends one not-yet-validated message per validator. The same Message object is reused for
        /// every AddMessage call, with only UserToID changed between calls; the first failure
        /// throws and stops the loop.
        /// </summary>
        private static void CreateValidationMessages(DynamicMaskData dynamicMaskData, Message.ModificationType modificationType, Dictionary<string, UserData> validators)
        {
            // create a new Message object
            string returnMessage = string.Empty;

            Message message = new Message();
            message.UserFromID = dynamicMaskData.CurrentUser.ID;
            message.TableID = dynamicMaskData.DynamicMask.Table.ID;
            message.RowID = (int)dynamicMaskData.ValidationDataSet.Tables[0].Rows[0][dynamicMaskData.DynamicMask.Table.ValidationPrimaryKeyFieldName];
            message.Modification = modificationType;
            message.Validation = Message.ValidationStatus.NotValidated;

            foreach (KeyValuePair<string, UserData> validatorData in validators)
            {
                message.UserToID = validatorData.Value.ID;
                bool added = MessageManagement.AddMessage(message, ref returnMessage);
                if (!added)
                    throw (new Exception(returnMessage));
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Turns a stored query name into executable text. A query of type RanAutogeneration
        /// becomes an EXEC call whose arguments come from the session. Otherwise each parameter
        /// inside the parentheses is replaced by a SQL literal: the primary key, the user ID, a
        /// non-compliance category ID, or the current value of the field with that name in a form
        /// chosen by its type; an unknown name or an empty value gives null. A name without
        /// parameters is returned unchanged apart from that EXEC case.
        /// </summary>
        private static string ReplaceParamsInQueryName(string queryString,
            List<FieldData> currentRowValues, FieldData currentFieldData, int userID, int primaryKey,
            ref MultilookupResetType resetMultilookup)
        {
            string final_query = queryString;

            // The query is looked up by the part before '(' when there are parameters, otherwise
            // by the whole string; a name with empty parentheses such as "q()" parses to null and
            // is looked up whole.
            string[] parameters = ParseQueryParameters(queryString);

            Query query = null;
            if (parameters != null)
            {
                int indexStart = final_query.IndexOf('(') + 1;
                query = TableManagement.GetQueryByQueryName(queryString.Substring(0, indexStart - 1));
            }
            else
                query = TableManagement.GetQueryByQueryName(queryString);

            // Example: parameters named A and B, with the session dictionary holding only A = 4,
            // give "EXEC [name] 4,0"; no parentheses are used and the field values are ignored.
            if (query.Type == Query.QueryType.RanAutogeneration)
            {
                string preselected_ran = "";
                bool firstRun = true;

                Dictionary<string, int> Preselected_RAN = new Dictionary<string, int>();
                // Preselected values are read from the current HTTP session; without an entry
                // every argument is 0.
                if (HttpContext.Current.Session["Preselected_RAN"] != null)
                {
                    Preselected_RAN = (Dictionary<string, int>)HttpContext.Current.Session["Preselected_RAN"];
                }

                final_query = "[" + query.Name + "]";
                foreach (QueryParameter queryParameter in query.QueryParameters.Values)
                {
                    if (!firstRun)
                        preselected_ran += ",";
                    if (Preselected_RAN.ContainsKey(queryParameter.VisibleName.Trim()))
                        preselected_ran += Preselected_RAN[queryParameter.VisibleName.Trim()].ToString();
                    else
                        preselected_ran += "0";
                    firstRun = false;
                }
                final_query += " " + preselected_ran;
                final_query = "EXEC " + final_query;

                return final_query;
            }

            // strParameters keeps the raw list text, so the final Replace can swap the exact
            // original parenthesised text for the new one.
            if (parameters != null)
            {
                // Get the actual parameters given in the db
                int indexStart = final_query.IndexOf('(') + 1;
                int indexEnd = final_query.IndexOf(')') - 1;
                string strParameters = final_query.Substring(indexStart, indexEnd - indexStart + 1);

                // loop the given actual parameters 
                string final_parameters = "";
                bool firstPass = true;

                foreach (string paramName in parameters)
                {
                    string param = paramName.Trim();
                    // Any parameter not resolved below stays the SQL literal null.
                    string paramValue = "null";

                    if (param == Constants.PK_PARAMETER_NAME)
                    {
                        paramValue = primaryKey.ToString();
                    }
                    else if (param == Constants.USER_PARAMETER_NAME)
                    {
                        paramValue = userID.ToString();
                    }
                    else if (param == Constants.NON_COMPLIANCE_MAJOR_CATEGORY_PARAMETER_NAME && currentFieldData != null)
                    {
                        paramValue = (currentFieldData.NonComplianceMajorCategoryID == 0) ?
                            "null" : currentFieldData.NonComplianceMajorCategoryID.ToString();
                        // Non-compliance parameters ask the caller to reset the saved available
                        // multilookup values.
                        resetMultilookup = MultilookupResetType.ResetSource;
                    }
                    else if (param == Constants.NON_COMPLIANCE_CATEGORY_PARAMETER_NAME && currentFieldData != null)
                    {
                        paramValue = (currentFieldData.NonComplianceCategoryID == 0) ?
                            "null" : currentFieldData.NonComplianceCategoryID.ToString();
                        resetMultilookup = MultilookupResetType.ResetSource;
                    }
                    else
                    {
                        FieldData foundFieldData = null;
                        foreach (FieldData fieldData in currentRowValues)
                        {
                            if (fieldData.Field.Name == param)
                            {
                                // The matching field is flagged even when its value ends up as
                                // null.
                                fieldData.IsUsedAsParameter = true;
                                foundFieldData = fieldData;
                                break;
                            }
                        }

                        if (foundFieldData != null)
                        {
                            // A parameter field that raised the postback escalates the reset to
                            // ResetAll; once at ResetAll, this check does not lower it.
                            if (resetMultilookup != MultilookupResetType.ResetAll && foundFieldData.RaisedPostback)
                                resetMultilookup = MultilookupResetType.ResetAll;

                            // Single lookups pass their key, with 0 staying null.
                            if (foundFieldData.Field.Type == Field.FieldType.SingleLookup)
                            {
                                if (foundFieldData.CurrentLookupValue != 0)
                                    paramValue = foundFieldData.CurrentLookupValue.ToString();
                            }
                            else if (foundFieldData.Field.Type == Field.FieldType.MultipleLookup)
                            {
                                // Multiple lookups pass their new selection exactly as
                                // NewMultiLookupValuesInXml provides it, without added quotes.
                                paramValue = foundFieldData.NewMultiLookupValuesInXml;
                            }
                            else if (foundFieldData.Field.Type == Field.FieldType.Date)
                            {
                                // Dates are parsed with the current culture and rewritten in
                                // quotes with the en-US general pattern (month/day/year, then time
                                // with AM/PM), so the SQL text does not depend on the process
                                // culture. Unparsable text is quoted as typed, with single quotes
                                // doubled.
                                DateTimeFormatInfo format = new CultureInfo("en-US", false).DateTimeFormat;

                                DateTime dt = new DateTime();
                                if (DateTime.TryParse(foundFieldData.Value, out dt))
                                    paramValue = string.Format("'{0}'", dt.ToString(format));
                                else
                                    paramValue = string.Format("'{0}'", (foundFieldData.Value ?? string.Empty).Replace("'", "''"));
                            }
                            else
                            {
                                // Other types are quoted with single quotes doubled, and an empty
                                // value stays null. Example: it's becomes 'it''s'.
                                if (foundFieldData.Value != string.Empty)
                                {
                                    paramValue = string.Format("'{0}'", (foundFieldData.Value ?? string.Empty).Replace("'", "''"));
                                }
                            }
                        }
                    }

                    final_parameters = final_parameters + (firstPass == true ? "" : ", ") + paramValue;
                    firstPass = false;
                }

                // Example: "qCities(Country, Notes)", with Country a single lookup at key 7 and
                // Notes holding it's, becomes "qCities(7, 'it''s')".
                final_query = final_query.Replace("(" + strParameters + ")", "(" + final_parameters + ")");
            }

            return final_query;
        }
        /// <summary>
        /// Copies the FieldData of one mask into its DataRow before saving. In validation mode a
        /// new validation row is added and stamped first; otherwise the main row gets the time
        /// stamp. The multilookup insert and delete flags are stored in the Validation-prefixed or
        /// the plain properties to match the mode.
        /// </summary>
        private static void FillRowsFromFieldsValues(DynamicMaskData dynamicMaskData,
            Message.ModificationType modificationType, LoggingSystem log)
        {
            bool isInsertionNeeded = false, isDeletionNeeded = false;

            if (dynamicMaskData.NeedsValidation)
            {
                dynamicMaskData.AddValidationRow();
                DataRow validationCurrentRow = dynamicMaskData.ValidationCurrentRow;
                // The validation row records the user, the key of the main row it belongs to, the
                // NotValidated status and the time.
                validationCurrentRow[Constants.USER_FK_FIELD_NAME] = dynamicMaskData.CurrentUser.ID;
                validationCurrentRow[dynamicMaskData.DynamicMask.Table.ForeignKeyFieldName] =
                    dynamicMaskData.CurrentRow[dynamicMaskData.DynamicMask.Table.PrimaryKeyFieldName];
                validationCurrentRow[Constants.VALIDATION_STATUS_FK_FIELD_NAME] = MessageManagement.ValidationStatuses[Message.ValidationStatus.NotValidated].ID;
                validationCurrentRow[Constants.TIME_STAMP_FIELD_NAME] = DateTime.Now;

                FillTableRowFromFieldDataList(validationCurrentRow, dynamicMaskData, modificationType, 
                    log, out isInsertionNeeded, out isDeletionNeeded);
                dynamicMaskData.ValidationMultilookupInsertionNeeded = isInsertionNeeded;
                dynamicMaskData.ValidationMultilookupDeletionNeeded = isDeletionNeeded;
            }
            else
            {
                DataRow currentRow = dynamicMaskData.CurrentRow;
                currentRow[Constants.TIME_STAMP_FIELD_NAME] = DateTime.Now;

                FillTableRowFromFieldDataList(currentRow, dynamicMaskData, modificationType, 
                    log, out isInsertionNeeded, out isDeletionNeeded);
                dynamicMaskData.MultilookupInsertionNeeded = isInsertionNeeded;
                dynamicMaskData.MultilookupDeletionNeeded = isDeletionNeeded;
            }
        }
        /// <summary>
        /// Writes each FieldData into row and computes which multilookup links to add or remove.
        /// Plain fields are written by name; empty Text, LookupReadOnly and MultiLookupReadOnly
        /// values are skipped, so the column keeps its old content, while an empty Date is written
        /// as DBNull. Lookup keys go to the foreign-key column, with 0 becoming DBNull. In direct
        /// edit mode each written value is logged with the old value read first.
        /// </summary>
        private static void FillTableRowFromFieldDataList(DataRow row, DynamicMaskData dynamicMaskData,
            Message.ModificationType modificationType, LoggingSystem log,
            out bool isInsertionNeeded, out bool isDeletionNeeded)
        {
            isInsertionNeeded = false;
            isDeletionNeeded = false;

            foreach (FieldData fieldData in dynamicMaskData.CurrentRowValues)
            {
                if ((fieldData.Field.Type != Field.FieldType.SingleLookup && fieldData.Field.Type != Field.FieldType.MultipleLookup &&
                    fieldData.Field.Type != Field.FieldType.CalculatedField) &&
                    (fieldData.Field.Type == Field.FieldType.Date || !((fieldData.Field.Type == Field.FieldType.Text ||
                    fieldData.Field.Type == Field.FieldType.LookupReadOnly || fieldData.Field.Type == Field.FieldType.MultiLookupReadOnly) &&
                    fieldData.Value == string.Empty)))
                {
                    // The old value is read before the assignment below, so the log gets both
                    // sides.
                    if (modificationType == Message.ModificationType.Edit && !dynamicMaskData.NeedsValidation)
                        log.UpdateValue(row[fieldData.Field.Name].ToString(), fieldData.Value, fieldData);
                    if (fieldData.Field.Type == Field.FieldType.Date && fieldData.Value == string.Empty)
                    {
                        // An empty date is stored as DBNull, since an empty string cannot be
                        // converted for a date column.
                        row[fieldData.Field.Name] = DBNull.Value;
                    }
                    else
                    {
                        row[fieldData.Field.Name] = fieldData.Value;
                    }
                }

                // The read-only lookup types pass through both blocks, so both their text value
                // and their foreign key are written.
                if (fieldData.Field.Type == Field.FieldType.SingleLookup ||
                    fieldData.Field.Type == Field.FieldType.LookupReadOnly || fieldData.Field.Type == Field.FieldType.MultiLookupReadOnly)
                {
                    if (fieldData.CurrentLookupValue != 0)
                    {
                        if (modificationType == Message.ModificationType.Edit && !dynamicMaskData.NeedsValidation)
                            log.UpdateValue(row[fieldData.Field.ForeignKeyFieldName].ToString(), fieldData.CurrentLookupValue.ToString(), fieldData);
                        row[fieldData.Field.ForeignKeyFieldName] = fieldData.CurrentLookupValue;
                    }
                    else
                    {
                        // A cleared lookup is logged only if the column held a value, so clearing
                        // an already empty key produces no log entry.
                        if (modificationType == Message.ModificationType.Edit && row[fieldData.Field.ForeignKeyFieldName] != DBNull.Value 
                            && !dynamicMaskData.NeedsValidation)
                            log.UpdateValue(row[fieldData.Field.ForeignKeyFieldName].ToString(), null, fieldData);
                        row[fieldData.Field.ForeignKeyFieldName] = DBNull.Value;
                    }
                }

                // The links to add are the new values missing from the saved selection; the links
                // to remove are the saved values missing from the new selection. Example: saved
                // {1, 2} and new {2, 3} give insert {3} and delete {1}. Both lists are cleared
                // before reuse, and each flag becomes true as soon as one entry is found.
                if (fieldData.Field.Type == Field.FieldType.MultipleLookup)
                {
                    if (fieldData.MultiLookupToInsert == null)
                        fieldData.MultiLookupToInsert = new Dictionary<int, string>();
                    else
                        fieldData.MultiLookupToInsert.Clear();

                    foreach (KeyValuePair<int, string> kvp in fieldData.NewMultiLookupValues)
                    {
                        if (!fieldData.SelectedMultiLookupValues.ContainsKey(kvp.Key))
                        {
                            fieldData.MultiLookupToInsert.Add(kvp.Key, kvp.Value);
                            isInsertionNeeded = true;
                        }
                    }

                    if (fieldData.MultiLookupToDelete == null)
                        fieldData.MultiLookupToDelete = new Dictionary<int, string>();
                    else
                        fieldData.MultiLookupToDelete.Clear();

                    foreach (KeyValuePair<int, string> kvp in fieldData.SelectedMultiLookupValues)
                    {
                        if (!fieldData.NewMultiLookupValues.ContainsKey(kvp.Key))
                        {
                            fieldData.MultiLookupToDelete.Add(kvp.Key, kvp.Value);
                            isDeletionNeeded = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs every consistency check that applies to the record: all-record checks always,
        /// new-record checks for a new row, old-record checks otherwise. Each check's query, filled
        /// with current values and the row key, reports a problem by returning any row. Messages
        /// are appended to returnMessage, numbered and newline-separated, such as "1) first" then
        /// "2) second" for two failures. Returns false if any check fails or any query throws; on
        /// an exception returnMessage is replaced by the error text.
        /// </summary>
        public static bool ValidateConsistencyChecks(DynamicMaskData dynamicMaskData, ref string returnMessage)
        {
            try
            {
                bool isValid = true;

                if (dynamicMaskData.DynamicMask.ConsistencyChecks != null)
                {
                    int messageNum = 1;
                    foreach (ConsistencyCheck consistencyCheck in dynamicMaskData.DynamicMask.ConsistencyChecks)
                    {
                        if ((consistencyCheck.Type == ConsistencyCheck.RecordType.AllRecords) ||
                            (consistencyCheck.Type == ConsistencyCheck.RecordType.NewRecords && dynamicMaskData.IsNewRow) ||
                            (consistencyCheck.Type == ConsistencyCheck.RecordType.OldRecords && !dynamicMaskData.IsNewRow))
                        {
                            // performs the actual SQL
                            MultilookupResetType resetMultilookup = MultilookupResetType.NotReset;
                            string query = ReplaceParamsInQueryName(consistencyCheck.QueryName, dynamicMaskData.CurrentRowValues, null,
                                dynamicMaskData.CurrentUser.ID, dynamicMaskData.CurrentRowKeyValue,
                                ref resetMultilookup);
                            // The name is bracketed before its argument list: q(1, 'x') becomes
                            // [q](1, 'x'), and q becomes [q].
                            query = "[" + query;
                            if (query.Contains("("))
                                query = query.Replace("(", "](");
                            else
                                query += "]";

                            // Only the presence of rows matters; their contents are not read.
                            string sql = string.Format("SELECT * FROM {0}", query);

                            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                            {
                                connection.Open();
                                using (SqlCommand command = new SqlCommand(sql, connection))
                                {
                                    command.CommandType = CommandType.Text;
                                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                                    {
                                        if (sqlDataReader.HasRows)
                                        {
                                            isValid = false;
                                            returnMessage +=
                                                (returnMessage != "" ? "\n" : "") +
                                                messageNum.ToString() + ") " + consistencyCheck.Message;
                                            messageNum++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return isValid;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        public static string[] GetSelectStrings(Table table, int parentTableID, int parentID, int rowID, bool addRow)
        {
            string foreignKeyFieldName = table.GetForeignKeyFieldNameByTableID(parentTableID);

            string[] selectStrings = new string[Enum.GetValues(typeof(SelectType)).Length];

            selectStrings[(int)SelectType.ForInsert] = string.Format
                ("SELECT * FROM [{0}] WHERE [{1}] = @@IDENTITY",
                table.Name, table.PrimaryKeyFieldName);

            if (addRow)
            {
                selectStrings[(int)SelectType.MainSelect] = string.Format
                    ("SELECT * FROM [{0}] WHERE $IDENTITY = null", table.Name);
            }
            else
            {
                List<string> whereStrings = new List<string>();

                // The primary key condition is left out only for a child table read by parent with
                // no row ID. Examples: parentID 5 and rowID 0 give WHERE [fk] = 5; parentID 5 and
                // rowID 9 give WHERE [pk] = 9 AND [fk] = 5; no parent link or parentID 0 gives
                // WHERE [pk] = rowID. One of the two conditions is always added, so
                // whereStrings[0] exists.
                if (!(foreignKeyFieldName != "" && parentID != 0 && rowID == 0))
                    whereStrings.Add(string.Format("[{0}] = {1}",
                        table.PrimaryKeyFieldName, rowID));

                if (foreignKeyFieldName != "" && parentID != 0)
                    whereStrings.Add(string.Format("[{0}] = {1}",
                        foreignKeyFieldName, parentID));

                selectStrings[(int)SelectType.MainSelect] = string.Format("SELECT * FROM [{0}] WHERE {1}",
                    table.Name, whereStrings[0]);
                if (whereStrings.Count > 1)
                    selectStrings[(int)SelectType.MainSelect] += string.Format(" AND {0}",
                        whereStrings[1]);
            }

            selectStrings[(int)SelectType.Validation] = string.Format
                ("SELECT * FROM [{0} Validation] WHERE $IDENTITY = null", table.Name);
            selectStrings[(int)SelectType.ValidationForInsert] = string.Format
                ("SELECT * FROM [{0} Validation] WHERE [{1}] = @@IDENTITY",
                table.Name, table.ValidationPrimaryKeyFieldName);

            return selectStrings;
        }
        /// <summary>
        /// Builds a single select for the main table: the identity read-back when forInsert is
        /// true, otherwise the row by primary key, narrowed by the parent's foreign key when there
        /// is one and parentID is not 0.
        /// </summary>
        private static string GetSelectString(Table table, int parentTableID, int parentID, int rowID, bool forInsert)
        {
            string sqlString = "";

            if (forInsert)
            {
                sqlString = string.Format(" SELECT * FROM [{0}] WHERE [{1}] = @@IDENTITY",
                    table.Name, table.PrimaryKeyFieldName);
            }
            else
            {
                string foreignKeyFieldName = table.GetForeignKeyFieldNameByTableID(parentTableID);

                sqlString = string.Format("SELECT * FROM [{0}] WHERE [{1}] = {2}",
                    table.Name, table.PrimaryKeyFieldName, rowID);
                if (foreignKeyFieldName != "" && parentID != 0)
                {
                    sqlString += string.Format(" AND [{0}] = {1}", foreignKeyFieldName, parentID);
                }
            }

            return sqlString;
        }
        /// <summary>
        /// Builds the SELECT for list and report masks. With a QueryName the query is called with
        /// its filter values as arguments in OrderInQuery order; without one the table itself is
        /// read, limited to the mask's authorization type when that is set. SET LANGUAGE us_english
        /// runs first in the same batch, so date text is read with that language's settings.
        /// </summary>
        private static string GetSelectString(DynamicMaskData dynamicMaskData)
        {
            string sqlString = string.Format("SET LANGUAGE us_english\nSELECT * FROM [{0}]", 
                dynamicMaskData.DynamicMask.QueryName == "" ?
                dynamicMaskData.DynamicMask.Table.Name : dynamicMaskData.DynamicMask.QueryName);

            if (dynamicMaskData.DynamicMask.QueryName != "")
            {
                // Only filters marked UseInQuery become arguments; the SortedDictionary orders
                // them by OrderInQuery, and two filters with the same OrderInQuery make Add throw.
                SortedDictionary<int, DynamicMaskFilterData> sortedFilters = new SortedDictionary<int, DynamicMaskFilterData>();
                foreach (KeyValuePair<int, DynamicMaskFilterData> filterPair in dynamicMaskData.FiltersData)
                {
                    DynamicMaskFilterData filterData = filterPair.Value;
                    if (filterData.DynamicMaskFilter.UseInQuery)
                        sortedFilters.Add(filterData.DynamicMaskFilter.OrderInQuery, filterData);
                }

                sqlString += "(";

                bool firstPass = true;
                foreach (KeyValuePair<int, DynamicMaskFilterData> filterPair in sortedFilters)
                {
                    DynamicMaskFilterData filterData = filterPair.Value;

                    if (filterData.DynamicMaskFilter.UseInQuery)
                    {
                        sqlString += (firstPass == true ? "" : ", ");

                        // Hidden facility and department filters take the IDs selected on the
                        // form, with 0 sent as null.
                        if (filterData.DynamicMaskFilter.Name == Constants.FACILITY_PARAMETER_NAME &&
                            !filterData.DynamicMaskFilter.VisibleOnForm)
                        {
                            sqlString += dynamicMaskData.SelectedFacilityID == 0 ?
                                "null" : dynamicMaskData.SelectedFacilityID.ToString();
                        }
                        else if (filterData.DynamicMaskFilter.Name == Constants.DEPARTMENT_PARAMETER_NAME &&
                            !filterData.DynamicMaskFilter.VisibleOnForm)
                        {
                            sqlString += dynamicMaskData.SelectedDepartmentID == 0 ?
                                "null" : dynamicMaskData.SelectedDepartmentID.ToString();
                        }
                        else if (filterData.DynamicMaskFilter.Name == Constants.USER_PARAMETER_NAME)
                        {
                            sqlString += dynamicMaskData.CurrentUser.ID == 0 ?
                                "null" : dynamicMaskData.CurrentUser.ID.ToString();
                        }
                        else if (filterData.DynamicMaskFilter.Type == DynamicMaskFilter.FilterType.DatesRage)
                        {
                            // 86399 seconds is one day minus one second, so an end date at
                            // midnight becomes 23:59:59 of that day and the whole last day is
                            // included. Both dates go in as quoted year-month-day and time text,
                            // without zero padding of month and day.
                            DateTime dateUntil = filterData.DateUntil.AddSeconds(86399);
                            sqlString += string.Format
                                ("'{0}-{1}-{2} {3}', '{4}-{5}-{6} {7}'",
                                filterData.DateFrom.Year, filterData.DateFrom.Month, filterData.DateFrom.Day,
                                filterData.DateFrom.TimeOfDay, dateUntil.Year, dateUntil.Month,
                                dateUntil.Day, dateUntil.TimeOfDay);
                        }
                        else
                        {
                            // Any other filter passes its selected key, or null for 0.
                            sqlString += filterData.CurrentLookupValue == 0 ?
                                "null" : filterData.CurrentLookupValue.ToString();
                        }

                        firstPass = false;
                    }
                }

                sqlString += ")";
            }
            else
            {
                if (dynamicMaskData.DynamicMask.AuthorizationType != string.Empty)
                {
                    sqlString += string.Format(" WHERE [{0}] = '{1}'", Constants.AUTHORIZATION_TYPE_FIELD_NAME,
                        dynamicMaskData.DynamicMask.AuthorizationType);
                }
            }

            // Sorting is by column position followed by SortDirection, and is skipped for 0 and
            // for report masks. Example: column 2 appends ORDER BY 2 and the direction text.
            if (dynamicMaskData.SortColumnNumber != 0 && 
                dynamicMaskData.DynamicMask.Type != DynamicMask.DynamicMaskType.ReportMask)
            {
                sqlString += string.Format(" ORDER BY {0} {1}",
                    dynamicMaskData.SortColumnNumber, dynamicMaskData.SortDirection);
            }

            return sqlString;
        }
        /// <summary>
        /// Returns key-to-text pairs for a table's rows, optionally for one key or for rows whose
        /// whereFieldName equals whereFieldValue. The two wrappers below pass only one of those
        /// filters, so at most one WHERE is appended. Text is the second column of each row, or the
        /// key itself when the result has a single column; a repeated key keeps its first text.
        /// Returns null when the result has no column named after the table's primary key.
        /// </summary>
        private static Dictionary<int, string> GetNameFieldValues(Table table,
            string queryName, int key, string whereFieldName, int whereFieldValue)
        {
            Dictionary<int, string> pairs = new Dictionary<int, string>();
            // Column choice and sorting apply only when no query is given and the table's query
            // name is the table name itself; otherwise the query decides its own columns and
            // order.
            bool addOrderBy = (queryName == string.Empty && table.Name == table.QueryName);

            queryName = (queryName != string.Empty) ? queryName : table.QueryName;
            queryName = "[" + queryName;
            // q(1) becomes [q](1) and q becomes [q], so names containing spaces can be used.
            if (queryName.Contains("("))
                queryName = queryName.Replace("(", "](");
            else
                queryName += "]";

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();

                string sql = "";
                if (addOrderBy)
                {
                    string orderField = "";
                    foreach(KeyValuePair<string, Field> kvp in table.Fields) {
                        if(kvp.Value.Order == 1) {
                            orderField = kvp.Key;
                            break;
                        }
                    }

                    // When no field has Order 1, key and text columns are selected only if the
                    // text column exists and is not the key; otherwise all columns are read and
                    // the second column becomes the text.
                    if(orderField == "")
                    {
                        if(table.VisibleTextFieldName != "" && table.PrimaryKeyFieldName != table.VisibleTextFieldName)
                        {
                            sql = string.Format("SELECT [{0}], [{1}] FROM {2}",
                            table.PrimaryKeyFieldName, table.VisibleTextFieldName, queryName);
                        }
                        else {
                            sql = string.Format("SELECT * FROM {1}",
                            table.PrimaryKeyFieldName, queryName);
                        }

                    } else {
                        // With a field of Order 1 present, the key and text columns are selected;
                        // that field's name only decides this shape.
                        sql = string.Format("SELECT [{0}],[{2}] FROM {1}",
                            table.PrimaryKeyFieldName, queryName, table.VisibleTextFieldName);
                    }
                }
                else
                    sql = string.Format("SELECT * FROM {2}",
                        table.PrimaryKeyFieldName, table.VisibleTextFieldName, queryName);

                if (key != 0)
                    sql += string.Format(" WHERE [{0}] = {1}",
                        table.PrimaryKeyFieldName, key);
                if (whereFieldValue != 0)
                    sql += string.Format(" WHERE [{0}] = {1}",
                        whereFieldName, whereFieldValue);

                // Lists read straight from the table are sorted by their text, newest first when
                // the text column is a date.
                if (table.VisibleTextFieldName != "" && addOrderBy)
                {
                    sql += string.Format(" ORDER BY [{0}]", table.VisibleTextFieldName);
                    if (table.Fields.ContainsKey(table.VisibleTextFieldName) &&
                        table.Fields[table.VisibleTextFieldName].Type == Field.FieldType.Date)
                    {
                        sql += " DESC";
                    }
                }

                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.CommandType = CommandType.Text;
                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            int rowKey;
                            try
                            {
                                // A result without the key column throws IndexOutOfRangeException
                                // on this lookup, which is turned into a null result.
                                rowKey = (int)sqlDataReader[table.PrimaryKeyFieldName];
                            }
                            catch (IndexOutOfRangeException)
                            {
                                return null;
                            }

                            if (!pairs.ContainsKey(rowKey))
                            {
                                pairs.Add(rowKey, sqlDataReader.FieldCount > 1 ?
                                    sqlDataReader[1].ToString() : sqlDataReader[table.PrimaryKeyFieldName].ToString());
                            }
                        }
                    }
                }
            }

            return pairs;
        }

        /// <summary>
        /// Loads the filters of the current mask keyed by filter ID, in two passes: all filters
        /// first, then the parent and child links between them, which need every filter present.
        /// Visible lookup filters also get their list of values, built from their parent filters'
        /// current selections.
        /// </summary>
        private static Dictionary<int, DynamicMaskFilterData> GetDynamicMaskFiltersData(DynamicMaskData dynamicMaskData)
        {
            DynamicMask dynamicMask = dynamicMaskData.DynamicMask;
            Dictionary<int, DynamicMaskFilterData> filtersData = new Dictionary<int, DynamicMaskFilterData>();

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand("usp_GetDynamicMaskFiltersByDynamicMaskID", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(command, "@DynamicMaskID", dynamicMask.ID);

                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            DynamicMaskFilterData filterData = new DynamicMaskFilterData();

                            filterData.DynamicMaskFilter = new DynamicMaskFilter(sqlDataReader);
                            // Each filter's table is reloaded by its ID, replacing the table
                            // object built from the reader.
                            filterData.DynamicMaskFilter.Table = TableManagement.GetTableByTableID
                                (filterData.DynamicMaskFilter.Table.ID);

                            filtersData.Add(filterData.DynamicMaskFilter.ID, filterData);
                        }
                    }
                }
            }

            foreach (KeyValuePair<int, DynamicMaskFilterData> filterPair in filtersData)
            {
                DynamicMaskFilterData filterData = filterPair.Value;

                filterData.ParentFilters = GetParentFilters(filterData, filtersData);

                if (filterData.DynamicMaskFilter.VisibleOnForm &&
                    filterData.DynamicMaskFilter.Type == DynamicMaskFilter.FilterType.Lookup)
                {
                    filterData.LookupValues = GetFilterLookupValues(filterData, dynamicMaskData.CurrentUser.ID);
                }
            }

            return filtersData;
        }
        /// <summary>
        /// Reads which filters feed filterData's query and in which argument order. For each parent
        /// belonging to this mask, filterData is registered as its child and the parent is returned
        /// keyed by argument order; parents not in the given filters are ignored. A repeated order,
        /// or the same parent listed twice, makes Add throw.
        /// </summary>
        private static Dictionary<int, DynamicMaskFilterData> GetParentFilters(DynamicMaskFilterData filterData,
            Dictionary<int, DynamicMaskFilterData> filters)
        {
            Dictionary<int, DynamicMaskFilterData> parentFilters = new Dictionary<int, DynamicMaskFilterData>();
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetDynamicMaskFilterParametersByFilterID", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(command, "@DynamicMaskFilterID", filterData.DynamicMaskFilter.ID);

                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            // Each parameter row names one parent filter and its argument
                            // position.
                            int parentFilterID = (int)sqlDataReader["FK Parent Filter ID"];
                            int order = (int)sqlDataReader["Order"];
                            if (filters.ContainsKey(parentFilterID))
                            {
                                DynamicMaskFilterData parentFilter = filters[parentFilterID];
                                if (parentFilter.ChildFilters == null)
                                    parentFilter.ChildFilters = new Dictionary<int, DynamicMaskFilterData>();
                                parentFilter.ChildFilters.Add(filterData.DynamicMaskFilter.ID, filterData);

                                parentFilters.Add(order, parentFilter);
                            }
                        }
                    }
                }
            }

            return parentFilters;
        }

        private static Dictionary<int, string> GetNameFieldValuesWithFilter(Table table,
            string queryName, string whereFieldName, int whereFieldValue)
        {
            return (GetNameFieldValues(table, queryName, 0, whereFieldName, whereFieldValue));
        }
        private static Dictionary<int, string> GetNameFieldValuesByKey(Table table,
            string queryName, int key)
        {
            return (GetNameFieldValues(table, queryName, key, "", 0));
        }

        /// <summary>
        /// used to generate the multi select dual box fields AND the associated bullet lists
        /// </summary>
        /// <param name="table"></param>
        /// <param name="queryName"></param>
        /// <param name="row"></param>
        /// <param name="field"></param>
        /// <param name="selected">true = selected, false = not selected</param>
        /// <param name="fromValidationTable"></param>
        /// <returns></returns>
        private static Dictionary<int, string> GetMultipleLookupValues(Table table, string queryName,
            DataRow row, Field field, bool selected, bool fromValidationTable)
        {
            // Builds a LEFT JOIN from the candidate values to the link table "<table> <related>"
            // (with " Validation" for validation rows) on the current record's key, and keeps the
            // joined rows when selected is true or the unjoined ones when false. Example: selected
            // false for record 12 gives the candidates that have no link row for 12. With a field
            // query the key and text are read as columns 0 and 1, otherwise by the related table's
            // column names; repeated keys are skipped.
            Dictionary<int, string> pairs = new Dictionary<int, string>();

            queryName = (queryName == "") ? field.QueryName : queryName;

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();

                string sql = "";
                
                //defined by <query>
                if (queryName != "")
                {
                    queryName = "[" + queryName;
                    if (queryName.Contains("("))
                        queryName = queryName.Replace("(", "](");
                    else
                        queryName += "]";

                    // The join value is the main row's key (0 for a DBNull key), or the validation
                    // row's key for validation data.
                    string relatedTableFKPK = (!fromValidationTable) ?
                        (row[table.PrimaryKeyFieldName] is DBNull ? 0.ToString() : row[table.PrimaryKeyFieldName].ToString())
                            : row[table.ValidationPrimaryKeyFieldName].ToString();
                    
                    sql =
                        "SELECT {1}.* FROM {2} {1}\t\tLEFT JOIN [{3}] ON [{3}].[{4}] = {1}.[{0}]\t\t\tAND [{3}].[{5}] = {6}\tWHERE [{3}].[{4}] IS {7} NULL";
                    
                    // Placeholder 1 is the alias TableAlias, which lets the query result be
                    // referenced as one table in the join and the column list.
                    sql = string.Format(sql,
                        field.RelatedTable.PrimaryKeyFieldName, // sets 0
                        "TableAlias",
                        queryName, // sets 2
                        table.Name + " " + field.RelatedTable.Name + (!fromValidationTable ?
                            "" : " Validation"), // sets 3
                        field.ForeignKeyFieldName, // sets 4
                        !fromValidationTable ?
                            table.MultipleLookupForeignKey : table.ValidationForeignKeyFieldName, // sets 5
                        relatedTableFKPK, // sets 6
                        selected ? "NOT" : ""); // sets 7
                }
                else // defined by the primary key FK and the FK from the main table
                {
                    // Without a query the related table's query name is the source, and the result
                    // is sorted by its text column.
                    sql =
                    "SELECT [{2}].[{0}], [{2}].[{1}] FROM [{2}]\t\tLEFT JOIN [{3}] ON [{3}].[{4}] = [{2}].[{0}]\t\t\tAND [{3}].[{5}] = {6}\tWHERE [{3}].[{4}] IS {7} NULL ORDER BY [{2}].[{1}]";

                    sql = string.Format(sql,
                        field.RelatedTable.PrimaryKeyFieldName, // sets 0
                        field.RelatedTable.VisibleTextFieldName, // sets 1
                        field.RelatedTable.QueryName, // sets 2
                        table.Name + " " + field.RelatedTable.Name + (!fromValidationTable ?
                            "" : " Validation"), // sets 3
                        field.ForeignKeyFieldName, // sets 4
                        !fromValidationTable ?
                            table.MultipleLookupForeignKey : table.ValidationForeignKeyFieldName, // sets 5
                        !fromValidationTable ?
                            row[table.PrimaryKeyFieldName] is DBNull ? 0 : row[table.PrimaryKeyFieldName] :
                            row[table.ValidationPrimaryKeyFieldName], // sets 6
                        selected ? "NOT" : ""); // sets 7
                }
                
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.CommandType = CommandType.Text;
                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            int rowKey = 0;
                            string value = string.Empty;

                            if (field.QueryName != string.Empty)
                            {
                                rowKey = (int)sqlDataReader[0];
                                value = sqlDataReader[1].ToString();
                            }
                            else
                            {
                                rowKey = (int)sqlDataReader[field.RelatedTable.PrimaryKeyFieldName];
                                value = sqlDataReader[field.RelatedTable.VisibleTextFieldName].ToString();
                            }

                            if (!pairs.ContainsKey(rowKey))
                                pairs.Add(rowKey, value);
                        }
                    }
                }
            }

            return (pairs);
        }
        /// <summary>
        /// Loads one filter's list by calling its query with one argument per parent filter, in
        /// ParentFilters order: the user ID for a user parameter, otherwise the parent's selected
        /// key or NULL. Example: a user parent and an unselected facility parent, with user 42,
        /// give SELECT * FROM [q](42,NULL). A filter without parents calls [q](). Column 0 must be
        /// an int key, and a repeated key makes Add throw.
        /// </summary>
        private static Dictionary<int, string> GetFilterLookupValues(DynamicMaskFilterData filterData, int userID)
        {
            Dictionary<int, string> values = new Dictionary<int, string>();

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();

                string userValues = "";
                bool firstPass = true;
                foreach (KeyValuePair<int, DynamicMaskFilterData> parentPair in filterData.ParentFilters)
                {
                    DynamicMaskFilterData parentData = parentPair.Value;

                    if (parentData.DynamicMaskFilter.Name == Constants.USER_PARAMETER_NAME)
                        userValues = string.Concat(userValues, firstPass ? "" : ",", userID.ToString());
                    else
                        userValues = string.Concat(userValues, firstPass ? "" : ",", parentData.CurrentLookupValue == 0 ?
                            "NULL" : parentData.CurrentLookupValue.ToString());
                    firstPass = false;
                }

                string sql = string.Format("SELECT * FROM [{0}]({1})",
                    filterData.DynamicMaskFilter.QueryName, userValues);
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.CommandType = CommandType.Text;
                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            values.Add((int)sqlDataReader[0], sqlDataReader[1].ToString());
                        }
                    }
                }
            }

            return values;
        }
        /// <summary>
        /// Returns the first column of the first row of a query as text, or an empty string when no
        /// row comes back. EXEC text, as built for RAN autogeneration, runs as is; any other name
        /// is bracketed and selected from.
        /// </summary>
        private static string GetNotLookupFieldValueFromQuery(string queryName)
        {
            string value = string.Empty;
            string sql = string.Empty;

            if (queryName.StartsWith("EXEC "))
            {
                sql = queryName;
            }
            else
            {
                queryName = "[" + queryName;
                if (queryName.Contains("("))
                    queryName = queryName.Replace("(", "](");
                else
                    queryName += "]";
                sql = string.Format("SELECT * FROM {0}", queryName);
            }

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.CommandType = CommandType.Text;
                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        if (sqlDataReader.Read())
                        {
                            value = sqlDataReader.FieldCount > 0 ? sqlDataReader[0].ToString() : string.Empty;
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Inserts a consistency check for a mask and copies the new ID from the output parameter
        /// back into consistencyCheck.ID; on failure the ID keeps its old value.
        /// </summary>
        public static bool AddConsistencyCheck(DynamicMask dynamicMask, ConsistencyCheck consistencyCheck, ref string returnMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("usp_AddConsistencyCheck", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(command, "@ConsistencyCheckID",
                            consistencyCheck.ID, ParameterDirection.Output);
                        DataAccessUtilities.AddParameter(command, "@DynamicMaskID", dynamicMask.ID);
                        DataAccessUtilities.AddParameter(command, "@QueryName", consistencyCheck.QueryName);
                        DataAccessUtilities.AddParameter(command, "@Message", consistencyCheck.Message);
                        DataAccessUtilities.AddParameter(command, "@RecordTypeID", consistencyCheck.TypeData.ID);

                        command.ExecuteNonQuery();

                        // The output value is read after ExecuteNonQuery, once the procedure has
                        // set it.
                        consistencyCheck.ID = int.Parse(command.Parameters["@ConsistencyCheckID"].Value.ToString());
                    }
                }

                returnMessage = Messages.CONSISTENCY_CHECK_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        /// <summary>
        /// Updates the query, message and record type of an existing check identified by its ID.
        /// </summary>
        public static bool SaveConsistencyCheck(ConsistencyCheck consistencyCheck, ref string returnMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("usp_UpdateConsistencyCheck", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(command, "@ConsistencyCheckID", consistencyCheck.ID);
                        DataAccessUtilities.AddParameter(command, "@QueryName", consistencyCheck.QueryName);
                        DataAccessUtilities.AddParameter(command, "@Message", consistencyCheck.Message);
                        DataAccessUtilities.AddParameter(command, "@RecordTypeID", consistencyCheck.TypeData.ID);

                        command.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.CONSISTENCY_CHECK_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        /// <summary>
        /// Deletes one consistency check by ID through usp_DeleteConsistencyCheck.
        /// </summary>
        public static bool RemoveConsistencyCheck(ConsistencyCheck consistencyCheck, ref string returnMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("usp_DeleteConsistencyCheck", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(command, "@ConsistencyCheckID", consistencyCheck.ID);

                        command.ExecuteNonQuery();
                    }
                }

                returnMessage = Messages.CONSISTENCY_CHECK_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Returns major category IDs keyed by name; a repeated name makes Add throw.
        /// </summary>
        public static Dictionary<string, int> GetNonComplianceMajorCategories()
        {
            Dictionary<string, int> nonComplianceMajorCategories = new Dictionary<string, int>();

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetNonComplianceMajorCategories", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            nonComplianceMajorCategories.Add(sqlDataReader["Major Category Name"].ToString(),
                                (int)sqlDataReader["PK Non-Compliance Major Category ID"]);
                        }
                    }
                }
            }

            return nonComplianceMajorCategories;
        }
        /// <summary>
        /// Returns the category IDs of one major category keyed by name; a repeated name makes Add
        /// throw.
        /// </summary>
        public static Dictionary<string, int> GetNonComplianceCategoriesByMajorCategoryID(int majorCategoryID)
        {
            Dictionary<string, int> nonComplianceCategories = new Dictionary<string, int>();

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetNonComplianceCategoriesByMajorCategoryID", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(command, "@NonComplianceMajorCategoryID", majorCategoryID);
                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            nonComplianceCategories.Add(sqlDataReader["Category Name"].ToString(),
                                (int)sqlDataReader["PK Non-Compliance Category ID"]);
                        }
                    }
                }
            }

            return nonComplianceCategories;
        }
        #endregion

        /// <summary>
        /// Loads the dynamic mask types keyed by enum value and checks them against
        /// DynamicMask.DynamicMaskType in both directions, like GetRecordTypes: an unknown type
        /// name throws on reading Type, and a row count different from the enum's member count
        /// throws after the loop.
        /// </summary>
        private static Dictionary<DynamicMask.DynamicMaskType, DynamicMask.DynamicMaskTypeData> GetDynamicMaskTypes()
        {
            Dictionary<DynamicMask.DynamicMaskType, DynamicMask.DynamicMaskTypeData> dynamicMaskTypes = new Dictionary<DynamicMask.DynamicMaskType, DynamicMask.DynamicMaskTypeData>();
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetDynamicMaskTypes", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader sqlDataReader = command.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            DynamicMask.DynamicMaskTypeData dynamicMaskType = new DynamicMask.DynamicMaskTypeData(sqlDataReader);

                            // check that a corresponding Enum.DynamicMaskType exists for this mask type
                            try
                            {
                                DynamicMask.DynamicMaskType temp = dynamicMaskType.Type;
                            }
                            catch
                            {
                                throw (new Exception("Dynamic mask type " + dynamicMaskType.VisibleName + " exists in DB but does not exist in Enum DynamicMask.DynamicMaskType. The running ASP server is not up to date with respect to the DB."));
                            }

                            // Two rows mapping to the same enum value make Add throw before the
                            // count check runs.
                            dynamicMaskTypes.Add(dynamicMaskType.Type, dynamicMaskType);
                        }

                        // check that the "outer" foreach loop went through all the Enum.DynamicMaskType possible values
                        if (Enum.GetNames(typeof(DynamicMask.DynamicMaskType)).Length != dynamicMaskTypes.Count)
                            throw (new Exception("There are dynamic mask types which exist in Enum DynamicMask.DynamicMaskType but does not exist in DB. The running DB is not up to date with respect to the ASP server."));
                    }
                }
            }
            
            return (dynamicMaskTypes);
        }
        #endregion

        /// <summary>
        /// Tells GetLookupValues which saved multilookup state to drop: ResetSource clears the
        /// saved available values, ResetAll clears those and the saved selected values.
        /// </summary>
        public enum MultilookupResetType
        {
            NotReset = 0,
            ResetSource = 1,
            ResetAll = 2,
        }

        /// <summary>
        /// Indexes into the array returned by GetSelectStrings; the array length is the member
        /// count, so a new member also gets a slot.
        /// </summary>
        public enum SelectType
        {
            MainSelect = 0,
            ForInsert = 1,
            Validation = 2,
            ValidationForInsert = 3,
        }
    }
}
