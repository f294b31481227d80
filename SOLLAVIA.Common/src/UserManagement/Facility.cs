/*
 * Facility entity read from a database record, with a check for whether two facility restrictions
 * conflict.
 */
using System.Data;
using System.Data.OleDb;

namespace SOLLAVIA.Common.UserManagement {
	public class Facility:DBObject {
		public Facility() {
		}

		public Facility(IDataRecord record) {
			ID=(int)record["PK Facility ID"];
			Name=record["Facility Name"].ToString();
		}

		/// <summary>
		/// A conflict exists only when exactly one of the two is the all-facilities entry; two
		/// specific facilities, or two all-facilities entries, do not conflict.
		/// </summary>
		public bool RestricitonsConflict(Facility facilitiy) {
			if (facilitiy.Name==Constants.ALL_FACILITIES && Name!=Constants.ALL_FACILITIES) return true;
			else if (Name==Constants.ALL_FACILITIES && facilitiy.Name!=Constants.ALL_FACILITIES) return true;
			else return false;
		}
	}
}
