/*
 * Reads and writes user accounts, account requests, data roles, functional roles with their
 * restrictions, subcategories, masks, regions, districts, facilities and a per-role site map in
 * SQL Server, each method opening its own connection and running one named stored procedure. The
 * static constructor runs once, before any member is used, and fills shared static lookup
 * dictionaries on UserData and FunctionRole. It also checks that the user types, user statuses,
 * validation types and functional role types in the database match their enums, so a mismatch
 * stops the whole class from loading. Read methods build a new Dictionary on every call, turning
 * each reader row into a domain object keyed by its name, and some load nested data with one more
 * query per row. Most write methods catch every exception, return false and pass the exception
 * text back through a ref message; the read methods and the two context methods let exceptions
 * propagate.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections.Generic;
using System.Data.SqlClient;
using SOLLAVIA.Common;
using SOLLAVIA.Common.UserManagement;

namespace SOLLAVIA.DataAccessLayer
{
    /// <summary>
    /// Holds no instance state: every member is static, and the only shared state is the set of
    /// lookup dictionaries the static constructor stores on UserData and FunctionRole.
    /// </summary>
    public class UserManagement
    {
        /// <summary>
        /// Runs once, on the first use of any static member, and its order matters: the validation
        /// types must be stored before the loop at the end builds the reverse name map from them.
        /// If any loader throws, the type initializer fails and every later use of UserManagement
        /// throws TypeInitializationException.
        /// </summary>
        static UserManagement()
        {
            // Loaded here once; the UserTypes property below returns this stored dictionary
            // instead of querying again, so it does not reflect database changes made after
            // start-up.
            UserData.UserTypes = GetUserTypes();
            // Stored for other code, but IsActiveUser calls GetUserStatuses directly and so
            // queries the statuses again on each call instead of reading this copy.
            UserData.UserStatuses = GetUserStatuses();
            
            FunctionRole.ValidationTypesDictionary = GetFunctionRoleValidationTypes();
            // Created empty here and filled by the loop below; it maps each validation type's
            // visible name back to its enum value.
            FunctionRole.ValidationTypeNamesDictionary = new Dictionary<string, FunctionRole.ValidationType>();
            // AddFunctionRole reads this dictionary with FunctionRole.DefaltType to find the
            // database ID for every new role.
            FunctionRole.FunctionRoleTypesDictionary = GetFunctionRoleTypes();
            
            // Inverts the map just loaded, for example visible name to ValidationType. If two
            // validation types shared a visible name, Add would throw ArgumentException and the
            // type initializer would fail.
            foreach (KeyValuePair<FunctionRole.ValidationType, FunctionRole.ValidationTypeData> val in FunctionRole.ValidationTypesDictionary)
                FunctionRole.ValidationTypeNamesDictionary.Add(val.Value.VisibleName, val.Key);
        }
        /// <summary>
        /// Returns the dictionary loaded by the static constructor, the same instance on every
        /// call, so a change a caller makes to it is seen by every later caller.
        /// </summary>
        public static Dictionary<string, UserTypeData> UserTypes 
        {
            get { return UserData.UserTypes; }
        }

        /// <summary>
        /// Runs usp_GetUsers on every read, so reading this property twice costs two round trips
        /// and gives two separate dictionaries. Entries are keyed by Login, and unlike GetUserData
        /// they carry no AccountRequest or IsActive value.
        /// </summary>
        public static Dictionary<string, UserData> Users
        {
            get 
            {
                return GetUsers();
            }
        }

        /// <summary>
        /// Like Users, queries anew on each read, here through usp_GetValidators, and keys each row
        /// by Login.
        /// </summary>
        public static Dictionary<string, UserData> Validators
        {
            get
            {
                return GetValidators();
            }
        }

        public static Dictionary<string, FunctionRole> FunctionalRoles
        {
            get
            {
                return GetFunctionalRoles(false);
            }
        }

        public static Dictionary<string, FunctionRole> PredefinedFunctionalRoles
        {
            get
            {
                return GetFunctionalRoles(true);
            }
        }
        /// <summary>
        /// Queries usp_GetCategories on each read and keys categories by Name.
        /// </summary>
        public static Dictionary<string, FunctionRole.Category> FunctionalRoleCategories
        {
            get
            {
                return GetFunctionalRoleCategories();
            }
        }

        /// <summary>
        /// Each data role in the result also loads its restrictions, so N data roles cost 1 + N
        /// queries per read.
        /// </summary>
        public static Dictionary<string, DataRole> DataRoles
        {
            get 
            {
                return GetDataRoles();
            }
        }

        /// <summary>
        /// Queries usp_GetRegions on each read and keys regions by Name.
        /// </summary>
        public static Dictionary<string, Region> Regions
        {
            get 
            {
                return GetRegions();
            }
        }

        /// <summary>
        /// Queries usp_GetFacilities on each read and keys facilities by Name.
        /// </summary>
        public static Dictionary<string, Facility> Facilities
        {
            get 
            {
                return GetFacilities();
            }
        }

        /// <summary>
        /// Throws a plain Exception naming the user when no row is found; UserExists answers the
        /// same question with a bool. Both go through GetUserDataByName, which also loads the open
        /// account request and works out IsActive.
        /// </summary>
        public static UserData GetUserData(string userName)
        {
            UserData user = GetUserDataByName(userName);
            if (user == null)
                throw new Exception("User " + userName + " not found");
            return user;
        }

        /// <summary>
        /// Performs the full user load, including the account request and status queries, only to
        /// test the result for null.
        /// </summary>
        public static bool UserExists(string userName)
        {
            return (null != GetUserDataByName(userName));
        }

        /// <summary>
        /// Sends only the user's ID. Any failure, whether opening the connection or running the
        /// procedure, is swallowed and reported as false with no message.
        /// </summary>
        public static bool LoginUser(UserData userData)
        {
            try
            {
                
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_LoginUser", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@UserID", userData.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false on any exception and gives no message, like LoginUser.
        /// </summary>
        public static bool LogoutUser(UserData userData, bool isLoggOffClick)
        {
            try
            {

                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_LogoutUser", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@UserID", userData.ID);
                        // @IsLoggOffClick is added only when the flag is true, with the value 1;
                        // when it is false the parameter is left out and the procedure's own
                        // default applies.
                        if (isLoggOffClick)
                            DataAccessUtilities.AddParameter(cmd, "@IsLoggOffClick", 1);

                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Type and StatusData are read without a null check here, unlike in AddUser. A null in
        /// either throws inside the try, so the method returns false with that exception's text as
        /// the message.
        /// </summary>
        public static bool AddAccountRequest(UserData userData, ref string returnMessage)
        {
            try
            {
                
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddAccountRequest", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@UserName", userData.Login);
                        DataAccessUtilities.AddParameter(cmd, "@Password", userData.Password);
                        DataAccessUtilities.AddParameter(cmd, "@CompleteName", userData.CompleteName);
                        DataAccessUtilities.AddParameter(cmd, "@Email", userData.Email);
                        DataAccessUtilities.AddParameter(cmd, "@UserTypeID", userData.Type.ID);
                        // An absent functional role is sent as an explicit null, so the procedure
                        // always receives @FunctionalRoleID.
                        if (userData.FunctionalRole != null)
                            DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", userData.FunctionalRole.ID);
                        else
                            DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", null);
                        DataAccessUtilities.AddParameter(cmd, "@UserStatusID", userData.StatusData.ID);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine1", userData.AddressLine1);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine2", userData.AddressLine2);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine3", userData.AddressLine3);
                        DataAccessUtilities.AddParameter(cmd, "@City", userData.City);
                        DataAccessUtilities.AddParameter(cmd, "@PostCode", userData.PostCode);
                        DataAccessUtilities.AddParameter(cmd, "@Comment", userData.AccountRequestComment);

                        cmd.ExecuteNonQuery();
                    }
                }
                // The message is set only after ExecuteNonQuery returns, so a caller sees this
                // text only when the procedure ran without error.
                returnMessage = Messages.ACCOUNT_REQUEST_SAVED_MESSAGE;
                return true;
            }
            catch (Exception ex)
            {
                // Joins the exception text and an HTML line break, so the message is meant for a
                // web page. The same suffix is added whatever the exception's source, including
                // exceptions raised in this method before the procedure runs.
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }

        }

        public static bool ReleaseAccountRequest(UserData userData, ref string returnMessage)
        {
            try
            {
                
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_ReleaseAccountRequest", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@MessageID", userData.AccountRequest.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                // Reuses the same saved message as AddAccountRequest, so callers cannot tell a
                // release from a new request by this text.
                returnMessage = Messages.ACCOUNT_REQUEST_SAVED_MESSAGE;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }

        }

        public static bool RejectAccountRequest(UserData userData, ref string returnMessage)
        {
            try
            {

                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_RejectAccountRequest", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@MessageID", userData.AccountRequest.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.ACCOUNT_REQUEST_SAVED_MESSAGE;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }

        }

        /// <summary>
        /// Inserts a user and writes the new database ID back into userData.ID. Missing optional
        /// values are left out rather than sent as null: user type, data role, functional role and
        /// facility. On success returnMessage is left as the caller passed it.
        /// </summary>
        public static bool AddUser(UserData userData, ref string returnMessage)
        {
            try
            {
                
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddUser", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        // @UserID is an output parameter seeded with the current ID, and the
                        // procedure's value is read back after execution.
                        DataAccessUtilities.AddParameter(cmd, "@UserID", userData.ID, ParameterDirection.Output);
                        DataAccessUtilities.AddParameter(cmd, "@UserName", userData.Login);
                        DataAccessUtilities.AddParameter(cmd, "@Password", userData.Password);
                        DataAccessUtilities.AddParameter(cmd, "@CompleteName", userData.CompleteName);
                        DataAccessUtilities.AddParameter(cmd, "@Email", userData.Email);
                        if (userData.Type != null)
                            DataAccessUtilities.AddParameter(cmd, "@UserTypeID", userData.Type.ID);
                        DataAccessUtilities.AddParameter(cmd, "@UserStatusID", userData.StatusData.ID);
                        // A data role is sent only when DataRoleSpecified is set and the object is
                        // present; either alone is not enough. The facility below follows the same
                        // rule with FacilitySpecified.
                        if (userData.DataRoleSpecified && userData.DataRole != null)
                            DataAccessUtilities.AddParameter(cmd, "@DataRoleID", userData.DataRole.ID);
                        if (userData.FunctionalRole != null)
                            DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", userData.FunctionalRole.ID);
                        if (userData.FacilitySpecified && userData.Facility != null)
                            DataAccessUtilities.AddParameter(cmd, "@FacilityID", userData.Facility.ID);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine1", userData.AddressLine1);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine2", userData.AddressLine2);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine3", userData.AddressLine3);
                        DataAccessUtilities.AddParameter(cmd, "@City", userData.City);
                        DataAccessUtilities.AddParameter(cmd, "@PostCode", userData.PostCode);

                        cmd.ExecuteNonQuery();
                        // Reads the output value as text and parses it; for example an output of
                        // 42 makes userData.ID 42. A value that does not parse as an int throws
                        // FormatException, which the catch turns into false after the procedure
                        // has already run.
                        userData.ID = int.Parse(cmd.Parameters["@UserID"].Value.ToString());
                    }
                }
                // Unlike the account-request methods, success sets no message.
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }

        }

        /// <summary>
        /// Unlike AddUser, a missing type, data role or facility is sent as an explicit null, and
        /// the DataRoleSpecified and FacilitySpecified flags are not consulted. As a result, saving
        /// a user with no DataRole or Facility passes null for that column.
        /// </summary>
        public static bool ModifyUser(UserData userData, ref string returnMessage)
        {
            try
            {
                
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_UpdateUser", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@UserID", userData.ID);
                        DataAccessUtilities.AddParameter(cmd, "@UserName", userData.Login);
                        DataAccessUtilities.AddParameter(cmd, "@Password", userData.Password);
                        DataAccessUtilities.AddParameter(cmd, "@CompleteName", userData.CompleteName);
                        DataAccessUtilities.AddParameter(cmd, "@Email", userData.Email);
                        if (userData.Type != null)
                            DataAccessUtilities.AddParameter(cmd, "@UserTypeID", userData.Type.ID);
                        else
                            DataAccessUtilities.AddParameter(cmd, "@UserTypeID", null);
                        DataAccessUtilities.AddParameter(cmd, "@UserStatusID", userData.StatusData.ID);
                        if (userData.DataRole != null)
                            DataAccessUtilities.AddParameter(cmd, "@DataRoleID", userData.DataRole.ID);
                        else
                            DataAccessUtilities.AddParameter(cmd, "@DataRoleID", null);

                        // The functional role is read without a null check, so a user with no
                        // FunctionalRole ends in the catch and the method returns false.
                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", userData.FunctionalRole.ID);
                        if (userData.Facility != null)
                            DataAccessUtilities.AddParameter(cmd, "@FacilityID", userData.Facility.ID);
                        else
                            DataAccessUtilities.AddParameter(cmd, "@FacilityID", null);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine1", userData.AddressLine1);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine2", userData.AddressLine2);
                        DataAccessUtilities.AddParameter(cmd, "@AddressLine3", userData.AddressLine3);
                        DataAccessUtilities.AddParameter(cmd, "@City", userData.City);
                        DataAccessUtilities.AddParameter(cmd, "@PostCode", userData.PostCode);

                        cmd.ExecuteNonQuery();
                    }
                }
                // Success sets no message, as in AddUser.
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }

        }

        /// <summary>
        /// Sends only the name. The new role's ID is not read back, so a caller needs to reload
        /// DataRoles to get a DataRole object for it.
        /// </summary>
        public static bool AddDataRole(string dataRoleName, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddDataRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@DataRoleName", dataRoleName);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.DATA_ROLE_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Updates the name of the row identified by dataRole.ID; the restrictions are not touched
        /// and have their own methods.
        /// </summary>
        public static bool SaveDataRole(DataRole dataRole, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_UpdateDataRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@DataRoleID", dataRole.ID);
                        DataAccessUtilities.AddParameter(cmd, "@DataRoleName", dataRole.Name);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.DATA_ROLE_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Deletes by ID only; the restrictions held in the DataRole object are not touched.
        /// </summary>
        public static bool RemoveDataRole(DataRole dataRole, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_DeleteDataRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@DataRoleID", dataRole.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.DATA_ROLE_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        public static bool AddDataRoleAttribute(DataRole dataRole, DataRoleAttribute dataRoleAttribute, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddDataRoleRestriction", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@DataRoleID", dataRole.ID);
                        if (dataRoleAttribute.Region.ID == 0)
                            DataAccessUtilities.AddParameter(cmd, "@RegionID", null);
                        else
                            DataAccessUtilities.AddParameter(cmd, "@RegionID", dataRoleAttribute.Region.ID);
                        if (dataRoleAttribute.District.ID == 0)
                            DataAccessUtilities.AddParameter(cmd, "@DistrictID", null);
                        else
                            DataAccessUtilities.AddParameter(cmd, "@DistrictID", dataRoleAttribute.District.ID);
                        DataAccessUtilities.AddParameter(cmd, "@FacilityID", dataRoleAttribute.Facility.ID);
                        cmd.ExecuteNonQuery();
                    }
                }
                // The in-memory role is updated only after the procedure succeeds, using the same
                // ToString key that GetDataRoleAttributes uses, so it matches a fresh load.
                // Assigning through the indexer replaces an entry with an equal key instead of
                // throwing.
                dataRole.Attributes[dataRoleAttribute.ToString()] = dataRoleAttribute;
                returnMessage = Messages.DATA_ROLE_ATTRIBUTE_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Sends the same ID-0-to-null mapping as AddDataRoleAttribute, so the procedure receives
        /// the same values that identified the row when it was added.
        /// </summary>
        public static bool RemoveDataRoleAttribute(DataRole dataRole, DataRoleAttribute dataRoleAttribute, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_DeleteDataRoleRestriction", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@DataRoleID", dataRole.ID);

                        if (dataRoleAttribute.Region.ID == 0)
                            DataAccessUtilities.AddParameter(cmd, "@RegionID", null);
                        else
                            DataAccessUtilities.AddParameter(cmd, "@RegionID", dataRoleAttribute.Region.ID);
                        if (dataRoleAttribute.District.ID == 0)
                            DataAccessUtilities.AddParameter(cmd, "@DistrictID", null);
                        else
                            DataAccessUtilities.AddParameter(cmd, "@DistrictID", dataRoleAttribute.District.ID);
                        DataAccessUtilities.AddParameter(cmd, "@FacilityID", dataRoleAttribute.Facility.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                // Dictionary.Remove returns false without throwing when the key is absent, so a
                // restriction missing from the cached role is not an error here.
                dataRole.Attributes.Remove(dataRoleAttribute.ToString());
                returnMessage = Messages.DATA_ROLE_ATTRIBUTE_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Uses FunctionRole.DefaltValidation as the validation type.
        /// </summary>
        public static bool AddFunctionRole(string functionRoleName, ref string returnMessage)
        {
            return AddFunctionRole(functionRoleName, FunctionRole.DefaltValidation, ref returnMessage);
        }

        /// <summary>
        /// Resolves the validation type and FunctionRole.DefaltType to their database IDs through
        /// the dictionaries filled by the static constructor. The new role's ID is not read back.
        /// </summary>
        public static bool AddFunctionRole(string functionRoleName, FunctionRole.ValidationType validationType, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddFunctionalRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleName", functionRoleName);
                        // The loader's count check ensures every named ValidationType value has an
                        // entry. A value cast from an undefined number would throw
                        // KeyNotFoundException here, which the catch turns into false.
                        DataAccessUtilities.AddParameter(cmd, "@ValidationTypeID", FunctionRole.ValidationTypesDictionary[validationType].ID);
                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleTypeID", FunctionRole.FunctionRoleTypesDictionary[FunctionRole.DefaltType].ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.FUNCTION_ROLE_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Sends the name and the ID from ValidationData; the role type and the restrictions are
        /// not sent, so they stay as stored.
        /// </summary>
        public static bool SaveFunctionRole(FunctionRole functionRole, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_UpdateFunctionalRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);
                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleName", functionRole.Name);
                        DataAccessUtilities.AddParameter(cmd, "@ValidationTypeID", functionRole.ValidationData.ID);
                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.FUNCTION_ROLE_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Deletes by ID only; attributes and user-type links held in the object are left
        /// unchanged.
        /// </summary>
        public static bool RemoveFunctionRole(FunctionRole functionRole, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_DeleteFunctionalRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.FUNCTION_ROLE_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Sends the four access flags and the category, subcategory and mask IDs; Category,
        /// Subcategory and Mask must all be non-null objects.
        /// </summary>
        public static bool AddFunctionRoleAttribute(FunctionRole functionRole, FunctionRoleAttribute functionRoleAttribute, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddFunctionalRoleRestriction", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);

                        DataAccessUtilities.AddParameter(cmd, "@ViewAccess", functionRoleAttribute.AccessView);
                        DataAccessUtilities.AddParameter(cmd, "@AddAccess", functionRoleAttribute.AccessAdd);
                        DataAccessUtilities.AddParameter(cmd, "@EditAccess", functionRoleAttribute.AccessEdit);
                        DataAccessUtilities.AddParameter(cmd, "@DeleteAccess", functionRoleAttribute.AccessDelete);

                        DataAccessUtilities.AddParameter(cmd, "@CategoryID", functionRoleAttribute.Category.ID);
                        DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", functionRoleAttribute.Subcategory.ID);
                        DataAccessUtilities.AddParameter(cmd, "@MaskID", functionRoleAttribute.Mask.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                // As with data roles, the cached attribute is stored under its ToString key only
                // after the procedure succeeds, replacing any entry with an equal key.
                functionRole.Attributes[functionRoleAttribute.ToString()] = functionRoleAttribute;
                returnMessage = Messages.FUNCTION_ROLE_ATTRIBUTE_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// The restriction row is identified by role, category, subcategory and mask alone; the
        /// access flags are not sent, so they play no part in the delete.
        /// </summary>
        public static bool RemoveFunctionRoleAttribute(FunctionRole functionRole, FunctionRoleAttribute functionRoleAttribute, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_DeleteFunctionalRoleRestriction", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);

                        DataAccessUtilities.AddParameter(cmd, "@CategoryID", functionRoleAttribute.Category.ID);
                        DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", functionRoleAttribute.Subcategory.ID);
                        DataAccessUtilities.AddParameter(cmd, "@MaskID", functionRoleAttribute.Mask.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                // Removing a key that is not present returns false quietly, so an out-of-date
                // cached role does not cause an error.
                functionRole.Attributes.Remove(functionRoleAttribute.ToString());
                returnMessage = Messages.FUNCTION_ROLE_ATTRIBUTE_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Links a user type to a functional role. Unlike the attribute methods, it does not update
        /// the role object's UserTypes dictionary, so the link shows only after the roles are
        /// reloaded.
        /// </summary>
        public static bool AddUserType(FunctionRole functionRole, UserTypeData userType, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddUserTypeFunctionalRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);
                        DataAccessUtilities.AddParameter(cmd, "@UserTypeID", userType.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.USER_TYPE_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Does not call ValidateRemoveUserTypeFromFunctionRole; that check is a separate call, and
        /// this method runs the delete procedure directly.
        /// </summary>
        public static bool RemoveUserType(FunctionRole functionRole, UserTypeData userType, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_DeleteUserTypeFunctionalRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);
                        DataAccessUtilities.AddParameter(cmd, "@UserTypeID", userType.ID);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.USER_TYPE_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Asks the database whether the link may be removed. An output of 0 gives false with a
        /// can-not-be-removed message, and any other integer gives true with returnMessage left
        /// unchanged. Exceptions, including an output that does not parse as an int, also give
        /// false, with the server-error text.
        /// </summary>
        public static bool ValidateRemoveUserTypeFromFunctionRole(FunctionRole functionRole, UserTypeData userType, ref string returnMessage)
        {
            try
            {
                bool success = true;

                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_ValidateDeleteUserTypeFunctionalRole", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);
                        DataAccessUtilities.AddParameter(cmd, "@UserTypeID", userType.ID);
                        // The output parameter is seeded with true; only the value the procedure
                        // writes back is used to decide the result.
                        DataAccessUtilities.AddParameter(cmd, "@Success", success, ParameterDirection.Output);

                        cmd.ExecuteNonQuery();

                        // For example, if the procedure sets @Success to 0, the text "0" parses to
                        // 0 and the method returns false.
                        int returnCode = int.Parse(cmd.Parameters["@Success"].Value.ToString());
                        if (returnCode == 0)
                        {
                            returnMessage = Messages.USER_TYPE_CAN_NOT_BE_REMOVED;
                            success = false;
                        }
                    }
                }
                return success;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }
        
        /// <summary>
        /// Keys districts by Name. Two rows with the same name would make Add throw
        /// ArgumentException, which propagates because this method has no catch. No rows gives an
        /// empty dictionary.
        /// </summary>
        public static Dictionary<string, District> GetDistrictsByRegion(Region region)
        {
            Dictionary<string, District> districts = new Dictionary<string, District>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetDistrictsByRegionID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@RegionID", region.ID);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {    
                        while (reader.Read())
                        {
                            District district = new District(reader);
                            districts.Add(district.Name, district);
                        }
                    } 
                }
            }

            return districts;
        }

        public static Dictionary<string, Facility> GetFacilitiesByRegionAndDistrict(Region region, District district)
        {
            Dictionary<string, Facility> facilities = new Dictionary<string, Facility>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetFacilitiesByRegionIDandDistrictID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (region.ID == 0)
                        DataAccessUtilities.AddParameter(cmd, "@RegionID", null);
                    else
                        DataAccessUtilities.AddParameter(cmd, "@RegionID", region.ID);
                    if (district.ID == 0)
                        DataAccessUtilities.AddParameter(cmd, "@DistrictID", null);
                    else
                        DataAccessUtilities.AddParameter(cmd, "@DistrictID", district.ID);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Facility facility = new Facility(reader);
                            facilities.Add(facility.Name, facility);
                        }
                    }
                }
            }

            return facilities;
        }

        /// <summary>
        /// Takes no parameters and keys categories by Name; a duplicate name propagates as
        /// ArgumentException.
        /// </summary>
        public static Dictionary<string, FunctionRole.Category> GetAllowCustomizationCategories()
        {
            Dictionary<string, FunctionRole.Category> categories = new Dictionary<string, FunctionRole.Category>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetAllowCustomizationCategories", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FunctionRole.Category category = new FunctionRole.Category(reader);
                            categories.Add(category.Name, category);
                        }
                    }
                }
            }

            return categories;
        }

        /// <summary>
        /// Equivalent to calling the full overload with withAll true and both show flags false.
        /// </summary>
        public static Dictionary<string, FunctionRole.Subcategory> GetFunctionalRoleSubcategories(FunctionRole.Category category)
        {
            return GetFunctionalRoleSubcategories(category,true);
        }

        /// <summary>
        /// Passes false for both showProtectors and showEvaluators.
        /// </summary>
        public static Dictionary<string, FunctionRole.Subcategory> GetFunctionalRoleSubcategories(FunctionRole.Category category, bool withAll)
        {
            return GetFunctionalRoleSubcategories(category, withAll, false,false);
        }

        public static Dictionary<string, FunctionRole.Subcategory> GetFunctionalRoleSubcategories(FunctionRole.Category category, bool withAll, bool showProtectors,bool showEvaluators)
        {
            Dictionary<string, FunctionRole.Subcategory> subcategories = new Dictionary<string, FunctionRole.Subcategory>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetSubcategoriesByCategoryID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@CategoryID", category.ID);
                    if (!withAll)
                        DataAccessUtilities.AddParameter(cmd, "@WithAll", 0);
                    if (showProtectors)
                        DataAccessUtilities.AddParameter(cmd, "@ShowProtectors", 1);
                    if (showEvaluators)
                        DataAccessUtilities.AddParameter(cmd, "@ShowEvaluators", 1);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FunctionRole.Subcategory subcategory = new FunctionRole.Subcategory(reader);
                            subcategories.Add(subcategory.Name, subcategory);
                        }
                    }
                }
            }

            return subcategories;
        }

        public static Dictionary<string, Mask> GetMasks(FunctionRole.Category category, FunctionRole.Subcategory subcategory)
        {
            Dictionary<string, Mask> masks = new Dictionary<string, Mask>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetMasksByCategoryIDandSubcategoryID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@CategoryID", category.ID);
                    DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", subcategory.ID);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Mask mask = new Mask(reader);
                            masks.Add(mask.Name, mask);
                        }
                    }
                }
            }

            return masks;
        }

        public static Dictionary<string, Mask> GetMasksWithoutAll(FunctionRole.Category category, FunctionRole.Subcategory subcategory, bool withHidden)
        {
            Dictionary<string, Mask> masks = new Dictionary<string, Mask>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetMasksByCategoryIDandSubcategoryID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@CategoryID", category.ID);
                    DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", (subcategory == null) ? -1 : subcategory.ID);
                    DataAccessUtilities.AddParameter(cmd, "@WithAll", 0);

                    if (withHidden)
                        DataAccessUtilities.AddParameter(cmd, "@WithHidden", 1);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Mask mask = new Mask(reader);
                            masks.Add(mask.Name, mask);
                        }
                    }
                }
            }

            return masks;
        }

        public static Dictionary<string, Mask> GetMasksWithoutAll(FunctionRole.Category category, FunctionRole.Subcategory subcategory, SOLLAVIA.Common.DynamicMaskManagement.DynamicMask.DynamicMaskTypeData dynamicMaskType)
        {
            Dictionary<string, Mask> masks = new Dictionary<string, Mask>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetMasksByCategoryIDandSubcategoryID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@CategoryID", category.ID);
                    DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", subcategory.ID);
                    DataAccessUtilities.AddParameter(cmd, "@DynamicMaskTypeID", dynamicMaskType.ID);
                    DataAccessUtilities.AddParameter(cmd, "@WithAll", 0);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Mask mask = new Mask(reader);
                            masks.Add(mask.Name, mask);
                        }
                    }
                }
            }

            return masks;
        }
        /// <summary>
        /// Builds an XmlDocument from the site-map XML the procedure returns for the user's
        /// functional role, so user.FunctionalRole must be set. When the procedure returns no rows,
        /// the empty document is returned with no root element. Malformed XML makes LoadXml throw,
        /// and the exception propagates.
        /// </summary>
        public static XmlDocument GetSiteMapByUser(UserData user, bool designMode)
        {
            XmlDocument siteMapXML = new XmlDocument();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetSiteMapByFunctionalRoleID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", user.FunctionalRole.ID);
                    // In design mode @Hidden is added with a null value; otherwise it is omitted
                    // and the procedure's default applies.
                    if (designMode)
                    {
                        DataAccessUtilities.AddParameter(cmd, "@Hidden", null);
                    }
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first row is read. HasRows reports whether the result set has
                        // any row, independent of Read, so testing it after Read still works for
                        // an empty result.
                        reader.Read();
                        if (reader.HasRows)
                        {
                            // The procedure's column 0 must be an XML fragment of child elements.
                            // It is wrapped in a SiteMap root carrying the login and role name,
                            // escaped as XML attribute values.
                            siteMapXML.LoadXml(String.Format("<SiteMap UserLogin=\"{0}\" FunctionalRole=\"{1}\">",
                                System.Security.SecurityElement.Escape(user.Login),
                                System.Security.SecurityElement.Escape(user.FunctionalRole.Name)) + reader[0].ToString() + "</SiteMap>");
                        }
                    }
                }
            }

            return siteMapXML;
        }

        /// <summary>
        /// Returns the three IDs as strings taken from the first matching row. When no row matches,
        /// all three are set to null.
        /// </summary>
        public static void GetMaskByReference(string reference, out string CategoryID, out string SubcategoryID, out string MaskID)
        {
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetMaskByReference", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@Reference", reference);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        reader.Read();
                        if (reader.HasRows)
                        {
                            // The column names include spaces and mixed case; they must match the
                            // procedure's result set exactly, or the indexer throws
                            // IndexOutOfRangeException.
                            MaskID = reader["PK Mask ID"].ToString();
                            SubcategoryID = reader["PK Subcategory ID"].ToString();
                            CategoryID = reader["PK category ID"].ToString();
                            // Returning inside the using blocks still disposes the reader, command
                            // and connection. The null assignments below are reached only when no
                            // row was found, and they satisfy the rule that every out parameter
                            // must be assigned.
                            return;
                        }
                    }
                }
            }

            MaskID = null;
            SubcategoryID = null;
            CategoryID = null;
        }

        /// <summary>
        /// Returns null when no facility has this ID; only the first row is used.
        /// </summary>
        public static Facility GetFacilityByID(int facilityID)
        {
            Facility facility = null;

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetFacilityByID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@FacilityID", facilityID);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        reader.Read();
                        if (reader.HasRows)
                        {
                            facility = new Facility(reader);
                        }
                    }
                }
            }

            return facility;
        }

        /// <summary>
        /// Same pattern as GetFacilityByID: the first row or null.
        /// </summary>
        public static Department GetDepartmentByID(int departmentID)
        {
            Department department = null;

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetDepartmentByID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@DepartmentID", departmentID);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        reader.Read();
                        if (reader.HasRows)
                        {
                            department = new Department(reader);
                        }
                    }
                }
            }

            return department;
        }

        /// <summary>
        /// Loads each role's attributes but, unlike GetFunctionalRoles, not its UserTypes. Every
        /// row opens another connection for the attributes while this reader stays open, so two
        /// connections are in use at once.
        /// </summary>
        public static Dictionary<string, FunctionRole> GetFunctionalRolesByUserType(UserTypeData userTypeData)
        {
            Dictionary<string, FunctionRole> functionalRoles = new Dictionary<string, FunctionRole>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetFunctionalRolesByUserTypeID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@UserTypeID", userTypeData.ID);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FunctionRole functionalRole = new FunctionRole(reader);
                            functionalRole.Attributes = GetFunctionRoleAttributes(functionalRole);
                            functionalRoles.Add(functionalRole.Name, functionalRole);
                        }
                    }
                }
            }

            return functionalRoles;
        }

        public static bool AddSubcategory(FunctionRole.Subcategory subcategory, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_AddSubcategory", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", subcategory.ID, ParameterDirection.Output);
                        DataAccessUtilities.AddParameter(cmd, "@SubcategoryName", subcategory.Name);
                        DataAccessUtilities.AddParameter(cmd, "@CustomSubcategory", subcategory.CustomSubcategory);
                        DataAccessUtilities.AddParameter(cmd, "@CategoryID", subcategory.Parent.ID);
                        DataAccessUtilities.AddParameter(cmd, "@ImageIndex", subcategory.ImageIndex);

                        cmd.ExecuteNonQuery();
                        // A value that does not parse as an int throws FormatException, which the
                        // catch turns into false after the insert has already run.
                        subcategory.ID = int.Parse(cmd.Parameters["@SubcategoryID"].Value.ToString());
                    }
                }
                returnMessage = Messages.SUBCATEGORY_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }

        }

        /// <summary>
        /// Takes a bare ID rather than a Subcategory object, so no cached object is changed.
        /// </summary>
        public static bool RemoveSubcategory(int subcategoryID, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_DeleteSubcategory", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", subcategoryID);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.SUBCATEGORY_REMOVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Sends only the name and image index. CustomSubcategory, the parent category and the
        /// order are not updated here; the order goes through SaveSubcategoryOrder.
        /// </summary>
        public static bool SaveSubcategory(FunctionRole.Subcategory subcategory, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_UpdateSubcategory", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", subcategory.ID);
                        DataAccessUtilities.AddParameter(cmd, "@SubcategoryName", subcategory.Name);
                        DataAccessUtilities.AddParameter(cmd, "@ImageIndex", subcategory.ImageIndex);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.SUBCATEGORY_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Writes only the Order value, and reports the same saved message as SaveSubcategory.
        /// </summary>
        public static bool SaveSubcategoryOrder(FunctionRole.Subcategory subcategory, ref string returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_UpdateSubcategory_Order", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        DataAccessUtilities.AddParameter(cmd, "@SubcategoryID", subcategory.ID);
                        DataAccessUtilities.AddParameter(cmd, "@Order", subcategory.Order);

                        cmd.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.SUBCATEGORY_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Has no try/catch and no result, so any database error reaches the caller as an
        /// exception.
        /// </summary>
        public static void UpdateContextVisibleName(string contextName, string contextVisibleName)
        {
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_UpdateContextVisibleName", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@ContextName", contextName);
                    DataAccessUtilities.AddParameter(cmd, "@ContextVisibleName", contextVisibleName);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Like UpdateContextVisibleName, lets exceptions propagate.
        /// </summary>
        public static void DeleteContext(string contextName)
        {
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_DeleteContext", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@ContextName", contextName);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static Dictionary<string, string> GetUserStatusesHistoryByUser(UserData user)
        {
            // History entries are keyed by the "Status Date" text; changes within the same second
            // get a running number after it. A Dictionary does not promise to enumerate in
            // insertion order, which IsActiveUser relies on.
            Dictionary<string, string> statusesHistory = new Dictionary<string, string>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetUserStatusesHistoryByUserID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    DataAccessUtilities.AddParameter(cmd, "@UserID", user.ID);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // For example, three rows that share the date text D get the keys D, D
                            // (2) and D (3), and a fourth would get D (4).
                            string date = reader["Status Date"].ToString(), key = date;
                            for (int n = 2; statusesHistory.ContainsKey(key); n++)
                                key = date + " (" + n + ")";
                            // The value is the status's visible name; IsActiveUser maps it back to
                            // a UserStatus through the names from GetUserStatuses.
                            statusesHistory.Add(key, reader["User Status Visible Name"].ToString());
                        }
                    }
                }
            }

            return statusesHistory;
        }

        /// <summary>
        /// Only the first row is used, and null is returned when none is found. For a found user,
        /// two more lookups follow, each opening its own connection while this reader is still
        /// open.
        /// </summary>
        private static UserData GetUserDataByName(string userName)
        {
            UserData user = null;

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetUserByUserName", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@UserName", userName);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        reader.Read();
                        if (reader.HasRows)
                        {
                            user = new UserData(reader);
                            // The open account request comes from MessageManagement;
                            // ReleaseAccountRequest and RejectAccountRequest depend on it being
                            // set.
                            user.AccountRequest = MessageManagement.GetOpenAccountRequest(user);
                            // This runs GetUserStatuses and the status history, two more queries
                            // for every user loaded by name.
                            user.IsActive = IsActiveUser(user);
                        }
                    }
                }
            }

            return user;
        }

        /// <summary>
        /// Builds a map from visible name to UserStatus through a fresh GetUserStatuses call, so
        /// every call queries the status table again and repeats the enum checks. A history entry
        /// whose name is not in that map throws KeyNotFoundException, which propagates.
        /// </summary>
        public static bool IsActiveUser(UserData user)
        {
            Dictionary<string, UserData.UserStatus> statusNames = new Dictionary<string, UserData.UserStatus>();
            // Adding by VisibleName means two statuses with the same visible name would throw
            // ArgumentException here.
            foreach (KeyValuePair<UserData.UserStatus, UserStatusData> status in UserManagement.GetUserStatuses())
                statusNames.Add(status.Value.VisibleName, status.Key);

            // Walks the status history in the order the procedure returns it and stops at the
            // first Active, NotActive (rejected) or Locked (released) entry. Any other status is skipped, and a history
            // with none of these three yields false, as does an empty history.
            foreach (KeyValuePair<string, string> status in UserManagement.GetUserStatusesHistoryByUser(user))
            {
                if (statusNames[status.Value] == UserData.UserStatus.Active)
                    return true;
                if (statusNames[status.Value] == UserData.UserStatus.NotActive)
                    return false;
                if (statusNames[status.Value] == UserData.UserStatus.Locked)
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Keys users by Login; a duplicate login in the result would make Add throw
        /// ArgumentException.
        /// </summary>
        private static Dictionary<string, UserData> GetUsers()
        {
            Dictionary<string, UserData> users = new Dictionary<string, UserData>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetUsers", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            UserData user = new UserData(reader);
                            users.Add(user.Login, user);
                        }
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Loads rows through the UserData reader constructor, as GetUsers does, and keys them by
        /// Login.
        /// </summary>
        private static Dictionary<string, UserData> GetValidators()
        {
            Dictionary<string, UserData> validators = new Dictionary<string, UserData>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetValidators", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            UserData user = new UserData(reader);
                            validators.Add(user.Login, user);
                        }
                    }
                }
            }
            return validators;
        }
        
        /// <summary>
        /// Each data role gets its restrictions through a separate query, opened while this reader
        /// is still open.
        /// </summary>
        private static Dictionary<string, DataRole> GetDataRoles()
        {
            Dictionary<string, DataRole> dataRoles = new Dictionary<string, DataRole>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetDataRoles", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            DataRole dataRole = new DataRole(reader);
                            // The attributes replace whatever the reader constructor left in
                            // Attributes.
                            dataRole.Attributes = GetDataRoleAttributes(dataRole);
                            dataRoles.Add(dataRole.Name, dataRole);
                        }
                    }
                }
            }

            return dataRoles;
        }

        /// <summary>
        /// Keys each restriction by its ToString text; AddDataRoleAttribute and
        /// RemoveDataRoleAttribute use the same key, which keeps the cached role consistent with a
        /// reload.
        /// </summary>
        private static Dictionary<string, DataRoleAttribute> GetDataRoleAttributes(DataRole dataRole)
        {
            Dictionary<string, DataRoleAttribute> dataRoleAttributes = new Dictionary<string, DataRoleAttribute>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetDataRoleRestrictionsByDataRoleID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@DataRoleID", dataRole.ID);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            DataRoleAttribute dataRoleAttribute = new DataRoleAttribute(reader);
                            dataRoleAttributes.Add(dataRoleAttribute.ToString(), dataRoleAttribute);
                        }
                    }
                }
            }

            return dataRoleAttributes;
        }

        private static Dictionary<string, FunctionRole> GetFunctionalRoles(bool predefined)
        {
            Dictionary<string, FunctionRole> functionalRoles = new Dictionary<string, FunctionRole>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetFunctionalRoles", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@Predefined", predefined);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FunctionRole functionalRole = new FunctionRole(reader);
                            // Attributes are keyed by ToString, the same key
                            // AddFunctionRoleAttribute and RemoveFunctionRoleAttribute use on the
                            // cached role.
                            functionalRole.Attributes = GetFunctionRoleAttributes(functionalRole);
                            // GetFunctionalRolesByUserType skips this step, so only roles from
                            // this method carry their UserTypes.
                            functionalRole.UserTypes = GetUserTypesByFunctionRole(functionalRole);
                            functionalRoles.Add(functionalRole.Name, functionalRole);
                        }
                    }
                }
            }

            return functionalRoles;
        }

        /// <summary>
        /// Keys each restriction by ToString; two rows giving the same text would make Add throw
        /// ArgumentException.
        /// </summary>
        private static Dictionary<string, FunctionRoleAttribute> GetFunctionRoleAttributes(FunctionRole functionRole)
        {
            Dictionary<string, FunctionRoleAttribute> functionalRoleAttributes = new Dictionary<string, FunctionRoleAttribute>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetFunctionalRoleRestrictionsByFunctionalRoleID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FunctionRoleAttribute functionalRoleAttribute = new FunctionRoleAttribute(reader);
                            functionalRoleAttributes.Add(functionalRoleAttribute.ToString(), functionalRoleAttribute);
                        }
                    }
                }
            }

            return functionalRoleAttributes;
        }

        /// <summary>
        /// Keys the user types linked to one role by VisibleName, the same key the global UserTypes
        /// dictionary uses.
        /// </summary>
        private static Dictionary<string, UserTypeData> GetUserTypesByFunctionRole(FunctionRole functionRole)
        {
            Dictionary<string, UserTypeData> userTypes = new Dictionary<string, UserTypeData>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetUserTypesByFunctionalRoleID", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(cmd, "@FunctionalRoleID", functionRole.ID);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            UserTypeData userType = new UserTypeData(reader);
                            userTypes.Add(userType.VisibleName, userType);
                        }
                    }
                }
            }

            return userTypes;
        }

        /// <summary>
        /// Keys facilities by Name; the public Facilities property calls this on every read.
        /// </summary>
        private static Dictionary<string, Facility> GetFacilities()
        {
            Dictionary<string, Facility> facilities = new Dictionary<string, Facility>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetFacilities", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Facility facility = new Facility(reader);
                            facilities.Add(facility.Name, facility);
                        }
                    }
                }
            }
            return facilities;
        }

        /// <summary>
        /// Checks database and enum agreement in both directions. Each row's Type is read inside a
        /// try, and any failure is rethrown with the type's visible name. After the loop, the row
        /// count must equal the number of enum names; the check compares counts only.
        /// </summary>
        private static Dictionary<string, UserTypeData> GetUserTypes()
        {
            Dictionary<string, UserTypeData> userTypes = new Dictionary<string, UserTypeData>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetUserTypes", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            UserTypeData userType = new UserTypeData(reader);

                            // check user type exist in Enum
                            UserData.UserType enumType;
                            try {
                                // Reading Type is where the row is matched to the enum; the value
                                // itself is not kept, because the dictionary is keyed by visible
                                // name.
                                enumType = userType.Type;
                            }
                            catch {
                                throw new Exception("User type " + userType.VisibleName
                                    + " exists in DB but does not exist in Enum UserData.UserType."
                                    + " The running ASP server is not up to date with respect to the DB.");
                            }

                            userTypes.Add(userType.VisibleName, userType);
                        }

                        // For example, an enum with 4 names and 3 database rows that each map
                        // gives 3 against 4, and the exception stops loading.
                        if (Enum.GetNames(typeof(UserData.UserType)).Length != userTypes.Count)
                            throw new Exception("There are user types which exist in Enum UserData.UserType but does not exist in DB."
                                + " The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return userTypes;
        }

        /// <summary>
        /// Keyed by the enum value, so two rows mapping to the same status make Add throw
        /// ArgumentException. It is called from the static constructor and again on every
        /// IsActiveUser call.
        /// </summary>
        private static Dictionary<UserData.UserStatus, UserStatusData> GetUserStatuses()
        {
            Dictionary<UserData.UserStatus, UserStatusData> userStatusesDictionary = new Dictionary<UserData.UserStatus, UserStatusData>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetUserStatuses", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            UserStatusData data = new UserStatusData(reader);

                            // check user status exist in Enum
                            UserData.UserStatus status;
                            try {
                                status = data.Status;
                            }
                            catch {
                                throw new Exception("User status " + data.VisibleName
                                    + " exists in DB but does not exist in Enum UserData.UserStatus."
                                    + " The running ASP server is not up to date with respect to the DB.");
                            }

                            // The enum value read in the try above becomes the key, so the static
                            // UserStatuses dictionary can be looked up by UserStatus directly.
                            userStatusesDictionary.Add(status, data);
                        }

                        // Together with the per-row check, this means the dictionary holds one
                        // entry for every UserStatus name whenever it is returned.
                        if (Enum.GetNames(typeof(UserData.UserStatus)).Length != userStatusesDictionary.Count)
                            throw new Exception("There are user statuses which exist in Enum UserData.UserStatus but does not exist in DB."
                                + " The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return userStatusesDictionary;
        }

        /// <summary>
        /// Follows the same two-way check as GetUserStatuses, keyed by ValidationType.
        /// AddFunctionRole relies on every enum value having an entry here.
        /// </summary>
        private static Dictionary<FunctionRole.ValidationType, FunctionRole.ValidationTypeData> GetFunctionRoleValidationTypes()
        {
            Dictionary<FunctionRole.ValidationType, FunctionRole.ValidationTypeData> validationTypes = new Dictionary<FunctionRole.ValidationType, FunctionRole.ValidationTypeData>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetFunctionalRoleValidationTypes", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FunctionRole.ValidationTypeData data = new FunctionRole.ValidationTypeData(reader);

                            // check validation type exist in Enum
                            FunctionRole.ValidationType type;
                            try
                            {
                                type = data.Type;
                            }
                            catch
                            {
                                throw new Exception("Functional Role Validation Type " + data.VisibleName
                                    + " exists in DB but does not exist in Enum FunctionalRole.ValidationType."
                                    + " The running ASP server is not up to date with respect to the DB.");
                            }

                            // A duplicate enum value from two rows throws ArgumentException here,
                            // which stops the static constructor.
                            validationTypes.Add(type, data);
                        }

                        if (Enum.GetNames(typeof(FunctionRole.ValidationType)).Length != validationTypes.Count)
                            throw new Exception("There ara function role validation types which exist in Enum FunctionalRole.ValidationType but does not exist in DB."
                                 + " The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return validationTypes;
        }

        /// <summary>
        /// Public, unlike the other enum loaders. It repeats the query and enum checks on every
        /// call and does not read the dictionary cached by the static constructor.
        /// </summary>
        public static Dictionary<FunctionRole.FunctionRoleType, FunctionRole.FunctionRoleTypeData> GetFunctionRoleTypes()
        {
            Dictionary<FunctionRole.FunctionRoleType, FunctionRole.FunctionRoleTypeData> functionadRoleTypes = new Dictionary<FunctionRole.FunctionRoleType, FunctionRole.FunctionRoleTypeData>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetFunctionalRoleTypes", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FunctionRole.FunctionRoleTypeData data = new FunctionRole.FunctionRoleTypeData(reader);

                            // check functional role type exist in Enum
                            FunctionRole.FunctionRoleType type;
                            try
                            {
                                type = data.Type;
                            }
                            catch
                            {
                                throw new Exception("Functional Role Type " + data.VisibleName
                                    + " exists in DB but does not exist in Enum FunctionalRole.Type."
                                    + " The running ASP server is not up to date with respect to the DB.");
                            }

                            functionadRoleTypes.Add(type, data);
                        }

                        // The count must equal the number of FunctionRoleType names, so
                        // AddFunctionRole's lookup of DefaltType finds an entry.
                        if (Enum.GetNames(typeof(FunctionRole.FunctionRoleType)).Length != functionadRoleTypes.Count)
                            throw new Exception("There ara function role  types which exist in Enum FunctionalRole.Type but does not exist in DB."
                                 + " The running DB is not up to date with respect to the ASP server.");
                    }
                }
            }
            return functionadRoleTypes;
        }

        /// <summary>
        /// Keys regions by Name; a duplicate name propagates as ArgumentException.
        /// </summary>
        private static Dictionary<string, Region> GetRegions()
        {
            Dictionary<string, Region> regions = new Dictionary<string, Region>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetRegions", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Region region = new Region(reader);
                            regions.Add(region.Name, region);
                        }
                    }
                }
            }

            return regions;
        }

        /// <summary>
        /// Loads every category through usp_GetCategories, unlike GetAllowCustomizationCategories,
        /// which runs a different procedure, and keys them by Name.
        /// </summary>
        private static Dictionary<string, FunctionRole.Category> GetFunctionalRoleCategories()
        {
            Dictionary<string, FunctionRole.Category> functionalRoleCategories = new Dictionary<string, FunctionRole.Category>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("usp_GetCategories", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FunctionRole.Category functionalRoleCategory = new FunctionRole.Category(reader);
                            functionalRoleCategories.Add(functionalRoleCategory.Name, functionalRoleCategory);
                        }
                    }
                }
            }

            return functionalRoleCategories;
        }
    }
}
