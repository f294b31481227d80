/*
 * Exercises role management against the database. Each fact creates a uniquely named data or
 * functional role through UserManagement, reads it back from the UserManagement dictionaries to
 * check what was stored, then changes, strips and removes it. After every change the role is
 * looked up again by name instead of reusing the object in hand, so the assertions check persisted
 * state. Operations report failure by returning false and writing a reason into the shared message
 * string, which each assertion prints when it fails.
 */
using System;
using System.Linq;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class RolesTests
    {

        [Fact]
        public void DataRolesWithRestrictions()
        {
            string message = "", name = Database.Unique("data role "), facility = Database.Unique("facility ");
            // The facility row is inserted with raw SQL and then read back through
            // UserManagement.Facilities, so the restriction below carries the ID the database gave
            // it.
            Database.Execute("INSERT INTO [facility] ([facility name]) VALUES ('" + facility + "')");
            Facility restricted = UserManagement.Facilities[facility];

            Assert.True(UserManagement.AddDataRole(name, ref message), message);
            DataRole role = UserManagement.DataRoles[name];
            // Blank Region and District objects leave the facility as the only real restriction,
            // as the region check after the reload confirms.
            DataRoleAttribute attribute = new DataRoleAttribute { Region = new Region(), District = new District(), Facility = restricted };
            Assert.True(UserManagement.AddDataRoleAttribute(role, attribute, ref message), message);
            // The rename only changes the object in memory; SaveDataRole persists it, and the
            // lookup under the new name below would fail without that save.
            role.Name = name + " renamed";
            Assert.True(UserManagement.SaveDataRole(role, ref message), message);

            // Reloading under the new name replaces the local object, so the attribute checks read
            // what was stored rather than what was set.
            role = UserManagement.DataRoles[name + " renamed"];
            Assert.Equal(restricted.ID, role.Attributes.Values.Single().Facility.ID);
            // A region and district of 0 went as NULL and come back as no restriction.
            Assert.Equal(0, role.Attributes.Values.Single().Region.ID);
            // The attribute object used for the add is passed to the remove as well; the reloaded
            // role must then have no attributes left.
            Assert.True(UserManagement.RemoveDataRoleAttribute(role, attribute, ref message), message);
            Assert.Empty(UserManagement.DataRoles[name + " renamed"].Attributes);
            Assert.True(UserManagement.RemoveDataRole(role, ref message), message);
            Assert.DoesNotContain(name + " renamed", UserManagement.DataRoles.Keys);
        }

        [Fact]
        public void FunctionalRoleWithRestrictionAndUserTypes()
        {
            string message = "", name = Database.Unique("role ");
            UserTypeData licensee = UserManagement.UserTypes["Licensee"], guest = UserManagement.UserTypes["Guest"];
            Assert.True(UserManagement.AddFunctionRole(name, ref message), message);
            FunctionRole role = UserManagement.FunctionalRoles[name];
            // A freshly added role starts as NeedsValidation and as type Other, and a FunctionRole
            // built in memory also defaults to Other without touching the database.
            Assert.Equal(FunctionRole.ValidationType.NeedsValidation, role.Validation);
            Assert.Equal(FunctionRole.FunctionRoleType.Other, role.Type);
            Assert.Equal(FunctionRole.FunctionRoleType.Other, new FunctionRole().Type);
            FunctionRole.Category input = UserManagement.FunctionalRoleCategories["Input"];
            // One attribute grants view and edit on every submenu and menu item of the Input
            // category.
            FunctionRoleAttribute all = new FunctionRoleAttribute
            {
                Category = input, Subcategory = UserManagement.GetFunctionalRoleSubcategories(input)["All Submenus"],
                Mask = new Mask { Name = "All Menu items" }, AccessView = true, AccessEdit = true
            };
            Assert.True(UserManagement.AddFunctionRoleAttribute(role, all, ref message), message);
            Assert.True(UserManagement.AddUserType(role, licensee, ref message), message);
            Assert.True(UserManagement.AddUserType(role, guest, ref message), message);

            role = UserManagement.FunctionalRoles[name];
            // User types come back in the order they were added.
            Assert.Equal(new[] { "Licensee", "Guest" }, role.UserTypes.Keys);
            // Each attribute gives four one-character permission values, joined in view, add,
            // edit, delete order. With AccessView and AccessEdit set and the others left unset,
            // the single attribute yields "+-+-".
            Assert.Equal("+-+-", string.Join("", role.Attributes.Values.Select(a => a.ViewPermission + a.AddPermission + a.EditPermission + a.DeletePermission)));
            Assert.True(role.ContainsSubcategoryRestriction(input, "All Submenus"));
            // A role added for Guest shows up in the lookup by user type but not among the
            // predefined roles.
            Assert.Contains(name, UserManagement.GetFunctionalRolesByUserType(guest).Keys);
            Assert.DoesNotContain(name, UserManagement.PredefinedFunctionalRoles.Keys);

            // The rename and the validation change are saved together. The attribute and one user
            // type are then removed through the same in-memory role before it is reloaded.
            role.Name = name + " renamed";
            role.Validation = FunctionRole.ValidationType.Validates;
            Assert.True(UserManagement.SaveFunctionRole(role, ref message), message);
            Assert.True(UserManagement.RemoveFunctionRoleAttribute(role, all, ref message), message);
            Assert.True(UserManagement.RemoveUserType(role, guest, ref message), message);
            role = UserManagement.FunctionalRoles[name + " renamed"];
            Assert.Equal(FunctionRole.ValidationType.Validates, role.Validation);
            Assert.Empty(role.Attributes);
            Assert.Equal(new[] { "Licensee" }, role.UserTypes.Keys);
            Assert.True(UserManagement.RemoveFunctionRole(role, ref message), message);
            Assert.DoesNotContain(name + " renamed", UserManagement.FunctionalRoles.Keys);
        }

        [Fact]
        public void UserTypeCannotBeRemovedWhileAUserOfItHoldsTheRole()
        {
            // Removing a user type from a role is refused while a user of that type holds the
            // role. A type that no holder of the role has passes with an empty message.
            string message = "", name = Database.Unique("role ");
            UserTypeData licensee = UserManagement.UserTypes["Licensee"], guest = UserManagement.UserTypes["Guest"];
            UserManagement.AddFunctionRole(name, ref message);
            FunctionRole role = UserManagement.FunctionalRoles[name];
            UserManagement.AddUserType(role, licensee, ref message);
            // This Licensee user holds the role, which is what blocks removing Licensee from it.
            UserData user = new UserData { Login = Database.Unique("holder"), Password = "p", Name = "Holder", Email = "h@example.org",
                TypeText = licensee.VisibleName, Status = UserData.UserStatus.Active, FunctionalRole = role };
            Assert.True(UserManagement.AddUser(user, ref message), message);

            // The message is cleared before each validation so each assertion sees only that
            // call's text.
            message = "";
            Assert.False(UserManagement.ValidateRemoveUserTypeFromFunctionRole(role, licensee, ref message));
            Assert.StartsWith("User type can not be removed", message);
            message = "";
            Assert.True(UserManagement.ValidateRemoveUserTypeFromFunctionRole(role, guest, ref message));
            Assert.Equal("", message);
        }
    }
}
