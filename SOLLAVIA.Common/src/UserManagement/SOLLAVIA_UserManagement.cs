/*
 * Models an application user read from a database record, along with per-user-type defaults.
 * UserData copies the record's columns into fields and builds role and facility objects only when
 * their key columns are non-empty. It resolves its type and status through static lookup
 * dictionaries, which must be assigned before a record is read or Type, TypeText or StatusData is
 * used. A value set through Password is stored as a Base64 SHA-256 hash. UserTypeData describes
 * one user type and maps it to default role names and to whether that type uses a facility or a
 * data role.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SOLLAVIA.Common.MessageManagement;

namespace SOLLAVIA.Common.UserManagement
{
    public class UserData : DBObject
    {
        #region Static fields and members

        /// <summary>
        /// Shared by every UserData instance and null until assigned. TypeText, Type and the record
        /// constructor dereference the first, and StatusData dereferences the second.
        /// </summary>
        private static Dictionary<string, UserTypeData> userTypesDictionary = null;
        private static Dictionary<UserStatus, UserStatusData> userStatusesDictionary = null;

        /// <summary>
        /// Dictionary of user types indexed by descriptive text.
        /// </summary>
        public static Dictionary<string, UserTypeData> UserTypes
        {
            get { return userTypesDictionary; }
            set { userTypesDictionary = value; }
        }

        /// <summary>
        /// Dictionary of user statuses indexed by code.
        /// </summary>
        public static Dictionary<UserStatus, UserStatusData> UserStatuses
        {
            get { return userStatusesDictionary; }
            set { userStatusesDictionary = value; }
        }

        #endregion Static fields and members


        #region Private and protected fields

        private string login = string.Empty;
        private string password = null;
        private UserType userType = UserType.Other;
        private UserStatus userStatus = UserStatus.NotActive;
        private string email = string.Empty;
        private string completeName = string.Empty;

        private string addressLine1;
        private string addressLine2;
        private string addressLine3;
        private string city;
        private string postCode;
        private FunctionRole functionalRole;
        private DataRole dataRole;
        private Facility facility;
        private DataRoleIndication dataRoleType = DataRoleIndication.DataRole;
        private string selectedLanguage = Constants.DEFAULT_LANGUAGE;
        private string accountRequestComment;
        private Message accountRequest;
        private bool isActive;

        #endregion Private and protected fields


        #region Public properties

        /// <summary>
        /// Name of the user. Synonymous to CompleteName.
        /// </summary>
        public string Name
        {
            get { return name; }
            // Keeps name and completeName equal; CompleteName's setter does the same, so either
            // property updates both.
            set
            {
                name = value;
                completeName = value;
            }
        }

        /// <summary>
        /// Login name of the user.
        /// </summary>
        public string Login
        {
            get { return login; }
            set { login = value; }
        }

        /// <summary>
        /// Plaintext password that is stored into database as its SHA256 hash.
        /// </summary>
        public string Password
        {
            get { return password; }
            // The getter returns the stored hash, not the plaintext. For example, setting "abc"
            // stores the 44-character Base64 form of its 32-byte SHA-256 digest.
            set
            {
                password = HashPassword(value);
            }
        }

        /// <summary>
        /// Type of the user if administrator, regulator etc.
        /// </summary>
        public UserTypeData Type
        {
            // Keyed by the visible name, so this works only if the dictionary keys are the visible
            // names. If no entry matches userType, TypeText is empty and the lookup throws
            // KeyNotFoundException.
            get { return userTypesDictionary[TypeText]; }
        }

        /// <summary>
        /// Visible text of user type. Used to ease creating users.
        /// </summary>
        public string TypeText
        {
            // Linear scan over the loaded types for the first whose parsed Type equals userType.
            // It returns that entry's VisibleName, or an empty string when none matches.
            get
            {
                var result = string.Empty;
                foreach (var kvp in userTypesDictionary)
                {
                    if (kvp.Value.Type == userType)
                    {
                        result = kvp.Value.VisibleName;
                        break;
                    }
                }
                return result;
            }
            // The value must be an existing key; an unknown name throws, and userType keeps its
            // previous value.
            set { userType = userTypesDictionary[value].Type; }
        }

        /// <summary>
        /// Status (active, deleted) of the user.
        /// </summary>
        public UserStatus Status
        {
            get { return userStatus; }
            set { userStatus = value; }
        }

        /// <summary>
        /// Gets the status data object
        /// </summary>
        public UserStatusData StatusData
        {
            get { return userStatusesDictionary[userStatus]; }
        }

        public bool Locked
        {
            // Derived only from Status; there is no separate lock flag.
            get { return Status == UserStatus.Locked; }
        }

        /// <summary>
        /// Email of the user.
        /// </summary>
        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        /// <summary>
        /// Complete name of the user.
        /// </summary>
        public string CompleteName
        {
            get { return completeName; }
            set
            {
                name = value;
                completeName = value;
            }
        }

        public string AddressLine1
        {
            get { return addressLine1; }
            set { addressLine1 = value; }
        }

        public string AddressLine2
        {
            get { return addressLine2; }
            set { addressLine2 = value; }
        }

        public string AddressLine3
        {
            get { return addressLine3; }
            set { addressLine3 = value; }
        }

        public string City
        {
            get { return city; }
            set { city = value; }
        }

        public string PostCode
        {
            get { return postCode; }
            set { postCode = value; }
        }

        public bool FacilitySpecified
        {
            // Only DataRole and Facility are defined, so exactly one of these two is true unless
            // DataRoleType was set to another integer, in which case both are false.
            get { return dataRoleType == DataRoleIndication.Facility; }
        }

        public bool DataRoleSpecified
        {
            get { return dataRoleType == DataRoleIndication.DataRole; }
        }

        public int DataRoleType
        {
            get { return (int)dataRoleType; }
            // The cast accepts any int without checking: 0 maps to DataRole, 1 to Facility.
            set { dataRoleType = (DataRoleIndication)value; }
        }

        /// <summary>
        /// Data role of the user.
        /// </summary>
        public DataRole DataRole
        {
            get { return dataRole; }
            set { dataRole = value; }
        }

        /// <summary>
        /// Facility of the user if he has such role.
        /// </summary>
        public Facility Facility
        {
            get { return facility; }
            set { facility = value; }
        }

        /// <summary>
        /// Functional role of the user (e.g. validator, data controller).
        /// </summary>
        public FunctionRole FunctionalRole
        {
            get { return functionalRole; }
            set { functionalRole = value; }
        }

        /// <summary>
        /// Language of the user's application.
        /// </summary>
        public string Language
        {
            get { return selectedLanguage; }
            set { selectedLanguage = value; }
        }

        public bool Validator
        {
            // Requires a functional role; with none assigned, this throws NullReferenceException.
            get { return functionalRole.Validation == FunctionRole.ValidationType.Validates; }
        }

        public string AccountRequestComment
        {
            get { return accountRequestComment; }
            set { accountRequestComment = value; }
        }

        /// <summary>
        /// Message for user validation originating from a user registration request.
        /// </summary>
        public Message AccountRequest
        {
            get { return accountRequest; }
            set { accountRequest = value; }
        }

        public bool IsActive { get => isActive; set => isActive = value; }

        #endregion Public properties


        #region Public enums

        public enum DataRoleIndication
        {
            DataRole, Facility
        }

        public enum UserStatus
        {
            Active, NotActive, LoggedOn, Locked, LoggedOff
        }

        public enum UserType
        {
            Administrator, Regulator, RestrictedAccessRegulator, Licensee, Guest, Other
        }

        #endregion Public enums


        #region Public constructors

        public UserData()
        {
        }

        public UserData(System.Data.IDataRecord record)
        {
            // Reading a record needs UserData.UserTypes loaded, because the TypeText setter below
            // looks the type up there.
            ID = (int)record["PK User ID"];
            Name = record["Complete Name"].ToString();
            login = record["User Name"].ToString();
            // Assigned to the field directly so the stored value is kept as read; going through
            // Password would hash it again.
            password = record["Password"].ToString();
            completeName = record["Complete Name"].ToString();
            email = record["Email"].ToString();
            addressLine1 = record["Address Line 1"].ToString();
            addressLine2 = record["Address Line 2"].ToString();
            addressLine3 = record["Address Line 3"].ToString();
            city = record["City"].ToString();
            postCode = record["Post Code"].ToString();
            // Converts the visible name back to the enum through UserTypes; an unknown name
            // throws.
            TypeText = record["User Type Visible Name"].ToString();
            // Enum.Parse is case-sensitive here and throws if the status name is not a UserStatus
            // member.
            userStatus = (UserStatus)Enum.Parse(typeof(UserStatus), record["User Status Name"].ToString());
            // A database NULL converts to an empty string, so a missing key leaves the
            // corresponding role or facility null instead of building an empty object.
            if (record["PK Functional Role ID"].ToString() != "") functionalRole = new FunctionRole(record);
            if (record["PK Data Role ID"].ToString() != "") dataRole = new DataRole(record);
            if (record["PK Facility ID"].ToString() != "") facility = new Facility(record);
            // The indication depends only on whether a data role was read: if none was, Facility
            // is chosen even when no facility was read either.
            dataRoleType = dataRole != null ? DataRoleIndication.DataRole : DataRoleIndication.Facility;
        }

        #endregion Public constructors


        #region Public methods

        /// <summary>
        /// Access is granted if the role restricts to this category by name or carries the
        /// all-categories entry.
        /// </summary>
        public bool HasAccessToCategory(string categoryName)
        {
            // A user with no functional role has access to no category.
            return FunctionalRole != null && (FunctionalRole.ContainsCategoryRestriction(categoryName) ||
                FunctionalRole.ContainsCategoryRestriction(Constants.ALL_CATEGORIES));
        }

        /// <summary>
        /// Hashes plain text password to be stored at server side.
        /// </summary>
        /// <param name="pass">Plaintext password</param>
        /// <returns>Password hash.</returns>
        public static string HashPassword(string pass)
        {
            // UTF-8 bytes are hashed with SHA-256 and the 32-byte result is Base64-encoded. Equal
            // inputs always give equal strings, so a stored hash can be compared with HashPassword
            // of an entered password. A null pass throws from GetBytes.
            byte[] passBytes = System.Text.Encoding.UTF8.GetBytes(pass);
            byte[] passHash;
            using (System.Security.Cryptography.HashAlgorithm hasher = new System.Security.Cryptography.SHA256Managed())
            {
                passHash = hasher.ComputeHash(passBytes, 0, passBytes.Length);
            }
            return Convert.ToBase64String(passHash);
        }

        #endregion Public methods

    }

    /// <summary>
    /// Lookup entry for one user type, built from a record that holds its key, code name and
    /// visible name. Type is parsed from the code name on each access, so a name that is not a
    /// UserType member throws there.
    /// </summary>
    public class UserTypeData
    {
        private int id;
        private string name;
        private string visibleName;

        public int ID
        {
            get { return id; }
        }

        public UserData.UserType Type
        {
            get { return (UserData.UserType)Enum.Parse(typeof(UserData.UserType), name); }
        }

        public string VisibleName
        {
            get { return visibleName; }
        }

        public UserTypeData(System.Data.IDataRecord record)
        {
            id = (int)record["PK User Type ID"];
            name = record["User Type Name"].ToString();
            visibleName = record["User Type Visible Name"].ToString();
        }

        /// <summary>
        /// Returns the name of the default data role for this type. Administrators and both
        /// regulator kinds get "All data" and guests get "Guest access"; Licensee and Other return
        /// null, meaning no default data role.
        /// </summary>
        public string GetDefaultDataRole()
        {
            string result = null;
            switch (Type)
            {
                case UserData.UserType.Administrator:
                    result = "All data";
                    break;
                case UserData.UserType.Regulator:
                    result = "All data";
                    break;
                case UserData.UserType.RestrictedAccessRegulator:
                    result = "All data";
                    break;
                case UserData.UserType.Licensee:
                    result = null;
                    break;
                case UserData.UserType.Guest:
                    result = "Guest access";
                    break;
                case UserData.UserType.Other:
                    result = null;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the default functional role name for this type. Other maps to null, so a user of
        /// that type gets no default functional role.
        /// </summary>
        public string GetDefaultFunctionalRole()
        {
            string result = null;
            switch (Type)
            {
                case UserData.UserType.Administrator:
                    result = "Administrator";
                    break;
                case UserData.UserType.Regulator:
                    result = "Regulator";
                    break;
                case UserData.UserType.RestrictedAccessRegulator:
                    result = "Restricted Access Regulator";
                    break;
                case UserData.UserType.Licensee:
                    result = "Licensee";
                    break;
                case UserData.UserType.Guest:
                    result = "Guest";
                    break;
                case UserData.UserType.Other:
                    result = null;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Licensee and Other return true, and all other types return false.
        /// </summary>
        public bool IsFacility()
        {
            bool result = false;
            switch (Type)
            {
                case UserData.UserType.Licensee:
                    result = true;
                    break;
                case UserData.UserType.Other:
                    result = true;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Only Other returns true, so Other counts both as a facility type and as a data-role
        /// type, while Licensee counts only as a facility type.
        /// </summary>
        public bool IsDataRole()
        {
            var result = false;
            switch (Type)
            {
                case UserData.UserType.Other:
                    result = true;
                    break;
            }
            return result;
        }
    }
}
