using System;

namespace SOLLAVIA.Common.RADEVClasses
{
    /// <summary>
    /// The search criteria that the RADEV rows are matched against; empty strings and
    /// DateTime.MinValue mean that a criterion is not set.
    /// </summary>
    public class RADEVCriterias
    {
        public bool AllRecords = false;
        public string IAEAEventID = "";
        public string DeviceName = "";
        public string ContactOrganization = "";
        public DateTime StartDate = DateTime.MinValue;
        public DateTime EndDate = DateTime.MinValue;
        public string FromEvetnID = "";
        public string ToEvetnID = "";
        public string IAEARegion = "";
        public string InstalationName = "";
        public string SpecificPractice = "";
        public string Facility = "";
    }
}
