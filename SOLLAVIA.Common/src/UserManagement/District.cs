/*
 * A district loaded from a record, where a DBNull key yields ID 0 and an empty name. Two districts
 * conflict when exactly one of them is the all-districts entry, for example all versus a named
 * district.
 */
using System;
using System.Data;

namespace SOLLAVIA.Common.UserManagement
{
	public class District : DBObject
	{
		public District() { }

		public District(IDataRecord record) 
		{
			if (record["PK District ID"] is System.DBNull)
			{
				this.ID = 0;
				this.Name = string.Empty;
			}
			else
			{
				this.ID = (int)record["PK District ID"];
				this.Name = record["District Name"].ToString();
			}
		}

		public bool RestricitonsConflict(District district)
		{
			if (district.Name == Constants.ALL_DISTRICTS && Name != Constants.ALL_DISTRICTS)
				return true;
			else if (Name == Constants.ALL_DISTRICTS && district.Name != Constants.ALL_DISTRICTS)
				return true;
			else
				return false;
		}
	}
}
