/*
 * Carries the working state for validating a message against a table and its history table. It
 * holds four parallel groups, each made of a DataSet, a SqlDataAdapter and a list of FieldData
 * values: validation data, current data, validation history data and history data. Four flags
 * record whether multilookup rows must be inserted or deleted, split into current and history. No
 * method here fills, saves or compares anything, so the order in which these members are filled
 * and used is set entirely by the code that uses the class.
 */
using System.Collections.Generic;
using SOLLAVIA.Common.TableManagement;
using System.Data;
using System.Xml.Serialization;
using System.Data.SqlClient;

namespace SOLLAVIA.Common.MessageManagement
{
	public class ValidationData
	{
		/// <summary>
		/// The message, both tables, all four adapters and all four row lists stay null until
		/// assigned.
		/// </summary>
		private Message message;
		private Table table;
		private Table historyTable;
		/// <summary>
		/// Each DataSet starts empty rather than null, so it can be filled by an adapter without
		/// being created first.
		/// </summary>
		private DataSet validationDataSet = new DataSet();
		/// <summary>
		/// Null until set; filling ValidationDataSet through it needs one to be assigned.
		/// </summary>
		private SqlDataAdapter validationDataAdapter;
		/// <summary>
		/// The FieldData lists start as null, so callers must assign them before adding or reading
		/// values.
		/// </summary>
		private List<FieldData> validationRowValues;
		private DataSet dataSet = new DataSet();
		private SqlDataAdapter dataAdapter;
		private List<FieldData> currentRowValues;
		/// <summary>
		/// The history groups mirror the current ones, one for validation and one for the stored
		/// history rows.
		/// </summary>
		private DataSet validationHistoryDataSet = new DataSet();
		private SqlDataAdapter validationHistoryDataAdapter;
		private List<FieldData> validationHistoryRowValues;
		private DataSet historyDataSet = new DataSet();
		private SqlDataAdapter historyDataAdapter;
		private List<FieldData> historyRowValues;
		/// <summary>
		/// All four multilookup flags start false and only change when a caller sets them.
		/// </summary>
		private bool multilookupInsertionNeeded = false;
		private bool multilookupDeletionNeeded = false;
		private bool historyMultilookupInsertionNeeded = false;
		private bool historyMultilookupDeletionNeeded = false;

		public Message Message
		{
			get { return message; }
			set { message = value; }
		}

		public Table Table
		{
			get { return table; }
			set { table = value; }
		}

		public Table HistoryTable
		{
			get { return historyTable; }
			set { historyTable = value; }
		}

		public SqlDataAdapter ValidationDataAdapter
		{
			get { return validationDataAdapter; }
			set { validationDataAdapter = value; }
		}

		public DataSet ValidationDataSet
		{
			get { return validationDataSet; }
			set { validationDataSet = value; }
		}

		public List<FieldData> ValidationRowValues
		{
			get { return validationRowValues; }
			set { validationRowValues = value; }
		}

		public SqlDataAdapter DataAdapter
		{
			get { return dataAdapter; }
			set { dataAdapter = value; }
		}

		public DataSet DataSet
		{
			get { return dataSet; }
			set { dataSet = value; }
		}

		public List<FieldData> CurrentRowValues
		{
			get { return currentRowValues; }
			set { currentRowValues = value; }
		}

		public SqlDataAdapter ValidationHistoryDataAdapter
		{
			get { return validationHistoryDataAdapter; }
			set { validationHistoryDataAdapter = value; }
		}

		public DataSet ValidationHistoryDataSet
		{
			get { return validationHistoryDataSet; }
			set { validationHistoryDataSet = value; }
		}

		public List<FieldData> ValidationHistoryRowValues
		{
			get { return validationHistoryRowValues; }
			set { validationHistoryRowValues = value; }
		}

		public SqlDataAdapter HistoryDataAdapter
		{
			get { return historyDataAdapter; }
			set { historyDataAdapter = value; }
		}

		public DataSet HistoryDataSet
		{
			get { return historyDataSet; }
			set { historyDataSet = value; }
		}

		public List<FieldData> HistoryRowValues
		{
			get { return historyRowValues; }
			set { historyRowValues = value; }
		}

		public bool MultilookupInsertionNeeded
		{
			get { return multilookupInsertionNeeded; }
			set { multilookupInsertionNeeded = value; }
		}

		public bool MultilookupDeletionNeeded
		{
			get { return multilookupDeletionNeeded; }
			set { multilookupDeletionNeeded = value; }
		}

		public bool HistoryMultilookupInsertionNeeded
		{
			get { return historyMultilookupInsertionNeeded; }
			set { historyMultilookupInsertionNeeded = value; }
		}

		public bool HistoryMultilookupDeletionNeeded
		{
			get { return historyMultilookupDeletionNeeded; }
			set { historyMultilookupDeletionNeeded = value; }
		}
	}

}
