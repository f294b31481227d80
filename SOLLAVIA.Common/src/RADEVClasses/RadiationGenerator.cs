/*
 * Wraps one row of the radiation generators report query as a RADEVTable, in the same pattern as
 * EventWorkerPublicType. The reader constructor passes IAEAEventID to the base and copies seven
 * columns into read-only string properties. AddNewRow appends each built row to a static list, and
 * GetData returns that list. The list belongs to the class, so all instances see the same rows,
 * and CreateInstatce empties it and returns a blank instance through which rows are added.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SOLLAVIA.Common.RADEVClasses
{
    public class RadiationGenerator : RADEVTable
    {
        protected const string commandString = "SELECT * FROM [RADEV Report - Radiation Generators]()";
        protected const string sourceName = "RADEVData_RadiationGenerator";

        public string GeneratorType
        {
            get { return _generatorType; }
        }

        public string RadiationType
        {
            get { return _radiationType; }
        }
        
        public string BeamEnergy
        {
            get { return _beamEnergy; }
        }
        public string BeamEnergyUnits
        {
            get { return _beamEnergyUnits; }
        }
        public string GeneratorModel
        {
            get { return _generatorModel; }
        }
        public string GeneratorManufacturer
        {
            get { return _generatorManufacturer; }
        }
        public string OtherBeamParameter
        {
            get { return _otherBeamParameter; }
        }

        public static RADEVTable CreateInstatce()
        {
            // Clearing here drops the rows of any earlier load; without it, a second load would
            // append to the first, and GetData would return both sets.
            data.Clear();
            return new RadiationGenerator();
        }
        public override List<RADEVTable> GetData()
        {
            return data;
        }
        public override bool IsValid(RADEVCriterias criterias)
        {
            // A row matches when its IAEAEventID equals the criteria's; == on strings is ordinal
            // and case-sensitive.
            return criterias.IAEAEventID == IAEAEventID;
        }
        public override string GetSourceName() { return sourceName; }

        private string _generatorType = "";
        private string _radiationType = "";
        private string _beamEnergy = "";
        private string _beamEnergyUnits = "";
        private string _generatorModel = "";
        private string _generatorManufacturer = "";
        private string _otherBeamParameter = "";

        private static List<RADEVTable> data = new List<RADEVTable>();

        private RadiationGenerator()
        {
        }
        public RadiationGenerator(IDataReader reader)
            : base((string)reader["IAEAEventID"])
        {
            // Each column maps DBNull to an empty string and any other value to its ToString text,
            // so the properties are never null; IAEAEventID in the base call is cast directly and
            // has no such fallback.
            _generatorType = reader["GeneratorType"] is DBNull ? "" : reader["GeneratorType"].ToString();
            _radiationType = reader["RadiationType"] is DBNull ? "" : reader["RadiationType"].ToString();
            _beamEnergy = reader["BeamEnergy"] is DBNull ? "" : reader["BeamEnergy"].ToString();
            _beamEnergyUnits = reader["BeamEnergyUnits"] is DBNull ? "" : reader["BeamEnergyUnits"].ToString();
            _generatorModel = reader["GeneratorModel"] is DBNull ? "" : reader["GeneratorModel"].ToString();
            _generatorManufacturer = reader["GeneratorManufacturer"] is DBNull ? "" : reader["GeneratorManufacturer"].ToString();
            _otherBeamParameter = reader["OtherBeamParameter"] is DBNull ? "" : reader["OtherBeamParameter"].ToString();
        }

        protected override string GetCommandString() { return commandString; }

        protected override void AddNewRow(IDataReader reader)
        {
            data.Add(new RadiationGenerator(reader));
        }
    }
}
