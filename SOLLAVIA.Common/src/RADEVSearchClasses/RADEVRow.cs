/*
 * Represents one search result row whose event details are fixed when it is built, while its
 * specific practice and report status can each gather several values. The constructor stores the
 * first pair, AddRADEV merges further ones, and the two string properties return each list joined
 * with a comma and a space.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SOLLAVIA.Common.RADEVSearchClasses
{
   public class RADEVRow
    {
        private int _id;
        private string _eventID;
        private string _facilitiName;
        private string _eventDate;
        private string _radiotionsource;

        /// <summary>
        /// Both lists get their first entry from the constructor, so they are never empty when
        /// read.
        /// </summary>
        private List<string> _specificPractice = new List<string>();
       private List<string> _reportStatus = new List<string>();

    public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string EventID
        {
            get { return _eventID; }
        }

        public string FacilitiName
        {
            get { return _facilitiName; }
        }

        public string EventDate
        {
            get { return _eventDate; }
        }

        public string Radiotionsource
        {
            get { return _radiotionsource; }
        }


        /// <summary>
        /// Built on every read from the current list, so values added later appear at once.
        /// </summary>
        public string SpecificPractice
        {
            get { return GetValuesString(_specificPractice); }

        }

        public string ReportStatus
        {
            get { return GetValuesString(_reportStatus); }
        }


       public RADEVRow(int id, string eventID, string facilitiName, string eventDate, string radiotionsource, string specificPractice, string reportStatus)
        {
            _id = id;
            _eventID = eventID;
            _facilitiName = facilitiName;
            _eventDate = eventDate;
            _radiotionsource = radiotionsource;
            _specificPractice.Add(specificPractice);
            _reportStatus.Add(reportStatus);
        }

        /// <summary>
        /// Each list skips a value it already holds by case-sensitive comparison, checked
        /// separately, so the two lists may differ in length.
        /// </summary>
        public void AddRADEV(string specificPractice, string reportStatus)
        {
            if (!_specificPractice.Contains(specificPractice))
                _specificPractice.Add(specificPractice);

            if (!_reportStatus.Contains(reportStatus))
                _reportStatus.Add(reportStatus);

        }

        private string GetValuesString(List<string> values)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string val in values)
            {
                builder.Append(val + ", ");
            }

            string value = builder.ToString();


            // Cuts the trailing ", ": for "A" and "B" the builder holds "A, B, " and the result is
            // "A, B".
            return value.Substring(0, value.Length - 2);

        }
    }
}
