/*
 * Holds the state of one filter on a dynamic mask: its filter definition, parent and child filters
 * keyed by integer, the lookup values it offers, the currently chosen lookup value and text, a
 * date range and the names of the controls that show it. The class has no logic of its own, so
 * every rule about these values lives in the code that fills and reads it. The three dictionaries
 * start as null and must be assigned before use.
 */
using System;
using System.Collections.Generic;

namespace SOLLAVIA.Common.DynamicMaskManagement
{
	public class DynamicMaskFilterData
	{
       /// <summary>
       /// A new instance has lookup value 0 and empty lookup text until a selection is stored.
       /// </summary>
       private int currentLookupValue = 0;
       private string currentLookupText = "";
        private DynamicMaskFilter dynamicMaskFilter;
        private Dictionary<int, DynamicMaskFilterData> parentFilters;
        private Dictionary<int, DynamicMaskFilterData> childFilters;
        private Dictionary<int, string> lookupValues;
        private DateTime dateFrom = new DateTime(1895, 1, 1);
        /// <summary>
        /// DateTime.Now is taken once, when the instance is created, so the upper bound does not
        /// move forward while the object lives.
        /// </summary>
        private DateTime dateUntil = DateTime.Now;
        /// <summary>
        /// Read-only, with no setter; 1 January 1753 is the lowest value SQL Server's datetime type
        /// accepts.
        /// </summary>
        private DateTime sqlMinDateValue = new DateTime(1753, 1, 1);
        private string controlName;
        private string controlUntilName;
		
        public DynamicMaskFilter DynamicMaskFilter
		{
 			get { return dynamicMaskFilter;}
			set { dynamicMaskFilter = value;}
		}
		
        public Dictionary<int, DynamicMaskFilterData> ParentFilters
		{
 			get { return parentFilters;}
			set { parentFilters = value;}
		}
		
        public Dictionary<int, DynamicMaskFilterData> ChildFilters
		{
 			get { return childFilters;}
			set { childFilters = value;}
		}

        public int CurrentLookupValue
        {
            get { return currentLookupValue; }
            set { currentLookupValue = value; }
        }
        public string CurrentLookupText
        {
            get { return currentLookupText; }
            set { currentLookupText = value; }
        }
        public Dictionary<int, string> LookupValues
		{
 			get { return lookupValues;}
			set { lookupValues = value;}
		}
		
		public DateTime DateFrom
		{
 			get { return dateFrom;}
			set { dateFrom = value;}
		}
		
		public DateTime DateUntil
		{
 			get { return dateUntil;}
			set { dateUntil = value;}
		}

        public DateTime SqlMinDateValue
        {
            get { return sqlMinDateValue; }
        }
        public string ControlName
		{
 			get { return controlName;}
			set { controlName = value;}
		}
		
		public string ControlUntilName
		{
 			get { return controlUntilName;}
			set { controlUntilName = value;}
		}
		
	}
}
