using System;
using System.Data;
using System.Collections.Generic;

namespace SOLLAVIA.Common.RADEVClasses
{
    /// <summary>
    /// The RadiationDevice class implements a radiation device object, which corresponds to a 
    /// "Radiation Device" form in the IAEA RADEV applet.
    /// <para>Instances of the class are created by the static method CreateInstatce().</para>
    /// </summary>
    public class RadiationDevice : RADEVTable
    {
        /// <summary>
        /// All rows come from this one table-valued function. Filtering per event happens
        /// afterwards in IsValid.
        /// </summary>
        protected const string commandString = @"SELECT * FROM [RADEV Report - Radiation Devices]()";
        protected const string sourceName = "RADEVData_RadiationDevice";

        /// <summary>
        /// Gets the name for this device.
        /// </summary>
        public string DeviceName
        {
            get { return _deviceName; }
        }

        /// <summary>
        /// Gets the manufacterer for this device. 
        /// </summary>
        public string DevManufacturer
        {
            get { return _devManufacturer; }
        }

        /// <summary>
        /// Gets the short model designation for this device.
        /// </summary>
        public string DevModel
        {
            get { return _devModel; }
        }

        /// <summary>
        /// Gets the serial number for this device.
        /// </summary>
        public string DevSerial
        {
            get { return _devSerial; }
        }

        public override bool IsValid(RADEVCriterias criterias)
        {
            // A row belongs to the criteria only when the IAEA event id matches exactly. No other
            // criterion is checked.
            return criterias.IAEAEventID == IAEAEventID;
        }

        private string _deviceName = "";
        private string _devManufacturer = "";
        private string _devModel = "";
        private string _devSerial = "";

        /// <summary>
        /// This list is static, so all instances share it. AddNewRow appends to it and GetData
        /// returns that same list.
        /// </summary>
        private static List<RADEVTable> data = new List<RADEVTable>();

        private RadiationDevice() { }

        /// <summary>
        /// Creates a new RADEVTable of this type.
        /// </summary>
        /// <returns>A newly created object .</returns>
        public static RADEVTable CreateInstatce()
        {
            // Clearing here discards rows from any earlier load before a new load begins.
            data.Clear();
            return new RadiationDevice();
        }

        /// <summary>
        /// Populates the new object from the information extracted from the input data stream.
        /// </summary>
        /// <param name="reader">The input data.</param>
        public RadiationDevice(IDataReader reader)
            : base((string)reader["IAEAEventID"])
        {
            // DBNull columns become empty strings, so these properties are never null for a
            // reader-built row.
            _deviceName = reader["DeviceName"] is DBNull ? "" : reader["DeviceName"].ToString();
            _devManufacturer = reader["DevManufacturer"] is DBNull ? "" : reader["DevManufacturer"].ToString();
            _devModel = reader["DevModel"] is DBNull ? "" : reader["DevModel"].ToString();
            _devSerial = reader["DevSerial"] is DBNull ? "" : reader["DevSerial"].ToString();
        }

        /// <summary>
        /// The base constructor casts IAEAEventID to string, so a DBNull id makes the cast throw
        /// InvalidCastException.
        /// </summary>
        protected override void AddNewRow(IDataReader reader)
        {
            data.Add(new RadiationDevice(reader));
        }

        protected override string GetCommandString()
        {
            return commandString;
        }

        public override List<RADEVTable> GetData()
        {
            return data;
        }

        public override string GetSourceName()
        {
            return sourceName;
        }
    }
}
