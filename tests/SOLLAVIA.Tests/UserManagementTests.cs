/*
 * Tests user accounts from end to end. It covers adding and reading users, password hashing,
 * logging on and off with the status history this leaves, editing, account requests that are
 * released or rejected, unknown logins, and the lookup lists. NewUser builds an unsaved Licensee
 * with a fixed password, so stored passwords can be compared against UserData.HashPassword. Each
 * fact reads the user back by login after a change rather than trusting the object it changed.
 */
using System;
using System.Linq;
using SOLLAVIA.Common.MessageManagement;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class UserManagementTests
    {
        private static UserData NewUser(string login, UserData.UserStatus status)
        {
            // Returns an unsaved user; callers choose the status and store it through AddUser or
            // AddAccountRequest.
            UserData user = new UserData();
            user.Login = login;
            user.Password = "secret";
            user.Name = "Name of " + login;
            user.Email = login + "@example.org";
            user.TypeText = UserManagement.UserTypes["Licensee"].VisibleName;
            user.Status = status;
            return user;
        }


        [Fact]
        public void AddsFindsLogsInAndModifiesUsers()
        {
            string message = "";
            UserData added = NewUser(Database.Unique("user"), UserData.UserStatus.Active);
            // The new user takes the admin user's functional role.
            added.FunctionalRole = UserManagement.GetUserData("admin").FunctionalRole;

            Assert.True(UserManagement.AddUser(added, ref message), message);
            // AddUser writes the new ID back onto the object passed in.
            Assert.True(added.ID > 0);
            UserData found = UserManagement.GetUserData(added.Login);
            Assert.Equal(added.ID, found.ID);
            // What comes back is the hash of the plain password, not the password itself.
            Assert.Equal(UserData.HashPassword("secret"), found.Password);
            Assert.Equal("Licensee", found.TypeText);
            Assert.True(found.IsActive);
            Assert.True(UserManagement.UserExists(added.Login));
            Assert.Contains(added.Login, UserManagement.Users.Keys);

            // LoginUser and LogoutUser change the stored status, and each status they set is read
            // back by login.
            Assert.True(UserManagement.LoginUser(found));
            Assert.Equal(UserData.UserStatus.LoggedOn, UserManagement.GetUserData(added.Login).Status);
            Assert.True(UserManagement.LogoutUser(found, true));
            found = UserManagement.GetUserData(added.Login);
            Assert.Equal(UserData.UserStatus.LoggedOff, found.Status);
            // Logging on and off leaves the user active: the history walk passes over them.
            Assert.True(found.IsActive);
            // The history lists statuses newest first: logged off, logged on, then the active
            // state the user was added with.
            Assert.Equal(new[] { "Logged Off", "Logged On", "Active" }, UserManagement.GetUserStatusesHistoryByUser(found).Values);

            found.Email = "changed@example.org";
            // A Locked status makes IsActive false once the user is saved and read again.
            found.Status = UserData.UserStatus.Locked;
            Assert.True(UserManagement.ModifyUser(found, ref message), message);
            found = UserManagement.GetUserData(added.Login);
            Assert.Equal("changed@example.org", found.Email);
            Assert.False(found.IsActive);
        }

        [Fact]
        public void AccountRequestIsReleasedOrRejected()
        {
            string message = "";
            UserData released = NewUser(Database.Unique("request"), UserData.UserStatus.NotActive);
            UserData rejected = NewUser(Database.Unique("request"), UserData.UserStatus.NotActive);
            // Only the first request carries a comment; both users start NotActive.
            released.AccountRequestComment = "Please let me in";

            Assert.True(UserManagement.AddAccountRequest(released, ref message), message);
            Assert.True(UserManagement.AddAccountRequest(rejected, ref message), message);
            released = UserManagement.GetUserData(released.Login);
            rejected = UserManagement.GetUserData(rejected.Login);
            // Each stored request appears on the user as a message of type AccountRequest that
            // holds the comment.
            Assert.Equal(Message.MessageType.AccountRequest, released.AccountRequest.Type);
            Assert.Equal("Please let me in", released.AccountRequest.Comment);
            Assert.False(released.IsActive);

            Assert.True(UserManagement.ReleaseAccountRequest(released, ref message), message);
            Assert.True(UserManagement.RejectAccountRequest(rejected, ref message), message);

            released = UserManagement.GetUserData(released.Login);
            rejected = UserManagement.GetUserData(rejected.Login);
            // After either answer no request stays open; release activates the user, while
            // rejection leaves the user inactive.
            Assert.Null(released.AccountRequest);
            Assert.True(released.IsActive);
            Assert.Equal(UserData.UserStatus.Active, released.Status);
            Assert.Null(rejected.AccountRequest);
            Assert.False(rejected.IsActive);
            // A request that is no longer open cannot be answered again.
            rejected.AccountRequest = released.AccountRequest ?? new Message();
            Assert.False(UserManagement.ReleaseAccountRequest(rejected, ref message));
        }

        [Fact]
        public void UnknownUserAndFailedLogin()
        {
            string login = Database.Unique("nobody");

            Assert.False(UserManagement.UserExists(login));
            // GetUserData throws for an unknown login instead of returning null, while UserExists
            // returns false; LoginUser returns false for an empty user and for null.
            Exception e = Assert.Throws<Exception>(() => UserManagement.GetUserData(login));
            Assert.Equal("User " + login + " not found", e.Message);
            Assert.False(UserManagement.LoginUser(new UserData()));
            Assert.False(UserManagement.LoginUser(null));
        }

        [Fact]
        public void ListsLookupsAndValidators()
        {
            // Each lookup must hold one entry per enum member. The admin user is listed among
            // users but not among validators.
            Assert.Equal(Enum.GetNames(typeof(UserData.UserType)).Length, UserManagement.UserTypes.Count);
            Assert.Equal(Enum.GetNames(typeof(FunctionRole.FunctionRoleType)).Length, UserManagement.GetFunctionRoleTypes().Count);
            Assert.Contains("admin", UserManagement.Users.Keys);
            Assert.DoesNotContain("admin", UserManagement.Validators.Keys);
            Assert.Equal(Enum.GetNames(typeof(Message.ValidationStatus)).Length, MessageManagement.ValidationStatuses.Count);
        }
    }
}
