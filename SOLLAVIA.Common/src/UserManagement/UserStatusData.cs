/*
 * Wraps one user status row, with the id, name and visible name kept in inherited fields.
 */
using System;
using System.Data;

namespace SOLLAVIA.Common.UserManagement
{
    public class UserStatusData:DBTypeObject
    {
        public UserData.UserStatus Status
        {
            // Parsed from the name on every read, so a name that matches no UserStatus value
            // throws.
            get { return (UserData.UserStatus)Enum.Parse(typeof(UserData.UserStatus), name); }
        }

        public UserStatusData()
        { 
        }
        
        public UserStatusData(IDataRecord record)
        {
            id = (int)record["PK User Status ID"];
            name = record["User Status Name"].ToString();
            visibleName = record["User Status Visible Name"].ToString();
        }
    }
}
