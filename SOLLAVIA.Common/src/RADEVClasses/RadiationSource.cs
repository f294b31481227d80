/*
 * Wraps one row of the radiation sources query, keeping nuclide, activity, units, manufacturer,
 * serial, category, device and source number as strings. AddNewRow puts each row into a static
 * list shared by all instances. CreateInstatce clears that list and returns an empty instance, and
 * GetData exposes it. IsValid accepts a row only when both its event ID and its device name equal
 * the criteria.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SOLLAVIA.Common.RADEVClasses
{
	public class RadiationSource : RADEVTable
	{
		protected const string commandString = "SELECT * FROM [RADEV Report - Radiation Sources]()";
		protected const string sourceName = "RADEVData_RadiationSource";

		private string _nuclide = "";
		private string _nucActivity = "";
		private string _nucUnits = "";
		private string _nucManufacturer = "";
		private string _nucSerial = "";
		private string _sCat = "";
		private string _deviceName = "";
		private string _radSourceNum = "";

		private RadiationSource() { }

		public RadiationSource(IDataReader reader)
			: base((string)reader["IAEAEventID"])
		{
			this._nuclide = reader["Nuclide"] is DBNull ? "" : reader["Nuclide"].ToString();
			this._nucActivity = reader["NucActivity"] is DBNull ? "" : reader["NucActivity"].ToString();
			this._nucUnits = reader["NucUnits"] is DBNull ? "" : reader["NucUnits"].ToString();
			this._nucManufacturer = reader["NucManufacturer"] is DBNull ? "" : reader["NucManufacturer"].ToString();
			this._nucSerial = reader["NucSerial"] is DBNull ? "" : reader["NucSerial"].ToString();
			this._sCat = reader["SCat"] is DBNull ? "" : reader["SCat"].ToString();
			this._deviceName = reader["DeviceName"] is DBNull ? "" : reader["DeviceName"].ToString();
			this._radSourceNum = reader["RadSourceNum"] is DBNull ? "" : reader["RadSourceNum"].ToString();
		}

		public string Nuclide { get { return _nuclide; } }
		public string NucActivity { get { return _nucActivity; } }
		public string NucUnits { get { return _nucUnits; } }
		public string NucManufacturer { get { return _nucManufacturer; } }
		public string NucSerial { get { return _nucSerial; } }
		public string SCat { get { return _sCat; } }
		public string DeviceName { get { return _deviceName; } }
		public string RadSourceNum { get { return _radSourceNum; } }

		static private List<RADEVTable> data = new List<RADEVTable>();

		/// <summary>
		/// Clearing before construction discards rows loaded earlier, including rows still held
		/// through a GetData result, since that result is the same list object.
		/// </summary>
		static public RADEVTable CreateInstatce()
		{
			data.Clear();
			return new RadiationSource();
		}

		public override string GetSourceName()
		{
			return sourceName;
		}

		public override List<RADEVTable> GetData()
		{
			return data;
		}

		public override bool IsValid(RADEVCriterias criterias)
		{
			return criterias.IAEAEventID == this.IAEAEventID && criterias.DeviceName == this.DeviceName;
		}

		protected override string GetCommandString()
		{
			return commandString;
		}
		
		protected override void AddNewRow(IDataReader reader)
		{
			data.Add(new RadiationSource(reader));
		}

	}
}
