/*
 * Wraps one row of the event consequences report query as a RADEVTable. The reader constructor
 * passes IAEAEventID to the base and keeps two columns as strings; AddNewRow appends each new row
 * to a static list shared by all instances, and GetData returns that list. CreateInstatce clears
 * the list and returns a blank instance, so it comes before a fresh load.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SOLLAVIA.Common.RADEVClasses
{
    public class EventWorkerPublicType : RADEVTable
    {
        protected const string commandString = "SELECT * FROM [RADEV Report - Event Consequences]()";
        protected const string sourceName = "RADEVData_EventWorkerPublicType";

        public string EventTYpe
        {
            get { return _eventTYpe; }
        }
        public string TypeNum
        {
            get { return _typeNum; }
        }
        public static RADEVTable CreateInstatce()
        {
            data.Clear();
            return new EventWorkerPublicType();
        }

        public override string GetSourceName()
        {
            return sourceName;
        }
        public override bool IsValid(RADEVCriterias criterias)
        {
            // Matches on IAEAEventID alone, using ordinal string equality.
            return criterias.IAEAEventID == IAEAEventID;
        }

        public override List<RADEVTable> GetData()
        {
            return data;
        }

        private string _eventTYpe = "";
        private string _typeNum = "";

        private static List<RADEVTable> data = new List<RADEVTable>();

        private EventWorkerPublicType()
        {
        }
        public EventWorkerPublicType(IDataReader reader)
            : base((string)reader["IAEAEventID"])
        {
            // DBNull becomes an empty string; any other value becomes its ToString text.
            _eventTYpe = reader["EventTYpe"] is DBNull ? "" : reader["EventTYpe"].ToString();
            _typeNum = reader["TypeNum"] is DBNull ? "" : reader["TypeNum"].ToString();
        }

        protected override void AddNewRow(IDataReader reader)
        {
            data.Add(new EventWorkerPublicType(reader));
        }

        protected override string GetCommandString() { return commandString; }
    }
}
