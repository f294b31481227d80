using System;

namespace SOLLAVIA.Common {
	/// <summary>
	/// Base of every object that is a row of the SOLLAVIA database: its key and its name.
	/// </summary>
	[Serializable]
	public class DBObject {
		protected int id;
		protected string name;

		public int ID {
			get { return id; }
			set { id = value; }
		}

		public string Name {
			get { return name; }
			set { name = value; }
		}

		public DBObject() {}
	}
}
