/*
 * Tests the organisation and menu data in UserManagement: region, district, facility and
 * department lookups, functional role subcategories and masks, the site map XML built for a user,
 * and context names. Fixture rows are mostly written with Database.Execute and then read back
 * through UserManagement, so the tests check how its lookups filter, sort and shape that data.
 * Names come from Database.Unique so that assertions on single results and exact lists see only
 * the rows of this run.
 */
using System;
using System.Linq;
using System.Xml;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class OrganisationTests
    {

        [Fact]
        public void RegionsDistrictsFacilitiesAndDepartments()
        {
            string region = Database.Unique("region ");
            // Two regions, the second with a " 2" suffix, so one LIKE prefix pattern selects both.
            Database.Execute("INSERT INTO [region] ([region name]) VALUES ('" + region + "'), ('" + region + " 2')");
            // One district per region, named "District of " plus the region name through ||
            // concatenation.
            Database.Execute("INSERT INTO [district] ([district name], [fk region id]) SELECT 'District of ' || [region name], [pk region id] FROM [region] WHERE [region name] LIKE '" + region + "%'");
            // One facility per district; the pattern needs a leading % because district names
            // start with "District of ".
            Database.Execute("INSERT INTO [facility] ([facility name], [fk region id], [fk district id]) SELECT 'Facility in ' || [district name], [fk region id], [pk district id] FROM [district] WHERE [district name] LIKE '%" + region + "%'");
            // The department goes to the facility with the highest key, the newest one inserted.
            Database.Execute("INSERT INTO [department] ([department name], [fk facility id]) SELECT 'Lab', max([pk facility id]) FROM [facility]");

            // Regions is keyed by name.
            Region first = UserManagement.Regions[region];
            // Single asserts that the first region has exactly one district.
            District district = UserManagement.GetDistrictsByRegion(first).Values.Single();
            Assert.Equal("District of " + region, district.Name);
            Facility facility = UserManagement.GetFacilitiesByRegionAndDistrict(first, district).Values.Single();
            Assert.Equal("Facility in District of " + region, facility.Name);
            // Region and district 0 do not restrict.
            Assert.Contains("Facility in District of " + region + " 2", UserManagement.GetFacilitiesByRegionAndDistrict(new Region(), new District()).Keys);
            Assert.Equal(facility.Name, UserManagement.GetFacilityByID(facility.ID).Name);
            // An unknown ID gives null rather than an exception.
            Assert.Null(UserManagement.GetFacilityByID(-1));
            // The department key is read back with the same max used when inserting it.
            int department = (int)Database.Scalar("SELECT max([pk department id]) FROM [department]");
            Assert.Equal("Lab", UserManagement.GetDepartmentByID(department).Name);
        }

        [Fact]
        public void SubcategoriesMasksAndSiteMap()
        {
            string message = "", name = Database.Unique("menu ");
            FunctionRole.Category input = UserManagement.FunctionalRoleCategories["Input"];
            Assert.Contains("Input", UserManagement.GetAllowCustomizationCategories().Keys);
            Assert.DoesNotContain("Administration", UserManagement.GetAllowCustomizationCategories().Keys);
            FunctionRole.Subcategory first = new FunctionRole.Subcategory { Name = name, Parent = input };
            FunctionRole.Subcategory second = new FunctionRole.Subcategory { Name = name + " 2", Parent = input, ImageIndex = 2 };
            // AddSubcategory sets each ID, which is used below for masks, the role restriction and
            // site map nodes.
            Assert.True(UserManagement.AddSubcategory(first, ref message), message);
            Assert.True(UserManagement.AddSubcategory(second, ref message), message);
            // The rename is saved with SaveSubcategory and the position separately with
            // SaveSubcategoryOrder; order -1 places it ahead of the other subcategories.
            second.Name = name + " first";
            second.Order = -1;
            Assert.True(UserManagement.SaveSubcategory(second, ref message), message);
            Assert.True(UserManagement.SaveSubcategoryOrder(second, ref message), message);
            // The All Submenus entry comes first, then the subcategory with order -1.
            Assert.Equal(new[] { "All Submenus", name + " first" }, UserManagement.GetFunctionalRoleSubcategories(input).Keys.Take(2));
            // Passing false leaves out the All Submenus entry.
            Assert.DoesNotContain("All Submenus", UserManagement.GetFunctionalRoleSubcategories(input, false).Keys);
            // ImageIndex 2, set when adding, survives the rename and the reorder.
            Assert.Equal(2, UserManagement.GetFunctionalRoleSubcategories(input)[name + " first"].ImageIndex);
            // The restrictions on a subcategory go with it.
            UserManagement.AddFunctionRole(name, ref message);
            // The restriction covers All Menu items of the second subcategory with view access.
            FunctionRoleAttribute restriction = new FunctionRoleAttribute { Category = input, Subcategory = second, Mask = new Mask { Name = "All Menu items" }, AccessView = true };
            Assert.True(UserManagement.AddFunctionRoleAttribute(UserManagement.FunctionalRoles[name], restriction, ref message), message);
            // Removal is by ID, and afterwards the role holds no attributes.
            Assert.True(UserManagement.RemoveSubcategory(second.ID, ref message), message);
            Assert.DoesNotContain(name + " first", UserManagement.GetFunctionalRoleSubcategories(input).Keys);
            Assert.Empty(UserManagement.FunctionalRoles[name].Attributes);

            // Two masks under the first subcategory: a visible one carrying a reference and a
            // hidden one without.
            Database.Execute("INSERT INTO [mask] ([mask name], [reference], [fk subcategory id], [hidden]) VALUES ('Sources', '" + name + "', " + first.ID + ", 0), ('Hidden', NULL, " + first.ID + ", 1)");
            // GetMasks prepends an All Menu items entry and leaves out hidden masks.
            Assert.Equal(new[] { "All Menu items", "Sources" }, UserManagement.GetMasks(input, first).Keys);
            // With true, GetMasksWithoutAll includes the hidden mask but not the All Menu items
            // entry.
            Assert.Equal(new[] { "Hidden", "Sources" }, UserManagement.GetMasksWithoutAll(input, first, true).Keys);
            string categoryID, subcategoryID, maskID;
            // The three IDs come back as strings through out parameters and are joined with spaces
            // to compare them in one assert.
            UserManagement.GetMaskByReference(name, out categoryID, out subcategoryID, out maskID);
            Assert.Equal(input.ID + " " + first.ID + " " + UserManagement.GetMasks(input, first)["Sources"].ID, categoryID + " " + subcategoryID + " " + maskID);
            // An unknown reference leaves maskID null.
            UserManagement.GetMaskByReference(Database.Unique("none"), out categoryID, out subcategoryID, out maskID);
            Assert.Null(maskID);

            // With false the site map lists visible masks only, so the subcategory node has one
            // child, Sources.
            XmlDocument siteMap = UserManagement.GetSiteMapByUser(UserManagement.GetUserData("admin"), false);
            XmlNode subcategory = siteMap.SelectSingleNode("/SiteMap/Category[@Name='Input']/Subcategory[@ID='" + first.ID + "']");
            Assert.Equal("Sources", subcategory.SelectSingleNode("Mask/@Name").Value);
            Assert.Single(subcategory.ChildNodes);
            // With true the hidden mask is listed too, giving two Mask nodes.
            Assert.Equal(2, UserManagement.GetSiteMapByUser(UserManagement.GetUserData("admin"), true)
                .SelectNodes("/SiteMap/Category/Subcategory[@ID='" + first.ID + "']/Mask").Count);
        }

        [Fact]
        public void SiteMapOfARoleThatMayOpenNoMask()
        {
            string message = "", name = Database.Unique("role ");
            UserManagement.AddFunctionRole(name, ref message);
            // A new role with no attributes; the site map of its user has no root element at all.
            UserData user = new UserData { Login = Database.Unique("menuless"), FunctionalRole = UserManagement.FunctionalRoles[name] };
            Assert.Null(UserManagement.GetSiteMapByUser(user, false).DocumentElement);
            FunctionRole.Subcategory menu = new FunctionRole.Subcategory { Name = name, Parent = UserManagement.FunctionalRoleCategories["Input"] };
            Assert.True(UserManagement.AddSubcategory(menu, ref message), message);
            // One visible mask in a new subcategory gives the admin role's site map content.
            Database.Execute("INSERT INTO [mask] ([mask name], [fk subcategory id], [hidden]) VALUES ('Sources', " + menu.ID + ", 0)");
            // A login with an apostrophe, an ampersand and double quotes must come back unchanged
            // from the UserLogin attribute of the XML.
            user = new UserData { Login = "O'Brien & \"Co\"", FunctionalRole = UserManagement.GetUserData("admin").FunctionalRole };
            Assert.Equal(user.Login, UserManagement.GetSiteMapByUser(user, false).DocumentElement.GetAttribute("UserLogin"));
        }

        [Fact]
        public void ContextVisibleNameAndDelete()
        {
            string name = Database.Unique("context ");
            Database.Execute("INSERT INTO [context] ([context name]) VALUES ('" + name + "')");
            UserManagement.UpdateContextVisibleName(name, "Shown");
            // The visible name is read back with a direct query on the context table.
            Assert.Equal("Shown", Database.Scalar("SELECT [context visible name] FROM [context] WHERE [context name] = '" + name + "'"));
            UserManagement.DeleteContext(name);
            // DeleteContext removes the row by its name.
            Assert.Equal(0, Database.Scalar("SELECT COUNT(*) FROM [context] WHERE [context name] = '" + name + "'"));
        }
    }
}
