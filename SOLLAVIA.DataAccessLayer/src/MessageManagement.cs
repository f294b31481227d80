/*
 * Moves data-change messages between users and applies or discards the edits they describe, using
 * ADO.NET against SQL Server stored procedures and SELECT statements built at run time. The static
 * constructor first loads three lookup dictionaries from the database into static members of
 * Message, which later calls such as GetInputMessagesByUser read. Approval flows through
 * GetValidationDataByMessage, which loads a pending row from a validation table together with the
 * matching live row, and the same pair for a history table when enabled. ReleaseChanges then
 * copies pending values into the live DataSet and, like RejectChanges, saves everything and posts
 * an answer message inside one TransactionScope. AddMessage, SaveMessage, SaveMessageHistoryRowID,
 * ReleaseChanges and RejectChanges report failure through a false result and a ref string rather
 * than an exception.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Transactions;
using SOLLAVIA.Common;
using SOLLAVIA.Common.MessageManagement;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.Common.TableManagement;

#endregion

namespace SOLLAVIA.DataAccessLayer
{
    /// <summary>
    /// Every member is static and the class declares no fields; the shared state lives in Message's
    /// static dictionaries, which the static constructor fills.
    /// </summary>
    public class MessageManagement
    {
        #region Public Properties

        /// <summary>
        /// Each read calls GetModificationTypes, so it opens a connection, runs the stored
        /// procedure again and returns a new dictionary; the copy stored in
        /// Message.ModificationTypesDictionary is not consulted here.
        /// </summary>
        public static Dictionary<Message.ModificationType, Message.ModificationTypeData> ModificationTypes
        {
            get
            {
                return GetModificationTypes();
            }                
        }
        
        /// <summary>
        /// Like ModificationTypes, every read queries the database afresh, so each status lookup
        /// done through this property in GetInputMessagesByUser, ReleaseChanges, RejectChanges and
        /// GetValidationStatusIDByValidationStatus costs a round trip.
        /// </summary>
        public static Dictionary<Message.ValidationStatus, Message.ValidationStatusData> ValidationStatuses
        {
            get
            {
                return GetValidationStatuses();
            }                
        }
        
        #endregion

        #region Constructors

        /// <summary>
        /// Runs once, before the first use of any member of the class. An exception here, such as a
        /// failed connection or an enum/table mismatch reported by the loaders, surfaces as a
        /// TypeInitializationException, and the type then stays unusable for the rest of the
        /// AppDomain.
        /// </summary>
        static MessageManagement()
        {
            Message.ModificationTypesDictionary = GetModificationTypes();
            Message.ValidationStatusesDictionary = GetValidationStatuses();
            // GetInputMessagesByUser indexes MessageTypesDictionary directly, so it depends on
            // this assignment having succeeded.
            Message.MessageTypesDictionary = GetMessageTypes();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the messages a user should see, keyed by message ID. The three parameters sent
        /// to the procedure depend on role, and a parameter left null is still passed, leaving its
        /// meaning to the procedure.
        /// </summary>
        public static Dictionary<int, Message> GetInputMessagesByUser(UserData user)
        {
            Dictionary<int, Message> messages = new Dictionary<int, Message>();

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetMessagesByUserToID", connection))
                {
                    int? validationStatusID = null;
                    int? userToID = null;
                    int? messageTypeID = Message.MessageTypesDictionary[Message.MessageType.AccountRequest].ID;
                    // Resulting cases: a regulator who is a validator sends a null type and
                    // NotValidated; another regulator sends Validation and NotValidated; a
                    // validator who is not a regulator sends AccountRequest and NotValidated;
                    // anyone else sends AccountRequest with their own ID as addressee and a null
                    // status.
                    if (user.FunctionalRole.Type == FunctionRole.FunctionRoleType.Regulator)
                    {
                        if (user.Validator)
                            messageTypeID = null;
                        else
                            messageTypeID = Message.MessageTypesDictionary[Message.MessageType.Validation].ID;
                    }

                    // Validators and regulators are matched by validation status rather than
                    // addressee, so UserToID stays null for them; only other users get their own
                    // ID as the addressee.
                    if (user.Validator || user.FunctionalRole.Type == FunctionRole.FunctionRoleType.Regulator)
                        validationStatusID = ValidationStatuses[Message.ValidationStatus.NotValidated].ID;
                    else
                        userToID = user.ID;

                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@UserToID", userToID);
                    DataAccessUtilities.AddParameter(cmd, "@MessageTypeID", messageTypeID);
                    DataAccessUtilities.AddParameter(cmd, "@ValidationStatusID", validationStatusID);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Message message = new Message(reader);
                            // Dictionary.Add throws ArgumentException if the procedure returns two
                            // rows with the same message ID, and nothing here catches it.
                            messages.Add(message.ID, message);
                        }
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Returns the user's open account request built from the first row the procedure returns,
        /// or null when it returns no rows.
        /// </summary>
        public static Message GetOpenAccountRequest(UserData user)
        {
            Message message = null;

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetOpenAccountRequestByUserID", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@UserID", user.ID);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Read positions the reader on the first row when one exists; HasRows then
                        // decides whether that row becomes a Message. Any further rows are
                        // ignored.
                        reader.Read();
                        if (reader.HasRows)
                        {
                            message = new Message(reader);
                        }
                    }
                }
            }

            return message;
        }

        /// <summary>
        /// Inserts a new message and writes the database-generated ID back into message.ID. Returns
        /// true with MESSAGE_ADDED, or false with the exception text plus a note that SQL Server
        /// returned it; no exception leaves this method.
        /// </summary>
        public static bool AddMessage(Message message, ref string returnMessage)
        {
            try
            {
                //Add message
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddMessage", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Registered as an output parameter so the procedure can hand back the new
                        // row's ID, which is read after execution.
                        DataAccessUtilities.AddParameter(cmd, "@MessageID", message.ID, ParameterDirection.Output);
                        DataAccessUtilities.AddParameter(cmd, "@UserFromID", message.UserFromID);
                        DataAccessUtilities.AddParameter(cmd, "@UserToID", message.UserToID);
                        DataAccessUtilities.AddParameter(cmd, "@TableID", message.TableID);
                        DataAccessUtilities.AddParameter(cmd, "@RowID", message.RowID);
                        DataAccessUtilities.AddParameter(cmd, "@Comment", message.Comment);
                        // The three enum-backed properties are sent as their database IDs, taken
                        // from ModificationData, ValidationData and TypeData.
                        DataAccessUtilities.AddParameter(cmd, "@ModificationTypeID", message.ModificationData.ID);
                        DataAccessUtilities.AddParameter(cmd, "@ValidationStatusID", message.ValidationData.ID);
                        DataAccessUtilities.AddParameter(cmd, "@MessageTypeID", message.TypeData.ID);
                        cmd.ExecuteNonQuery();
                        // The output value is parsed through its string form; a DBNull or
                        // non-numeric value makes int.Parse throw, and the catch turns that into a
                        // false result.
                        message.ID = int.Parse(cmd.Parameters["@MessageID"].Value.ToString());                       
                    }
                }
                returnMessage = Messages.MESSAGE_ADDED;

                return true;
            }
            catch (Exception exception)
            {
                returnMessage = exception.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Updates only the comment and validation status of the existing message identified by
        /// message.ID; no other property is sent. It follows the same true/false and returnMessage
        /// convention as AddMessage, and ReleaseChanges and RejectChanges call it inside their
        /// transaction.
        /// </summary>
        public static bool SaveMessage(Message message, ref string returnMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_UpdateMessage", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(cmd, "@MessageID", message.ID);
                        DataAccessUtilities.AddParameter(cmd, "@Comment", message.Comment);
                        DataAccessUtilities.AddParameter(cmd, "@ValidationStatusID", message.ValidationData.ID);                        
                        cmd.ExecuteNonQuery();                        
                    }
                }
                returnMessage = Messages.MESSAGE_SAVED;

                return true;
            }
            catch (Exception exception)
            {
                returnMessage = exception.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Stores which history row a message refers to; GetValidationDataByMessage later loads the
        /// history validation row through message.HistoryRowID. On success it reports
        /// MESSAGE_SAVED, like SaveMessage.
        /// </summary>
        public static bool SaveMessageHistoryRowID(int messageID, int historyRowID, ref string returnMessage)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    connection.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_UpdateMessageHistoryRowID", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        DataAccessUtilities.AddParameter(cmd, "@MessageID", messageID);
                        DataAccessUtilities.AddParameter(cmd, "@HistoryRowID", historyRowID);
                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.MESSAGE_SAVED;

                return true;
            }
            catch (Exception exception)
            {
                returnMessage = exception.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Builds the ValidationData that ReleaseChanges and RejectChanges work on: table metadata,
        /// the pending row from the validation table selected by message.RowID, the matching live
        /// row, and, when the table has history validation, the same pair for the history table
        /// selected by message.HistoryRowID. Each adapter is stored so the caller can later write
        /// its DataSet back with Update.
        /// </summary>
        public static ValidationData GetValidationDataByMessage(Message message, UserData user)
        {
            string sqlString = string.Empty;

            ValidationData validationData = new ValidationData();

            validationData.Message = message;

            validationData.Table = TableManagement.GetTableWithRelatedFieldsByTableID(message.TableID);
            // History metadata is looked up by the name the main table reports, and this happens
            // even when WithHistoryValidation is false.
            validationData.HistoryTable = TableManagement.GetTableWithRelatedFieldsByTableName(validationData.Table.HistoryTableName);
                        
            // VALIDATION ENTRY
            sqlString = GetSelectValidationString(validationData.Table, message.RowID);

            // GetDataAdapter fills ValidationDataSet and returns an adapter with generated
            // commands, which ReleaseChanges and RejectChanges use to save the changed status
            // column.
            validationData.ValidationDataAdapter = GetDataAdapter(sqlString, validationData.ValidationDataSet);

            // When no validation row matches, the live row is not loaded either and
            // ValidationRowValues, DataAdapter and CurrentRowValues are not assigned by this
            // block.
            if (validationData.ValidationDataSet.Tables[0].Rows.Count > 0)
            {
                // Only the first matching row is used; the SELECT filters on the validation
                // table's primary key.
                DataRow validationRow = validationData.ValidationDataSet.Tables[0].Rows[0];

                // For comparison
                validationData.ValidationRowValues = DynamicMaskManagement.FillFieldDataListFromTableRow(validationData.Table, validationRow, true, user.ID);

                // For comparison with foreign key info
                if (validationData.ValidationDataSet.Tables[0].Rows.Count > 0)
                {                    
                    // The validation row's foreign key column points at the live row. A DBNull
                    // value leaves foreignKey at 0, which also makes the last argument of
                    // GetSelectStrings below true; a non-null value must be an int for the cast to
                    // succeed.
                    int foreignKey = 0;

                    if (!(validationData.ValidationDataSet.Tables[0].Rows[0][validationData.Table.ForeignKeyFieldName] is DBNull))
                    {
                        foreignKey = (int)validationData.ValidationDataSet.Tables[0].Rows[0][validationData.Table.ForeignKeyFieldName];                        
                    }

                    // The two returned SQL strings feed DynamicMaskManagement.GetDataAdapter,
                    // which fills DataSet; ReleaseChanges later writes that DataSet back through
                    // the adapter stored here.
                    string[] sqlStrings = DynamicMaskManagement.GetSelectStrings(validationData.Table, 0, 0, foreignKey, foreignKey == 0);
                    validationData.DataAdapter = DynamicMaskManagement.GetDataAdapter(sqlStrings[0], sqlStrings[1], validationData.DataSet);

                    if (validationData.DataSet.Tables[0].Rows.Count > 0)
                    {
                        DataRow row = validationData.DataSet.Tables[0].Rows[0];

                        // Built from the same Table as ValidationRowValues, which
                        // FillDataSetFromValidationDataSet relies on when it pairs the two lists
                        // by position; the third argument is false here and true for the pending
                        // copy.
                        validationData.CurrentRowValues = DynamicMaskManagement.FillFieldDataListFromTableRow(validationData.Table, row, false, user.ID);
                    }
                    else
                    {
                        // With no live row, CurrentRowValues is still assigned, from a null row,
                        // so later code has a list to walk.
                        validationData.CurrentRowValues = DynamicMaskManagement.FillFieldDataListFromTableRow(validationData.Table, null, false, user.ID);
                    }
                }               
            }

            // HISTORY VALIDATION ENTRY
            if (validationData.Table.WithHistoryValidation)
            {
                // Mirrors the block above for the history table, except that the pending history
                // row is selected by message.HistoryRowID rather than message.RowID.
                sqlString = GetSelectValidationString(validationData.HistoryTable, message.HistoryRowID);

                validationData.ValidationHistoryDataAdapter = GetDataAdapter(sqlString, validationData.ValidationHistoryDataSet);

                if (validationData.ValidationHistoryDataSet.Tables[0].Rows.Count > 0)
                {
                    DataRow validationRow = validationData.ValidationHistoryDataSet.Tables[0].Rows[0];

                    // For comparison
                    validationData.ValidationHistoryRowValues = DynamicMaskManagement.FillFieldDataListFromTableRow(validationData.HistoryTable, validationRow, true, user.ID);

                    // For comparison with foreign key info
                    if (validationData.ValidationHistoryDataSet.Tables[0].Rows.Count > 0)
                    {
                        int foreignKey = 0;

                        // As with the main table, a DBNull foreign key leaves foreignKey at 0 and
                        // turns the last GetSelectStrings argument true.
                        if (!(validationData.ValidationHistoryDataSet.Tables[0].Rows[0][validationData.HistoryTable.ForeignKeyFieldName] is DBNull))
                        {
                            foreignKey = (int)validationData.ValidationHistoryDataSet.Tables[0].Rows[0][validationData.HistoryTable.ForeignKeyFieldName]; 
                        }

                        string[] sqlStrings = DynamicMaskManagement.GetSelectStrings(validationData.HistoryTable, 0, 0, foreignKey, foreignKey == 0);
                        validationData.HistoryDataAdapter = DynamicMaskManagement.GetDataAdapter(sqlStrings[0], sqlStrings[1], validationData.HistoryDataSet);

                        if (validationData.HistoryDataSet.Tables[0].Rows.Count > 0)
                        {
                            DataRow row = validationData.HistoryDataSet.Tables[0].Rows[0];

                            // Built from HistoryTable so it lines up position by position with
                            // ValidationHistoryRowValues for the history copy in ReleaseChanges.
                            validationData.HistoryRowValues = DynamicMaskManagement.FillFieldDataListFromTableRow(validationData.HistoryTable, row, false, user.ID);
                        }
                        else
                        {
                            validationData.HistoryRowValues = DynamicMaskManagement.FillFieldDataListFromTableRow(validationData.HistoryTable, null, false, user.ID);
                        }
                    }
                }
            }
            return validationData;
        }

        /// <summary>
        /// Applies the pending change in message to the live table and marks it Released. In memory
        /// it first deletes, adds or overwrites the live row and sets the status column. Then,
        /// inside one TransactionScope, it saves the message, writes the live row, links and writes
        /// the validation row, applies join-table changes, repeats this for history on Add, and
        /// posts the answer. On any exception it returns false with the error text, and the scope
        /// is disposed without Complete, so its database work is rolled back.
        /// </summary>
        public static bool ReleaseChanges(Message message, ref string actionMessage, UserData user)
        {
            try
            {
                // Set through ref by FillDataSetFromValidationDataSet and reused for the history
                // call, which resets both to false first.
                bool isInsertionNeeded     = false;
                bool isDeletionNeeded      = false;

                ValidationData validationData = GetValidationDataByMessage(message, user);

                // Changing the enum before SaveMessage is what stores Released for the message,
                // and CreateAnswerMessage copies this status into the reply.
                validationData.Message.Validation = Message.ValidationStatus.Released;

                if (validationData.Message.Modification == Message.ModificationType.Delete)
                {
                    // Delete only marks the row; the DELETE statement runs when DataAdapter.Update
                    // is called inside the transaction.
                    validationData.DataSet.Tables[0].Rows[0].Delete();
                }
                else
                {
                    if (validationData.Message.Modification == Message.ModificationType.Add)
                    {
                        // Rows.Add with no values appends a row holding column defaults. The copy
                        // below writes into Rows[0], which is this new row when DataSet held no
                        // rows before.
                        validationData.DataSet.Tables[0].Rows.Add();
                        if (validationData.Table.WithHistoryValidation)
                            validationData.HistoryDataSet.Tables[0].Rows.Add();
                    }
                    // Copies plain and foreign key columns from the pending row into the live row
                    // and works out the join-table rows to add or remove. The flags are copied out
                    // at once because the history call below resets them.
                    FillDataSetFromValidationDataSet(validationData.CurrentRowValues, validationData.ValidationRowValues, validationData.DataSet, validationData.ValidationDataSet, ref isInsertionNeeded, ref isDeletionNeeded);
                    validationData.MultilookupInsertionNeeded = isInsertionNeeded;
                    validationData.MultilookupDeletionNeeded = isDeletionNeeded;
                    // History values are copied only for Add; for Edit and Delete the history
                    // DataSet is not written.
                    if (validationData.Table.WithHistoryValidation && validationData.Message.Modification == Message.ModificationType.Add)
                    {
                        FillDataSetFromValidationDataSet(validationData.HistoryRowValues, validationData.ValidationHistoryRowValues, validationData.HistoryDataSet, validationData.ValidationHistoryDataSet, ref isInsertionNeeded, ref isDeletionNeeded);
                        validationData.HistoryMultilookupInsertionNeeded = isInsertionNeeded;
                        validationData.HistoryMultilookupDeletionNeeded  = isDeletionNeeded;                        
                    }
                }                

                //Set new validation flag within validation tables
                validationData.ValidationDataSet.Tables[0].Rows[0][Constants.VALIDATION_STATUS_FK_FIELD_NAME] = ValidationStatuses[Message.ValidationStatus.Released].ID;
                // The history validation row gets the Released status only when history is
                // validated and the change is an Add, matching when it is saved below.
                if (validationData.Table.WithHistoryValidation && validationData.Message.Modification == Message.ModificationType.Add) 
                {
                    validationData.ValidationHistoryDataSet.Tables[0].Rows[0][Constants.VALIDATION_STATUS_FK_FIELD_NAME] = ValidationStatuses[Message.ValidationStatus.Released].ID;
                }

                // Connections opened inside this scope, in SaveMessage, the adapters' Update
                // calls, the join-table helpers and AddMessage, enlist in the ambient transaction,
                // and leaving the scope without Complete rolls all of them back.
                using (TransactionScope ts = new TransactionScope())
                {
                    string returnMessage = string.Empty;
                    // SaveMessage returns true on success and catches its own exceptions, so a
                    // false result is rethrown here to leave the scope before Complete.
                    bool saveError = SaveMessage(validationData.Message, ref returnMessage);
                    if (!saveError)
                        throw new Exception(returnMessage);

                    // Sends the live row's pending change, an insert, update or delete depending
                    // on its row state, through the adapter built in GetValidationDataByMessage.
                    validationData.DataAdapter.Update(validationData.DataSet);
                    if (validationData.Message.Modification == Message.ModificationType.Add)
                    {
                        // For Add, the validation row is linked to the live row by copying the
                        // live row's primary key into its foreign key column; this runs after the
                        // live row has been written.
                        validationData.ValidationDataSet.Tables[0].Rows[0][validationData.Table.ForeignKeyFieldName] = validationData.DataSet.Tables[0].Rows[0][validationData.Table.PrimaryKeyFieldName];
                    }
                    // Saves the Released status, and for Add the new link, on the validation row.
                    validationData.ValidationDataAdapter.Update(validationData.ValidationDataSet);
                    // The join-table helpers read the live row's primary key, so they run after
                    // the live row has been written.
                    if (validationData.MultilookupInsertionNeeded)
                        InsertMultilookupValues(validationData.Table, validationData.DataSet.Tables[0].Rows[0], validationData.CurrentRowValues);
                    if (validationData.MultilookupDeletionNeeded)
                        DeleteMultilookupValues(validationData.Table, validationData.DataSet.Tables[0].Rows[0], validationData.CurrentRowValues);

                    // History rows are written only for Add on tables with history validation,
                    // matching where the history DataSet was filled above.
                    if (validationData.Table.WithHistoryValidation && validationData.Message.Modification == Message.ModificationType.Add)
                    {                        
                        if (validationData.Message.Modification == Message.ModificationType.Add)
                        {
                            // Links the new history row to the new live row, using the main
                            // table's foreign key column name on the history DataSet.
                            validationData.HistoryDataSet.Tables[0].Rows[0][validationData.Table.ForeignKeyFieldName] = validationData.DataSet.Tables[0].Rows[0][validationData.Table.PrimaryKeyFieldName];
                        }
                        // Writes the history row before its key is copied into the history
                        // validation row below.
                        validationData.HistoryDataAdapter.Update(validationData.HistoryDataSet);
                        if (validationData.Message.Modification == Message.ModificationType.Add)
                        {
                            validationData.ValidationHistoryDataSet.Tables[0].Rows[0][validationData.Table.ForeignKeyFieldName] = validationData.DataSet.Tables[0].Rows[0][validationData.Table.PrimaryKeyFieldName];
                            // The history validation row is linked both to the live row and to the
                            // history row just saved.
                            validationData.ValidationHistoryDataSet.Tables[0].Rows[0][validationData.HistoryTable.ForeignKeyFieldName] = validationData.HistoryDataSet.Tables[0].Rows[0][validationData.HistoryTable.PrimaryKeyFieldName];
                        }
                        validationData.ValidationHistoryDataAdapter.Update(validationData.ValidationHistoryDataSet);
                        // Join-table rows for the history table follow the same rule as for the
                        // main table, using the flags from the history call.
                        if (validationData.HistoryMultilookupInsertionNeeded)
                            InsertMultilookupValues(validationData.HistoryTable, validationData.HistoryDataSet.Tables[0].Rows[0], validationData.HistoryRowValues);
                        if (validationData.HistoryMultilookupDeletionNeeded)
                            DeleteMultilookupValues(validationData.HistoryTable, validationData.HistoryDataSet.Tables[0].Rows[0], validationData.HistoryRowValues);
                    }

                    // Posts a reply from the releasing user to the original sender. It throws on
                    // failure, which also rolls back the release.
                    CreateAnswerMessage(validationData.Message, user);

                    // Only after every step has succeeded is the transaction marked to commit when
                    // the scope is disposed.
                    ts.Complete();
                }

                // Only the three known modification types set actionMessage; any other value
                // leaves it as passed in while the method still returns true.
                switch (validationData.Message.Modification)
                {
                    case Message.ModificationType.Add: actionMessage = Messages.RECORD_ADDED; break;
                    case Message.ModificationType.Edit: actionMessage = Messages.CHANGES_SAVED; break;
                    case Message.ModificationType.Delete: actionMessage = Messages.RECORD_DELETED; break;
                }
            }
            catch (Exception exception)
            {
                actionMessage = exception.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks the message and its validation row Rejected and posts the answer, all in one
        /// transaction; the live and history tables are not written. GetValidationDataByMessage
        /// still loads the live and history data, though only ValidationDataSet is saved.
        /// </summary>
        public static bool RejectChanges(Message message, ref string actionMessage, UserData user)
        {
            try
            {
                ValidationData validationData = GetValidationDataByMessage(message, user);
                validationData.Message.Validation = Message.ValidationStatus.Rejected;
                // Sets the status column in memory; it reaches the database through
                // ValidationDataAdapter.Update inside the scope.
                validationData.ValidationDataSet.Tables[0].Rows[0][Constants.VALIDATION_STATUS_FK_FIELD_NAME] = ValidationStatuses[Message.ValidationStatus.Rejected].ID;

                using (TransactionScope ts = new TransactionScope())
                {
                    string returnMessage = "";
                    bool saveError = SaveMessage(validationData.Message, ref returnMessage);
                    if (!saveError)
                        throw new Exception(returnMessage);

                    // Runs after SaveMessage succeeded, so the message and the validation row
                    // commit or roll back together.
                    validationData.ValidationDataAdapter.Update(validationData.ValidationDataSet);

                    CreateAnswerMessage(validationData.Message, user);

                    ts.Complete();
                }
                // Set only after the scope has been disposed following Complete; an exception
                // skips it and the catch supplies the error text instead.
                actionMessage = Messages.CHANGES_REJECTED;

            }
            catch (Exception exception)
            {
                actionMessage = exception.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a reply from the validator to the sender of validationMessage, carrying the same
        /// table, row, modification, validation status and comment, and inserts it with AddMessage.
        /// The ID, message type and history row ID are not set here. Unlike AddMessage, a failure
        /// is thrown, so callers inside a TransactionScope roll back.
        /// </summary>
        public static void CreateAnswerMessage(Message validationMessage, UserData validator)
        {
            bool success;
            string returnMessage = "";

            Message message = new Message();
            message.UserFromID = validator.ID;
            message.UserToID = validationMessage.UserFromID;
            message.TableID = validationMessage.TableID;
            message.RowID = validationMessage.RowID;
            message.Modification = validationMessage.Modification;
            message.Validation = validationMessage.Validation;
            message.Comment = validationMessage.Comment;

            success = AddMessage(message, ref returnMessage);
            // Turns AddMessage's false result into an exception carrying its error text.
            if (!success)
                throw new Exception(returnMessage);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads each modification type row into a dictionary keyed by enum value and checks the
        /// table against the enum. A row whose Type cannot be mapped throws with its visible name,
        /// a repeated Type makes Dictionary.Add throw, and the count check catches enum members
        /// with no row. For example, an enum with three names and a table with two valid rows fails
        /// the final check.
        /// </summary>
        private static Dictionary<Message.ModificationType, Message.ModificationTypeData> GetModificationTypes()
        {
            Dictionary<Message.ModificationType, Message.ModificationTypeData> map = new Dictionary<Message.ModificationType, Message.ModificationTypeData>();

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand cmd = new SqlCommand("usp_GetModificationTypes", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            Message.ModificationTypeData item = new Message.ModificationTypeData(reader);
                            Message.ModificationType modificationType;
                            try
                            {
                                // Reading Type is where a database value without an enum member
                                // fails; the catch replaces that exception with one naming the
                                // row.
                                modificationType = item.Type;
                            }
                            catch
                            {
                                throw new Exception("Modification type " + item.VisibleName + " exists in DB but does not exist in Enum Message.ModificationType. The running ASP server is not up to date with respect to the DB.");
                            }
                            map.Add(modificationType, item);
                        }
                        // Each loaded row maps to a distinct enum value, so a map smaller than the
                        // enum's name count means some enum member has no row.
                        if (Enum.GetNames(typeof(Message.ModificationType)).Length != map.Count)
                            throw new Exception("There are modification types which exist in Enum Message.ModificationType but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Same pattern as GetModificationTypes, applied to validation statuses and their enum.
        /// </summary>
        private static Dictionary< Message.ValidationStatus, Message.ValidationStatusData> GetValidationStatuses()
        {
            Dictionary<Message.ValidationStatus, Message.ValidationStatusData> map = new Dictionary<Message.ValidationStatus, Message.ValidationStatusData>();

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand cmd = new SqlCommand("usp_GetValidationStatuses", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Message.ValidationStatusData item = new Message.ValidationStatusData(reader);
                            Message.ValidationStatus validationStatus;
                            try
                            {
                                validationStatus = item.Type;
                            }
                            catch
                            {
                                throw new Exception("Validation status " + item.VisibleName + " exists in DB but does not exist in Enum Message.ValidationStatus. The running ASP server is not up to date with respect to the DB.");
                            }
                            map.Add(validationStatus, item);
                        }
                        // As in GetModificationTypes, a map smaller than the enum's name count
                        // means some status has no row in the database.
                        if (Enum.GetNames(typeof(Message.ValidationStatus)).Length != map.Count)
                            throw new Exception("There are validation statuses which exist in Enum Message.ValidationStatus but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Same pattern as GetModificationTypes, applied to message types; its result is cached by
        /// the static constructor and read by GetInputMessagesByUser.
        /// </summary>
        private static Dictionary< Message.MessageType, Message.MessageTypeData> GetMessageTypes()
        {
            Dictionary<Message.MessageType, Message.MessageTypeData> map = new Dictionary<Message.MessageType, Message.MessageTypeData>();

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand cmd = new SqlCommand("usp_GetMessageTypes", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Message.MessageTypeData item = new Message.MessageTypeData(reader);
                            Message.MessageType messageType;
                            try
                            {
                                messageType = item.Type;
                            }
                            catch
                            {
                                throw new Exception("Message type " + item.VisibleName + " exists in DB but does not exist in Enum Message.MessageType. The running ASP server is not up to date with respect to the DB.");
                            }
                            map.Add(messageType, item);
                        }
                        // As in the other loaders, a map smaller than the enum's name count means
                        // some message type has no row in the database.
                        if (Enum.GetNames(typeof(Message.MessageType)).Length != map.Count)
                            throw new Exception("There are message types which exist in Enum Message.MessageType but does not exist in DB. The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Goes through the ValidationStatuses property, so each call queries the database.
        /// </summary>
        private static int GetValidationStatusIDByValidationStatus(Message.ValidationStatus validationStatus)
        {
            return ValidationStatuses[validationStatus].ID;
        }

        /// <summary>
        /// Names are wrapped in brackets and the int rowID is written inline. For example,
        /// ValidationTableName Foo_V, ValidationPrimaryKeyFieldName ID and rowID 42 give SELECT *
        /// FROM [Foo_V] WHERE [ID] = 42.
        /// </summary>
        private static string GetSelectValidationString(Table table, int rowID)
        {
            string sqlStatement = "";

            sqlStatement = string.Format("SELECT * FROM [{0}] WHERE [{1}] = {2}", table.ValidationTableName, table.ValidationPrimaryKeyFieldName, rowID);

            return sqlStatement;
        }

        /// <summary>
        /// Same shape as GetSelectValidationString but against the live table and its primary key.
        /// For example, Name Foo, key ID and rowID 7 give SELECT * FROM [Foo] WHERE [ID] = 7.
        /// </summary>
        private static string GetSelectString(Table table, int rowID)
        {
            string sqlStatement = "";

            sqlStatement = string.Format("SELECT * FROM [{0}] WHERE [{1}] = {2}", table.Name, table.PrimaryKeyFieldName, rowID);

            return sqlStatement;
        }

        /// <summary>
        /// Fill opens and closes its own connection from the connection string. The
        /// SqlCommandBuilder stays attached to the adapter and supplies INSERT, UPDATE and DELETE
        /// commands when Update is called, which requires the SELECT to read one table with a
        /// primary key or unique column.
        /// </summary>
        private static SqlDataAdapter GetDataAdapter(string sqlString, DataSet dataSet)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(sqlString, DataAccessUtilities.ConnectionString);
            SqlCommandBuilder cb = new SqlCommandBuilder(adapter);
            adapter.Fill(dataSet);

            return adapter;
        }

        /// <summary>
        /// Inserts one join-table row for each key in each field's MultiLookupToInsert, pairing the
        /// row's primary key with the lookup key. The join table is named after the main table and
        /// the related table separated by a space, so tables Foo and Bar give [Foo Bar]. Its
        /// connection enlists in any ambient TransactionScope, such as the one in ReleaseChanges.
        /// </summary>
        private static void InsertMultilookupValues(Table table, DataRow row, List<FieldData> rowValues)
        {
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();

                using (SqlCommand cmd = new SqlCommand(string.Empty, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    foreach (FieldData rowValue in rowValues)
                    {
                        if (rowValue.MultiLookupToInsert != null && rowValue.MultiLookupToInsert.Count > 0)
                        {
                            foreach (KeyValuePair<int, string> multilookupValue in rowValue.MultiLookupToInsert)
                            {
                                // {0} serves as both the table name and the column qualifier; {3}
                                // is the owning row's primary key and {4} the lookup key.
                                string insertCommand = "INSERT [{0}] ([{0}].[{1}], [{0}].[{2}]) VALUES ({3}, {4})";
                                string sqlString = string.Format(insertCommand, table.Name + " " + rowValue.Field.RelatedTable.Name, table.MultipleLookupForeignKey, rowValue.Field.ForeignKeyFieldName, row[table.PrimaryKeyFieldName], multilookupValue.Key);
                                cmd.CommandText = sqlString;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of InsertMultilookupValues that removes one join-table row for each key in
        /// each field's MultiLookupToDelete, matching both the owning row's primary key and the
        /// lookup key, within the same join-table naming and ambient transaction.
        /// </summary>
        private static void DeleteMultilookupValues(Table table, DataRow row, List<FieldData> rowValues)
        {
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();

                using (SqlCommand cmd = new SqlCommand(string.Empty, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    foreach (FieldData rowValue in rowValues)
                    {
                        if (rowValue.MultiLookupToDelete != null && rowValue.MultiLookupToDelete.Count > 0)
                        {
                            foreach (KeyValuePair<int, string> multilookupValue in rowValue.MultiLookupToDelete)
                            {
                                // {1} and {2} name the two key columns and {3} and {4} supply
                                // their values, the same argument order as the insert.
                                string deleteCommand = "DELETE FROM [{0}] WHERE [{0}].[{1}] = {3} AND [{0}].[{2}] = {4}";
                                string sqlString = string.Format(deleteCommand, table.Name + " " + rowValue.Field.RelatedTable.Name, table.MultipleLookupForeignKey, rowValue.Field.ForeignKeyFieldName, row[table.PrimaryKeyFieldName], multilookupValue.Key);
                                cmd.CommandText = sqlString;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies pending values into the first row of dataSet and, for each multiple-lookup field,
        /// works out which lookup keys to add and remove. The rowValues and validationRowValues
        /// lists are paired by position, so both must list the same fields in the same order. Both
        /// flags are reset first and become true once any field has something to insert or delete.
        /// </summary>
        private static void FillDataSetFromValidationDataSet(List<FieldData> rowValues, List<FieldData> validationRowValues, DataSet dataSet, DataSet validationDataSet, ref bool isInsertionNeeded, ref bool isDeletionNeeded)
        {
            isInsertionNeeded = false;
            isDeletionNeeded = false;

            // Advances on every field, not only multiple-lookup ones, so it stays aligned with the
            // position in rowValues.
            int validationRowValuesIndex = 0;

            foreach (FieldData rowValue in rowValues)
            {
                // Fill the dataset only with direct values, do not even touch the multiple lookup shadow fields
                if (rowValue.Field.Type != Field.FieldType.MultipleLookup &&
                    rowValue.Field.Type != Field.FieldType.SingleLookup &&
                    rowValue.Field.Type != Field.FieldType.Relation_1_to_1_Type1 &&
                    rowValue.Field.Type != Field.FieldType.Relation_1_to_1_Type2)
                {
                    // Relation_1_to_N and Tree fields pass this test and the one below, so both
                    // their own column and their foreign key column are copied.
                    // Relation_1_to_1_Type2 fields pass neither test and are not copied.
                    dataSet.Tables[0].Rows[0][rowValue.Field.Name] = validationDataSet.Tables[0].Rows[0][rowValue.Field.Name];
                }

                // A lookup is stored as its foreign key column only; relation and tree fields also
                // carry one. It has to be copied for the link to change.
                if (rowValue.Field.Type == Field.FieldType.SingleLookup ||
                    rowValue.Field.Type == Field.FieldType.Relation_1_to_1_Type1 ||
                    rowValue.Field.Type == Field.FieldType.Relation_1_to_N ||
                    rowValue.Field.Type == Field.FieldType.Tree)
                {
                    dataSet.Tables[0].Rows[0][rowValue.Field.ForeignKeyFieldName] = validationDataSet.Tables[0].Rows[0][rowValue.Field.ForeignKeyFieldName];
                }

                if (rowValue.Field.Type == Field.FieldType.MultipleLookup)
                {
                    // The pending lookup set comes from the field at the same position in
                    // validationRowValues.
                    FieldData validationRowValue = validationRowValues[validationRowValuesIndex];

                    // rowValue.SelectedMultiLookupValues keeps the current set,
                    // NewMultiLookupValues becomes the pending set, and the two loops diff them.
                    // For example, current {1, 2} and pending {2, 3} put 3 into
                    // MultiLookupToInsert and 1 into MultiLookupToDelete and set both flags.
                    rowValue.NewMultiLookupValues = validationRowValue.SelectedMultiLookupValues;

                    // An existing dictionary is cleared rather than replaced, so keys from an
                    // earlier diff do not carry over.
                    if (rowValue.MultiLookupToInsert == null)
                        rowValue.MultiLookupToInsert = new Dictionary<int, string>();
                    else
                        rowValue.MultiLookupToInsert.Clear();

                    foreach (KeyValuePair<int, string> multiLookupKVP in rowValue.NewMultiLookupValues)
                    {
                        if (!rowValue.SelectedMultiLookupValues.ContainsKey(multiLookupKVP.Key))
                        {
                            rowValue.MultiLookupToInsert.Add(multiLookupKVP.Key,multiLookupKVP.Value);
                            isInsertionNeeded = true;
                        }
                    }

                    // Cleared the same way as MultiLookupToInsert, so only keys from this diff are
                    // deleted.
                    if (rowValue.MultiLookupToDelete == null)
                        rowValue.MultiLookupToDelete = new Dictionary<int, string>();
                    else
                        rowValue.MultiLookupToDelete.Clear();

                    if (rowValue.NewMultiLookupValues == null)
                        rowValue.NewMultiLookupValues = new Dictionary<int, string>();

                    foreach (KeyValuePair<int, string> multiLookupKVP in rowValue.SelectedMultiLookupValues)
                    {
                        if (!rowValue.NewMultiLookupValues.ContainsKey(multiLookupKVP.Key))
                        {
                            rowValue.MultiLookupToDelete.Add(multiLookupKVP.Key, multiLookupKVP.Value);
                            isDeletionNeeded = true;
                        }
                    }
                }

                // Runs once per field regardless of type.
                validationRowValuesIndex++;
            }

            // Synchronize changes
            dataSet.Tables[0].Rows[0][Constants.TIME_STAMP_FIELD_NAME] = validationDataSet.Tables[0].Rows[0][Constants.TIME_STAMP_FIELD_NAME];
        }
        #endregion
    }
}
