/*
 * Holds one search entry read from a data record: the item and field searched, its SQL text, and
 * the mask, dynamic mask and tab it belongs to. With the parameterless constructor, the strings
 * start empty and the ints start at zero.
 */
using System;

namespace SOLLAVIA.Common
{
	public class SearchDefinition
	{
		private String searchItem = "";
		private String searchField =  "";
		private String searchSQL = "";
		private int id = 0;
		private int maskID = 0;
		private int tabID = 0;
		private int dynamicMaskID = 0;

		public string SearchItem
		{
			get { return searchItem; }
			set { searchItem = value; }
		}
		public string SearchField
		{
			get { return searchField; }
			set { searchField = value; }
		}
		public string SearchSQL
		{
			get { return searchSQL; }
			set { searchSQL = value; }
		}

		public int MaskID
		{
			get { return maskID; }
			set { maskID = value; }
		}
		public int TabID
		{
			get { return tabID; }
		}
		public int DynamicMaskID
		{
			get { return dynamicMaskID; }
			set { dynamicMaskID = value; }
		}
		public int ID
		{
			get { return id; }
		}

		public SearchDefinition()
		{
		}
		public SearchDefinition(System.Data.IDataRecord record)
		{
			searchItem = record["Search Item"].ToString();
			searchField = record["Search Field"].ToString();
			searchSQL = record["Search SQL"].ToString();
			maskID = (int)record["FK Mask ID"];
			// TabID and ID have no setters, so these fields are set only here. TabID takes its
			// value from the record's Order column.
			tabID = (int)record["Order"];
			dynamicMaskID = (int)record["FK Dynamic Mask ID"];
			id = (int)record["PK_SQL_ID"];
		}
	}
}
