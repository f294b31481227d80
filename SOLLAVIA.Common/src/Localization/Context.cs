/*
 * Describes a localization context read from a database record, whose display name falls back to
 * the inherited Name when no visible name is stored.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace SOLLAVIA.Common.Localization {
	[Serializable()]
	public class Context:DBObject {
		private string visibleName;
		public string VisibleName {
			get { return (string.IsNullOrEmpty(this.visibleName)) ? this.Name : this.visibleName; }
			set { visibleName = value; }
		}
		
		public Context() {
		}

		public Context(IDataRecord record) {
			ID=(int)record["PK Context ID"];
			Name=record["Context Name"].ToString();
			// A null visible name is stored as an empty string, which the getter treats as absent
			// and replaces with Name.
			VisibleName = ((record["Context Visible Name"] is DBNull))?"":record["Context Visible Name"].ToString();
		}

	}
}
