/*
 * Base type for records with an ID, an internal name and a display name, which subclasses fill in.
 */
using System;

namespace SOLLAVIA.Common {
	[Serializable]
	public class DBTypeObject {
		protected int id;
		protected string name = "";
		protected string visibleName = "";

		public int ID {
			get { return id; }
		}

		public string VisibleName {
			get { return visibleName; }
		}

		public DBTypeObject() {}
	}
}
