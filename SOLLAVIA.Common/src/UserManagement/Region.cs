using System.Data;

namespace SOLLAVIA.Common.UserManagement
{
    /// <summary>
    /// Represents a Region instance and provides the field values as members.
    /// </summary>
    public class Region : DBObject
    {
        // Default constructor.

        public Region()
        {
        }
        // Constructs a Region instance and sets the field values.
        public Region(IDataRecord record)
        {
            if (record["PK Region ID"] is System.DBNull)
            {
                ID = 0;
                Name = string.Empty;
            }
            else
            {
                ID = (int)record["PK Region ID"];
                Name = record["Region Name"].ToString();
            }
        }
        /// <summary>
        /// Checks, if regions conflict. It is possible tp report for Region_1 and Region_2, but not for All Regions and Region_1.
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        public bool RestricitonsConflict(Region region)
        {
            if (region.Name == Constants.ALL_REGIONS && Name != Constants.ALL_REGIONS) return true;
            else if(Name == Constants.ALL_REGIONS && region.Name != Constants.ALL_REGIONS) return true;
            else return false;
        }



    } // End of the class Region.
} // End of the namespace.
