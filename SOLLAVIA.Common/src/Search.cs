/*
 * Plain holder for one search: its definition, the typed text, results keyed by integer, and the
 * user ID, with no logic beyond get and set.
 */
using System.Collections.Generic;
namespace SOLLAVIA.Common
{
	public class Search
	{
		private SearchDefinition searchDefinition;
		private string searchText;
		private Dictionary<int, string> searchResult;
		private int userID;
		
		public SearchDefinition SearchDefinition
		{
			get { return    searchDefinition; }
			set { searchDefinition = value; }
		}
	
		public string SearchText
		{
			get { return searchText; }
			set { searchText = value; }
		}
	
		public Dictionary<int, string> SearchResult
		{
			get { return searchResult; }
			set { searchResult = value; }
		}
		public int UserID{ get => userID; set => userID = value; }
	}
}
