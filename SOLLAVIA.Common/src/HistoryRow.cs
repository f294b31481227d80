/*
 * Turns one history entry into display strings: a formatted timestamp, the user, the operation
 * name, the field name and the field value. All five stay settable after construction.
 */
using System;

using SOLLAVIA.Common.MessageManagement;

namespace SOLLAVIA.Common {
	public class HistoryRow {
		private string date;
		private string userName;
		private string operation;
		private string fieldName;
		private string fieldValue;
		public string Date {
			get => date;
			set => date = value;
		}
		public string UserName {
			get => userName;
			set => userName = value;
		}
		public string Operation {
			get => operation;
			set => operation = value;
		}
		public string FieldName {
			get => fieldName;
			set => fieldName = value;
		}
		public string FieldValue {
			get => fieldValue;
			set => fieldValue = value;
		}

		public HistoryRow(DateTime date, string userName, Message.ModificationType operation, string fieldName, string fieldValue) {
			// Keeps minutes but drops seconds, and shows the year as two digits.
			Date = date.ToString("dd.MM.yy HH:mm");
			UserName = userName;
			// Stores the enum member's name, not its numeric value.
			Operation = operation.ToString();
			FieldName = fieldName;
			FieldValue = fieldValue;
		}
	}
}
