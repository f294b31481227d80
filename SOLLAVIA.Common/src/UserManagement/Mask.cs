/*
 * A mask read from a record that also carries the subcategory and category columns, so FullName
 * joins the category, subcategory and mask names with the separator. Two masks conflict when
 * exactly one of them is the all-masks entry.
 */
using System.Data;

namespace SOLLAVIA.Common.UserManagement
{
	public class Mask : DBObject
	{
		private FunctionRole.Subcategory parent;
		public FunctionRole.Subcategory Parent
		{
			get { return parent; }
			set { parent = value; }
		}
		public string FullName
		{
			get
			{
				if (this.Parent != null)
					return this.Parent.FullName + Constants.SEPARATOR + this.Name;
				else
					return this.Name;
			}
		}

		private string reference;
		public string Reference
		{
			get { return reference; }
			set { reference = value; }
		}

		private int dynamicMaskID;

		public int DynamicMaskID
		{
			get { return dynamicMaskID; }
			set { dynamicMaskID = value; }
		}

		public Mask() { }

		public Mask(IDataRecord record) {
			this.ID = (int)record["PK Mask ID"];
			this.Name = record["Mask Name"].ToString();
			this.reference = record["Reference"].ToString();
			// An empty column, which is how DBNull prints, leaves DynamicMaskID at 0.
			if (record["PK Dynamic Mask ID"].ToString() != "")
				this.dynamicMaskID = (int)record["PK Dynamic Mask ID"];
			this.parent = new FunctionRole.Subcategory(record);
		}

		public bool RestricitonsConflict(Mask mask)
		{
			if (mask.Name == Constants.ALL_MASKS && Name != Constants.ALL_MASKS)
				return true;
			else if (mask.Name != Constants.ALL_MASKS && Name == Constants.ALL_MASKS)
				return true;
			else
				return false;
		}
	}
}
