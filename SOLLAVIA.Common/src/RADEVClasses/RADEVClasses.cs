/*
 * Loads report rows from an OLE DB or SQL Server database into typed row objects and filters them
 * by user criteria. CreateTable reads the connection string from configuration and opens a
 * connection for the named provider. It then lets GetCommand map the table name to a subclass
 * handle and its query, and passes every reader row to that handle's AddNewRow. Each subclass
 * defined here keeps its rows in a static list that its CreateInstatce clears, so a new load
 * replaces the previous load of that table. GetDataList then runs each stored row through IsValid
 * and returns the rows that match.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Configuration;
using System.Data;


namespace SOLLAVIA.Common.RADEVClasses
{
    /// <summary>
    /// Base for the report row types: a subclass supplies its query through GetCommandString,
    /// builds one row object per reader row in AddNewRow, and decides in IsValid whether a row
    /// matches the criteria.
    /// </summary>
    public abstract class RADEVTable
    {
        /// <summary>
        /// Defaults to an empty string. Handle objects made by the parameterless constructors keep
        /// that value, since only the reader-based constructors pass an ID to the base.
        /// </summary>
        protected string _IAEAEventID = "";
        public string IAEAEventID { get { return _IAEAEventID; } }

        protected RADEVTable(string iAEAEventID)
        {            
            _IAEAEventID = iAEAEventID;
        }

        protected RADEVTable() {}

        /// <summary>
        /// Static and shared by every RADEVTable type. CreateTable overwrites it from configuration
        /// before opening any connection, and GetConnection hands it unchanged to whichever
        /// provider is chosen.
        /// </summary>
        protected static string connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=D:\\RADEVData.mdb;";

        /// <summary>
        /// Returns the handle instance, not a row; the loaded rows are reached through its GetData.
        /// An unknown provider or table name throws before any row is read.
        /// </summary>
        public static RADEVTable CreateTable(string provderName, string tableName)
        {

            // If there is no RADEVConnectionString entry, css is null and reading its
            // ConnectionString throws NullReferenceException.
            ConnectionStringSettings css = ConfigurationManager.ConnectionStrings["RADEVConnectionString"];
            connectionString = css.ConnectionString;

            RADEVTable instance;
            // The using blocks dispose reader, command and connection in reverse order. Every row
            // is copied into an object inside the loop, so nothing depends on the connection after
            // it closes.
            using (DbConnection connection = GetConnection(provderName))            
            using (DbCommand command = GetCommand(tableName, connection, out instance))
            using (DbDataReader reader = command.ExecuteReader())
            {           
                // Each row is handed to the handle's AddNewRow while the reader is positioned on
                // it. For the classes defined here, this appends a new row object to that class's
                // static list.
                while (reader.Read())             
                    instance.AddNewRow(reader);                
            }
            return instance;
        }

        /// <summary>
        /// Get all data
        /// </summary>
        /// <returns></returns>
        public abstract List<RADEVTable> GetData();

        /// <summary>
        /// Get source or report name
        /// </summary>
        /// <returns></returns>
        public abstract string GetSourceName();

        /// <summary>
        /// Check whether current item in list valid by user criterias
        /// </summary>
        /// <returns></returns>
        public abstract bool IsValid(RADEVCriterias criterias);

        protected abstract string GetCommandString();

        /// <summary>
        /// Called once per row while the reader is positioned on it, so implementations must read
        /// all the columns they need before returning, because the next Read moves on.
        /// </summary>
        protected abstract void AddNewRow(IDataReader reader);

        /// <summary>
        /// Get data filtered by user criterias
        /// </summary>
        /// <param name="criterias"></param>
        /// <returns></returns>
        public object GetDataList(RADEVCriterias criterias)
        {                        
            // Builds a new list, leaving the stored rows untouched; matches keep their load order.
            // For the classes defined here, any instance works as the caller, handle or row,
            // because GetData returns the class-wide list.
            List<RADEVTable> instance = new List<RADEVTable>();
            foreach (RADEVTable item in GetData())          
                if (item.IsValid(criterias))
                    instance.Add(item);            
            return instance;
        }

        // Work with clases specific for different commands
        #region Private server methods to create instance, create command and create connection

        private static DbCommand GetCommand(string tableName, DbConnection connection, out RADEVTable instance)
        {
            // Matches the table name exactly and case-sensitively; each case creates the handle
            // through that class's CreateInstatce. For the two classes defined here, this also
            // empties their stored rows. Any other name throws before a command is built.
            switch (tableName)
            {
                case "EventMaster":                    
                    instance = EventMaster.CreateInstatce();
                    break;

                case "EventWorkPublicDosimetry":                    
                    instance = EventWorkPublicDosimetry.CreateInstatce();
                    break;
                
                case "RadiationGenerator":                    
                    instance = RadiationGenerator.CreateInstatce();
                    break;

                case "RadiationDevice":                    
                    instance = RadiationDevice.CreateInstatce();
                    break;

                case "RadiationSource":                    
                    instance = RadiationSource.CreateInstatce();
                    break;

                case "EventWorkerPublicType":                    
                    instance = EventWorkerPublicType.CreateInstatce();
                    break;

                case "EventWorkerPublicCauses":                    
                    instance = EventWorkerPublicCauses.CreateInstatce();
                    break;

                default:                    
                    throw new Exception("Don't support this report");                                    
            }

            DbCommand command;

            // The command type has to match the connection's runtime type. GetConnection only
            // produces OleDb or Sql connections, so the last branch is reached only for some other
            // DbConnection.
            if (connection is OleDbConnection)            
                command = new OleDbCommand(instance.GetCommandString(), connection as OleDbConnection);
            else if (connection is SqlConnection)            
                command = new SqlCommand(instance.GetCommandString(), connection as SqlConnection);
            else            
                throw new Exception("Don't support this provider");                            

            return command;
        }

        /// <summary>
        /// Accepts only "access" (OLE DB) or "sql" (SQL Server), compared case-sensitively, and
        /// both use the same connectionString. The connection is opened here and disposed by the
        /// caller's using block.
        /// </summary>
        private static DbConnection GetConnection(string provderName)
        {
            DbConnection connection;
            // OLEDB
            if (provderName == "access")           
                connection = new OleDbConnection(connectionString);                            
            // SQL
            else if (provderName == "sql")            
                connection = new SqlConnection(connectionString);            
            else            
                throw new Exception("Don't support this provider");
            connection.Open(); 
           
            return connection;
        }
        #endregion
    }

    /// <summary>
    /// Row type for the persons dosimetry query. Every column is held as a string except the two
    /// exceed-limit flags, with DBNull turned into "" or false.
    /// </summary>
    public class EventWorkPublicDosimetry : RADEVTable
    {
        protected const string commandString = "SELECT * FROM [RADEV Report - Event Persons Dosimetry]()";
        protected const string sourceName = "RADEVData_RADEV_Summary_Sub";

        private string _groupPerson_ID = "";
        private string _workPubPatient = "";
        private string _numberInGroup = "";
        private string _wholeBodyMaxDose = "";
        private string _wholeBodyMaxUnits = "";
        private string _localDoseMax = "";
        private string _localDoseMaxUnits = "";
        private string _localSite = "";
        private string _therapy_Diag = "";
        private string _perCentDoseDev = "";
        private string _over_Under = "";
        private string _dosimetryComments = "";
        private bool _exceedLimitsWB = false;
        private bool _exceedLimitsExt = false;
      
        public string DosimetryComments 
        { get { return _dosimetryComments; } }

        public string Over_Under 
        { get { return _over_Under; } }

        public string PerCentDoseDev 
        { get { return _perCentDoseDev; } }

        public string Therapy_Diag 
        { get { return _therapy_Diag; } }
        
        public string LocalSite 
        { get { return _localSite; } }

        public string LocalDoseMaxUnits 
        { get { return _localDoseMaxUnits; } }

        public string LocalDoseMax 
        { get { return _localDoseMax; } }

        public string WholeBodyMaxUnits 
        { get { return _wholeBodyMaxUnits; } }
        
        public string WholeBodyMaxDose 
        { get { return _wholeBodyMaxDose; } }
        
        public string NumberInGroup 
        { get { return _numberInGroup; } }
        
        public string WorkPubPatient 
        { get { return _workPubPatient; } }
        
        public string GroupPerson_ID 
        { get { return _groupPerson_ID; } }

        public bool ExceedLimitsWB 
        { get { return _exceedLimitsWB; } }
        
        public bool ExceedLimitsExt 
        { get { return _exceedLimitsExt; } }


        /// <summary>
        /// Static, so all instances of this class share one row list. CreateInstatce clears it, and
        /// AddNewRow on any instance appends to it.
        /// </summary>
        private static List<RADEVTable> data = new List<RADEVTable>();

        public static RADEVTable CreateInstatce()
        {
            data.Clear();
            return new EventWorkPublicDosimetry();
        }

        public override List<RADEVTable> GetData()
        {
            return data;
        }

        public override string GetSourceName()
        {
            return sourceName;
        }
        
        /// <summary>
        /// Keeps rows whose IAEAEventID equals the criteria's exactly, using ordinal,
        /// case-sensitive string equality; all other criteria fields are ignored.
        /// </summary>
        public override bool IsValid(RADEVCriterias criterias)
        {
            return criterias.IAEAEventID == IAEAEventID;           
        }

        // constructor
        private EventWorkPublicDosimetry() {}

        /// <summary>
        /// An IAEAEventID of DBNull makes the base call throw InvalidCastException. Columns read
        /// with a (string) cast must hold text, while those read with ToString also accept numbers;
        /// e.g. a NumberInGroup of 3 becomes "3".
        /// </summary>
        public EventWorkPublicDosimetry(IDataReader reader)
            : base((string)reader["IAEAEventID"])
        {            
            _groupPerson_ID = (reader["GroupPerson_ID"] is DBNull) ? "" : (string)reader["GroupPerson_ID"];
            _workPubPatient = (reader["WorkPubPatient"] is DBNull) ? "" : (string)reader["WorkPubPatient"];
            _numberInGroup = (reader["NumberInGroup"] is DBNull) ? "" : reader["NumberInGroup"].ToString();
            _wholeBodyMaxDose = (reader["WholeBodyMaxDose"] is DBNull) ? "" : reader["WholeBodyMaxDose"].ToString();
            _wholeBodyMaxUnits = (reader["WholeBodyMaxUnits"] is DBNull) ? "" : reader["WholeBodyMaxUnits"].ToString();
            _localDoseMax = (reader["LocalDoseMax"] is DBNull) ? "" : reader["LocalDoseMax"].ToString();
            _localDoseMaxUnits = (reader["LocalDoseMaxUnits"] is DBNull) ? "" : reader["LocalDoseMaxUnits"].ToString();
            _localSite = (reader["LocalSite"] is DBNull) ? "" : reader["LocalSite"].ToString();
            _therapy_Diag = (reader["Therapy_Diag"] is DBNull) ? "" : reader["Therapy_Diag"].ToString();
            _perCentDoseDev = (reader["PerCentDoseDev"] is DBNull) ? "" : reader["PerCentDoseDev"].ToString();
            _over_Under = (reader["Over_Under"] is DBNull) ? "" : reader["Over_Under"].ToString();
            _dosimetryComments = (reader["DosimetryComments"] is DBNull) ? "" : reader["DosimetryComments"].ToString();
            // The exceed-limit columns must hold booleans when present; DBNull reads as false.
            _exceedLimitsWB = (reader["ExceedLimitsWB"] is DBNull) ? false : (bool)reader["ExceedLimitsWB"];
            _exceedLimitsExt = (reader["ExceedLimitsExt"] is DBNull) ? false : (bool)reader["ExceedLimitsExt"];
        }

        /// <summary>
        /// Adds to the class-wide list, not to this instance, so the handle returned by CreateTable
        /// sees every loaded row.
        /// </summary>
        protected override void AddNewRow(IDataReader reader)
        {
            data.Add(new EventWorkPublicDosimetry(reader));
        }

        protected override string GetCommandString()
        {
            return commandString;
        }
    }

    /// <summary>
    /// Row type for the event master query. Dates are held as yyyy.MM.dd strings alongside the text
    /// and flag columns, and IsValid applies only the first criterion that is set.
    /// </summary>
    public class EventMaster : RADEVTable
    {       
        protected const string commandString = "SELECT * FROM [RADEV Report - Event Master]()";
        protected const string sourceName = "RADEVData_RADEV_Summary";
        
        private string _eventDate = "";
        private string _contactCrossRef = "";
        private string _narrative = "";
        private string _installationName = "";
        private string _generalUseSector = "";
        private string _specificPractice = "";
        private string _detailOfPractice = "";
        private string _correctiveAction = "";
        private string _lessonsLearned = "";
        private string _contactOrganization = "";
        private string _region = "";
        private string _facility = "";
        private string _extOnSite = "";
        private bool _extWidespread = false;
        private string _eRLOrganisational = "";
        private bool _eRLRegional = false;
        private bool _eRLNational = false;
        private bool _eRLBilateral = false;
        private bool _eRLInternational = false;
        private bool _sentToIAEA = false;
        private string _countryCode = "";
        private string _lastDateSentToIAEA = "";
        
        public string Facility 
        { get { return _facility; } }

        public string ContactOrganization 
        { get { return _contactOrganization; } }

        public string Region 
        { get { return _region; } }

        public string CountryCode 
        { get { return _countryCode; } }

        public string LastDateSentToIAEA 
        { get { return _lastDateSentToIAEA; } }

        public string ExtOnSite 
        { get { return _extOnSite; } }

        public bool ExtWidespread 
        { get { return _extWidespread; } }

        public string ERLOrganisational 
        { get { return _eRLOrganisational; } }

        public bool ERLRegional 
        { get { return _eRLRegional; } }

        public bool ERLNational 
        { get { return _eRLNational; } }

        public bool ERLBilateral 
        { get { return _eRLBilateral; } }

        public bool ERLInternational 
        { get { return _eRLInternational; } }

        public string LessonsLearned 
        { get { return _lessonsLearned; } }

        public string CorrectiveAction 
        { get { return _correctiveAction; } }

        public string DetailOfPractice 
        { get { return _detailOfPractice; } }

        public string SpecificPractice 
        { get { return _specificPractice; } }

        public string GeneralUseSector 
        { get { return _generalUseSector; } }

        public string InstallationName 
        { get { return _installationName; } }

        public string Narrative 
        { get { return _narrative; } }
        
        public string ContactCrossRef 
        { get { return _contactCrossRef; } }

        public string EventDate 
        { get { return _eventDate; } }

        /// <summary>
        /// Splits the comma-separated sector text and trims leading spaces only; e.g. "Medical,
        /// Industry ,Research" gives "Medical", "Industry " and "Research". An empty field gives a
        /// list holding one empty string.
        /// </summary>
        public List<string> GenaralUseSectors
        {
            get
            {
                List<string> list = new List<string>();
                string[] temp = _generalUseSector.Split(',');
                foreach (string item in temp)
                    list.Add(item.TrimStart());
                return list;
            }
        }

        /// <summary>
        /// Shared row store for EventMaster, cleared by CreateInstatce and filled by AddNewRow.
        /// </summary>
        private static List<RADEVTable> data = new List<RADEVTable>();

        public static RADEVTable CreateInstatce()
        {
            data.Clear();
            return new EventMaster();
        }

        public override List<RADEVTable> GetData()
        {
            return data;
        }

        public override string GetSourceName()
        {
            return sourceName;
        }

        /// <summary>
        /// Tests only the first criterion that is set, in this order: AllRecords,
        /// ContactOrganization, EndDate, event ID range, region, installation name, specific
        /// practice, facility. If none is set, no row matches. E.g. criteria carrying both a region
        /// and a facility filter on region alone.
        /// </summary>
        public override bool IsValid(RADEVCriterias criterias)
        {
            if (criterias.AllRecords)            
                return true;            
            else if(criterias.ContactOrganization != "")            
                return criterias.ContactOrganization == _contactOrganization;
            else if (criterias.EndDate != DateTime.MinValue)            
                if (this.EventDate == "")                
                    return criterias.EndDate >= DateTime.Now && criterias.StartDate >= DateTime.Now;                
                else                
                    return criterias.EndDate >= DateTime.Parse(this.EventDate) && criterias.StartDate <= DateTime.Parse(this.EventDate);                
            else if (criterias.FromEvetnID != "")            
                return (IAEAEventID.CompareTo(criterias.FromEvetnID) == 1 || IAEAEventID.CompareTo(criterias.FromEvetnID) == 0) &&
                        (IAEAEventID.CompareTo(criterias.ToEvetnID) == -1 || IAEAEventID.CompareTo(criterias.ToEvetnID) == 0);           
            else if (criterias.IAEARegion != "")            
                return _region == criterias.IAEARegion;            
            else if (criterias.InstalationName != "")           
                return InstallationName == criterias.InstalationName;           
            else if (criterias.SpecificPractice != "")            
                return SpecificPractice.Contains(criterias.SpecificPractice);            
            else if (criterias.Facility != "")            
                return Facility == criterias.Facility;            
            else            
                return false;            
        }

        // constructor
        private EventMaster() {}

        /// <summary>
        /// Date columns must hold DateTime values when not DBNull and are stored as yyyy.MM.dd, the
        /// form IsValid parses back. Text columns read with a (string) cast must hold strings,
        /// while CountryCode and Facility use ToString, so they also accept non-text values.
        /// </summary>
        protected EventMaster(IDataReader reader) : base((string)reader["IAEAEventID"])
        {                                                
            _eventDate = (reader["EventDate"] is DBNull) ? "" : ((DateTime)reader["EventDate"]).ToString("yyyy.MM.dd");
            _contactCrossRef = (reader["ContactCrossRef"] is DBNull) ? "" : (string)reader["ContactCrossRef"];
            _narrative = (reader["Narrative"] is DBNull) ? "" : (string)reader["Narrative"];
            _installationName = (reader["InstallationName"] is DBNull) ? "" : (string)reader["InstallationName"];
            _generalUseSector = (reader["GeneralUseSector"] is DBNull) ? "" : (string)reader["GeneralUseSector"];
            _specificPractice = (reader["SpecificPractice"] is DBNull) ? "" : (string)reader["SpecificPractice"];
            _detailOfPractice = (reader["DetailOfPractice"] is DBNull) ? "" : (string)reader["DetailOfPractice"];
            _correctiveAction = (reader["CorrectiveAction"] is DBNull) ? "" : (string)reader["CorrectiveAction"];
            _lessonsLearned = (reader["LessonsLearned"] is DBNull) ? "" : (string)reader["LessonsLearned"];
            _contactOrganization = (reader["ContactOrganization"] is DBNull) ? "" : (string)reader["ContactOrganization"];
            _region = (reader["Region"] is DBNull) ? "" : (string)reader["Region"];
            _extOnSite = (reader["ExtOnSite"] is DBNull) ? "" : (string)reader["ExtOnSite"];
            _extWidespread = (reader["ExtWidespread"] is DBNull) ? false : (bool)reader["ExtWidespread"];
            _eRLOrganisational = (reader["ERLOrganisational"] is DBNull) ? "" : (string)reader["ERLOrganisational"];
            _eRLRegional = (reader["ERLRegional"] is DBNull) ? false : (bool)reader["ERLRegional"];
            _eRLNational = (reader["ERLNational"] is DBNull) ? false : (bool)reader["ERLNational"];
            _eRLBilateral = (reader["ERLBilateral"] is DBNull) ? false : (bool)reader["ERLBilateral"];
            _eRLInternational = (reader["ERLInternational"] is DBNull) ? false : (bool)reader["ERLInternational"];
            _lastDateSentToIAEA = (reader["LastDateSentToIAEA"] is DBNull) ? "" : ((DateTime)reader["LastDateSentToIAEA"]).ToString("yyyy.MM.dd");
            _countryCode = (reader["CountryCode"] is DBNull) ? "" : reader["CountryCode"].ToString();
            _sentToIAEA = (reader["SentToIAEA"] is DBNull) ? false : (bool)reader["SentToIAEA"];
            _facility = (reader["Facility"] is DBNull) ? "" : reader["Facility"].ToString();
        }

        protected override void AddNewRow(IDataReader reader)
        {
            data.Add(new EventMaster(reader));
        }

        protected override string GetCommandString()
        {
            return commandString;
        }
    }
}
