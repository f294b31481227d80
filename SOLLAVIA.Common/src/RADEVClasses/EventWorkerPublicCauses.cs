/*
 * Wraps one row of the event causes query, keyed by IAEAEventID through the base constructor.
 * AddNewRow puts each row into a static list shared by every instance. GetData returns that list,
 * CreateInstatce empties it before handing back a blank instance, and IsValid matches a row by
 * event ID alone.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SOLLAVIA.Common.RADEVClasses
{
	/// <summary>
	/// Causes From Work Rdiological
	/// </summary>
	public class EventWorkerPublicCauses : RADEVTable
	{
		protected const string commandString = "SELECT * FROM [RADEV Report - Event Causes]()";
		protected const string sourceName = "RADEVData_EventWorkerPublicCauses";

		private string _cause = "";
		private string _causeNumber = "";
		private EventWorkerPublicCauses() { }

		public EventWorkerPublicCauses(IDataReader reader)
			: base((string)reader["IAEAEventID"])
		{
			// DBNull becomes "" here, but the IAEAEventID cast in the base call has no such guard
			// and throws on DBNull.
			this._causeNumber = reader["CauseNumber"] is DBNull ? "" : reader["CauseNumber"].ToString();
			this._cause = reader["Cause"] is DBNull ? "" : reader["Cause"].ToString();
		}

		public string Cause { get { return _cause; } }
		public string CauseNumber { get { return _causeNumber; } }
		static private List<RADEVTable> data = new List<RADEVTable>();

		static public RADEVTable CreateInstatce()
		{
			data.Clear();
			return new EventWorkerPublicCauses();
		}

		public override List<RADEVTable> GetData()
		{
			return data;
		}

		public override string GetSourceName()
		{
			return sourceName;
		}

		public override bool IsValid(RADEVCriterias criterias)
		{
			return criterias.IAEAEventID == this.IAEAEventID;
		}

		protected override void AddNewRow(IDataReader reader)
		{
			data.Add(new EventWorkerPublicCauses(reader));
		}

		protected override string GetCommandString()
		{
			return commandString;
		}
	}
}
