/*
 * Tests held changes. A clerk whose role needs validation saves through a dynamic mask, and the
 * change waits as a message for a validator instead of reaching the live table. Releasing it
 * writes the change and rejecting it discards it, and either answer goes back to the clerk as a
 * message. Setup builds the clerk, a validator with the Regulator role and a sources mask from
 * DataEntryTests.SourcesMask. Pending finds the single message for that table waiting for the
 * validator. A last fact checks that plain messages are added, saved and read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVIA.Common.DynamicMaskManagement;
using SOLLAVIA.Common.MessageManagement;
using SOLLAVIA.Common.TableManagement;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class ValidationTests
    {

        public static UserData NewUser(FunctionRole role)
        {
            // Adds an active Regulator-type user with the given role and returns it read back by
            // login, so the ID is the stored one.
            string message = "";
            UserData user = new UserData { Login = Database.Unique("user"), Password = "p", Name = "Name", Email = "e@example.org",
                TypeText = UserManagement.UserTypes["Regulator"].VisibleName, Status = UserData.UserStatus.Active, FunctionalRole = role };
            Assert.True(UserManagement.AddUser(user, ref message), message);
            return UserManagement.GetUserData(user.Login);
        }

        /// <summary>A clerk whose role needs validation, a validator, and the mask of a table that needs validation.</summary>
        private static Mask Setup(out UserData clerk, out UserData validator, out string sources)
        {
            // The new role keeps its default of needing validation, so the clerk's saves are held;
            // the validator gets the predefined Regulator role.
            string message = "", role = Database.Unique("Clerks ");
            UserManagement.AddFunctionRole(role, ref message);
            clerk = NewUser(UserManagement.FunctionalRoles[role]);
            validator = NewUser(UserManagement.FunctionalRoles["Regulator"]);
            sources = Database.Unique("Sources");
            Table nuclides;
            return DataEntryTests.SourcesMask(sources, true, out nuclides);
        }

        private static Message Pending(UserData validator, string table)
        {
            // Single fails the test unless exactly one incoming message for the table waits for
            // the validator.
            return MessageManagement.GetInputMessagesByUser(validator).Values.Single(m => m.TableName == table);
        }

        [Fact]
        public void HeldChangeIsReleasedIntoTheLiveTable()
        {
            string message = "", sources;
            UserData clerk, validator;
            Mask mask = Setup(out clerk, out validator, out sources);
            DynamicMaskData data = DataEntryTests.NewRow(mask, clerk, "S-1", "2026-03-01", 101, 102);
            // The save succeeds but only queues the change, so the live table stays empty until
            // release.
            Assert.True(DynamicMaskManagement.SaveChanges(data, Message.ModificationType.Add, Message.ModificationType.Add, ref message), message);
            Assert.Equal("Changes have been sent for validation.", message);
            Assert.Equal(0, Database.Scalar("SELECT COUNT(*) FROM [" + sources + "]"));

            Message pending = Pending(validator, sources);
            Assert.Equal(Message.ModificationType.Add, pending.Modification);
            Assert.Equal(Message.ValidationStatus.NotValidated, pending.Validation);
            // Before anything is released, the validation data shows the held values, including
            // the multiple lookup's selection.
            ValidationData validation = MessageManagement.GetValidationDataByMessage(pending, validator);
            Assert.Equal("S-1", validation.ValidationRowValues.Single(f => f.Field.Name == "Serial").Value);
            Assert.Equal(new[] { 102 }, validation.ValidationRowValues.Single(f => f.Field.Name == "Others").SelectedMultiLookupValues.Keys);

            // Release writes the row into the live table, removes the validator's pending message
            // and sends a Released answer to the clerk.
            Assert.True(MessageManagement.ReleaseChanges(pending, ref message, validator), message);
            Assert.Equal("S-1 101", Database.Scalar("SELECT [Serial] || ' ' || [FK Nuclide ID] FROM [" + sources + "]"));
            Assert.DoesNotContain(MessageManagement.GetInputMessagesByUser(validator).Values, m => m.TableName == sources);
            // The answer goes back to the clerk.
            Assert.Equal("Released", Database.Scalar("SELECT [Validation Status Name] FROM [Message Data] WHERE [FK User-To ID] = " + clerk.ID));
        }

        [Fact]
        public void RejectedEditLeavesTheLiveRowAndReleasedDeleteRemovesIt()
        {
            string message = "", sources;
            UserData clerk, validator;
            Mask mask = Setup(out clerk, out validator, out sources);
            // A live row is inserted directly so the edit and the delete have an existing key to
            // work on.
            Database.Execute("INSERT INTO [" + sources + "] ([Serial]) VALUES ('S-1')");
            int key = (int)Database.Scalar("SELECT [PK " + sources + " ID] FROM [" + sources + "]");

            // Mask data is loaded for the clerk and the current row is set to the stored key
            // before the field is edited.
            DynamicMaskData data = DynamicMaskManagement.GetDynamicMaskData(mask.ID, 0, 0, clerk, false);
            data.CurrentRowValues = DynamicMaskManagement.GetCurrentRowFieldsValues(data, 0, key);
            data.CurrentRowValues.Single(f => f.Field.Name == "Serial").Value = "S-2";
            Assert.True(DynamicMaskManagement.SaveChanges(data, Message.ModificationType.Edit, Message.ModificationType.Edit, ref message), message);
            Message pending = Pending(validator, sources);
            pending.Comment = "Wrong serial";
            // Rejection keeps the live value and sends the validator's comment back to the clerk
            // with the Rejected status.
            Assert.True(MessageManagement.RejectChanges(pending, ref message, validator), message);
            Assert.Equal("S-1", Database.Scalar("SELECT [Serial] FROM [" + sources + "]"));
            Assert.Equal("Rejected Wrong serial", Database.Scalar("SELECT [Validation Status Name] || ' ' || [Comment] FROM [Message Data] WHERE [FK User-To ID] = " + clerk.ID));

            data = DynamicMaskManagement.GetDynamicMaskData(mask.ID, 0, 0, clerk, false);
            data.CurrentRowValues = DynamicMaskManagement.GetCurrentRowFieldsValues(data, 0, key);
            // A delete is held in the same way; only its release removes the row.
            Assert.True(DynamicMaskManagement.SaveChanges(data, Message.ModificationType.Delete, Message.ModificationType.Delete, ref message), message);
            Assert.True(MessageManagement.ReleaseChanges(Pending(validator, sources), ref message, validator), message);
            Assert.Equal("Record has been successfully deleted.", message);
            Assert.Equal(0, Database.Scalar("SELECT COUNT(*) FROM [" + sources + "]"));
        }

        [Fact]
        public void MessagesAreAddedSavedAndListed()
        {
            string message = "";
            UserData validator = NewUser(UserManagement.FunctionalRoles["Regulator"]);
            UserData user = UserManagement.GetUserData("admin");
            // The message goes to the admin user with no table and the user's own ID as the row.
            Message note = new Message { UserFromID = validator.ID, UserToID = user.ID, TableID = 0, RowID = user.ID, Comment = "Hello",
                Modification = Message.ModificationType.Edit, Validation = Message.ValidationStatus.Released, Type = Message.MessageType.AccountRequest };
            Assert.True(MessageManagement.AddMessage(note, ref message), message);
            note.Comment = "Hello again";
            Assert.True(MessageManagement.SaveMessage(note, ref message), message);
            // The history row ID is saved separately, addressed by the message's ID.
            Assert.True(MessageManagement.SaveMessageHistoryRowID(note.ID, 5, ref message), message);
            // Anyone else sees the account messages addressed to them.
            Message read = MessageManagement.GetInputMessagesByUser(user)[note.ID];
            Assert.Equal("Hello again", read.Comment);
            Assert.Equal(5, read.HistoryRowID);
            // GetOpenAccountRequest still returns null for the user, although an AccountRequest
            // message is addressed to them.
            Assert.Null(MessageManagement.GetOpenAccountRequest(user));
        }
    }
}
