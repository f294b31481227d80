/*
 * Department entity holding only an ID and name, read from a database record.
 */
using System.Data;
using System.Data.OleDb;

namespace SOLLAVIA.Common.UserManagement {
	public class Department:DBObject {
		public Department() {
		}

		public Department(IDataRecord record) {
			ID=(int)record["PK Department ID"];
			Name=record["Department Name"].ToString();
		}
	}
}
