using System;
using System.Collections.Generic;
using SOLLAVIA.Common.UserManagement;

namespace SOLLAVIA.Common.MessageManagement
{
    [Serializable]
    public class Message
    {
        #region Static members and fields

        private static Dictionary<ModificationType, ModificationTypeData> modificationTypesDictionary = null;
        public static Dictionary<ModificationType, ModificationTypeData> ModificationTypesDictionary
        {
            get { return modificationTypesDictionary; }
            set { modificationTypesDictionary = value; }
        }

        private static Dictionary<ValidationStatus, ValidationStatusData> validationStatusesDictionary = null;
        public static Dictionary<ValidationStatus, ValidationStatusData> ValidationStatusesDictionary
        {
            get { return validationStatusesDictionary; }
            set { validationStatusesDictionary = value; }
        }

        private static Dictionary<MessageType, MessageTypeData> messageTypesDictionary = null;
        public static Dictionary<MessageType, MessageTypeData> MessageTypesDictionary
        {
            get { return messageTypesDictionary; }
            set { messageTypesDictionary = value; }
        }

        #endregion Static members and fields


        #region Private and protected fields

        private int id;

        private int userFromID;
        private string userFromName;
        private int? userToID;
        private string userToName = string.Empty;
        private int tableID;
        private string tableName;
        private int rowID;
        private int historyRowID;
        private string comment = string.Empty;
        private ModificationType modificationType;
        private ValidationStatus validationStatus;
        private DateTime timeStamp;
        private MessageType type = MessageType.Validation;

        #endregion Private and protected fields


        #region Public properties

        /// <summary>
        /// Unique identifier of the Message.
        /// </summary>
        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// ID of the user sending the message.
        /// </summary>
        public int UserFromID
        {
            get { return userFromID; }
            set { userFromID = value; }
        }

        /// <summary>
        /// Name of user sending the message.
        /// </summary>
        public string UserFromName
        {
            get { return userFromName; }
            set { userFromName = value; }
        }

        /// <summary>
        /// ID of user that is destination of the message.
        /// Null if no specific user (like for example a generic validation message).
        /// </summary>
        public int? UserToID
        {
            get { return userToID; }
            set { userToID = value; }
        }

        /// <summary>
        /// User that is destination of the message.
        /// </summary>
        public string UserToName
        {
            get { return userToName; }
            set { userToName = value; }
        }

        /// <summary>
        /// Unique ID of the table this message concerns.
        /// </summary>
        public int TableID
        {
            get { return tableID; }
            set { tableID = value; }
        }

        /// <summary>
        /// Name of the table this message concerns.
        /// </summary>
        public string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }

        /// <summary>
        /// Unique ID of the specific row this message concerns.
        /// </summary>
        public int RowID
        {
            get { return rowID; }
            set { rowID = value; }
        }

        /// <summary>
        /// Unique ID of the specific row in history table this message concerns.
        /// </summary>
        public int HistoryRowID
        {
            get { return historyRowID; }
            set { historyRowID = value; }
        }

        /// <summary>
        /// Optionary comment of person sending the message.
        /// </summary>
        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        /// <summary>
        /// Tyoe of modification message involving practically affected table row.
        /// </summary>
        public ModificationType Modification
        {
        	get { return modificationType; }
        	set { modificationType = value; }
        }

		public ModificationTypeData ModificationData
		{
			get { return modificationTypesDictionary[modificationType]; }
		}

        public string ModificationVisibleName
        {
            get { return ModificationData.VisibleName; }
        }

        /// <summary>
        /// Validation status of the message.
        /// </summary>
        public ValidationStatus Validation
        {
        	get { return validationStatus; }
        	set { validationStatus = value; }
        }

		public ValidationStatusData ValidationData
		{
			get { return validationStatusesDictionary[validationStatus]; }
		}

        public string ValidationVisibleName
        {
            get { return ValidationData.VisibleName; }
        }

        /// <summary>
        /// Date when the message has benn saved to database.
        /// </summary>
        public DateTime TimeStamp
        {
        	get { return timeStamp; }
        	set { timeStamp = value; }
        }

        public MessageType Type
        {
            get { return type; }
            set { type = value; }
        }

        public MessageTypeData TypeData
        {
            get { return MessageTypesDictionary[Type]; }
        }

        #endregion Public properties


        #region Public constructors

        public Message()
        {
        }

        public Message(System.Data.IDataRecord record)
        {
            ID = (int)record["PK Message ID"];
            userFromID = (int)record["FK User-From ID"];
            userFromName = record["User-From Name"].ToString();
            if (!(record["FK User-To ID"] is DBNull))
            {
                userToID = (int)record["FK User-To ID"];
                userToName = record["User-To Name"].ToString();
            }
            tableID = (int)record["FK Table ID"];
            tableName = record["Table Name"].ToString();
            rowID = (int)record["Row ID"];
            historyRowID = record["History Row ID"] is DBNull ? 0 : (int)record["History Row ID"];
            comment = record["Comment"].ToString();
            modificationType = (ModificationType)Enum.Parse(typeof(ModificationType), record["Modification Type Name"].ToString());
            validationStatus = (ValidationStatus)Enum.Parse(typeof(ValidationStatus), record["Validation Status Name"].ToString());
            timeStamp = (DateTime)record[Constants.TIME_STAMP_FIELD_NAME];
            type = (MessageType)Enum.Parse(typeof(MessageType), record["Message Type Name"].ToString());
        }

        #endregion Public constructors


        #region Public data classes, structs and enums

        #region Subcategory classes

        /// <summary>
        /// Additional data stored for message ModificationTypes.
        /// </summary>
        /// <remarks>
        /// <para>One static instance for each ModificationTypeal status in Message.ModificationTypesDictionary used for including additional
        /// information about particular ModificationType into validation message (the program does not process and store the message as a whole
        /// but parses it first for additional data).
        /// </para>
        /// <para>
        /// The ValidationStatus data are identifed in a Message.ModificationTypesDictionary by their ModificationType code (corresponding with
        /// Message."Modification Type Name" column in database).
        /// </para>
        /// </remarks>
        public class ModificationTypeData
        {
            private int id;
            private string name;
            private string visibleName;

            /// <summary>
            /// Unique ID of data.
            /// </summary>
            public int ID
            {
            	get { return id; }
            }

            /// <summary>
            /// ModificationType of the message.
            /// </summary>
            public ModificationType Type
            {
                get { return (ModificationType)Enum.Parse(typeof(ModificationType), name); }
            }

            /// <summary>
            /// User-friendly representation of object data (searched while converting message as string and used for validation situations
            /// where some record is included to validation queue.
            /// </summary>
            public string VisibleName
            {
        	    get { return visibleName; }
            }

            /// <summary>
            /// Used by XML Serializator
            /// </summary>
            public ModificationTypeData()
            {
            }

            /// <summary>
            /// Standard constructor.
            /// </summary>
            /// <param name="record"></param>
            public ModificationTypeData(System.Data.IDataRecord record)
            {
                id = (int)record["PK Modification Type ID"];
                name = record["Modification Type Name"].ToString();
                visibleName = record["Modification Type Visible Name"].ToString();
            }
        }

        /// <summary>
        /// Additional data stored for message ValidationStatuses.
        /// </summary>
        /// <remarks>
        /// <para>One static instance for each ValidationStatusal status in Message.ValidationStatusesDictionary used for including additional
        /// information about particular ValidationStatus into validation message (the program does not process and store the message as a whole
        /// but parses it first for additional data).
        /// </para>
        /// <para>
        /// The ValidationStatus data are identifed in a Message.ValidationStatusesDictionary by their ValidationStatus code (corresponding with
        /// Message."ValidationStatus Name" column in database).
        /// </para>
        /// </remarks>
        /// <seealso cref="Message.ValidationStatusesDictionary"/>
        public class ValidationStatusData
        {
            private int id;
            private string name;
            private string visibleName;

            /// <summary>
            /// Unique ID of data.
            /// </summary>
            public int ID
            {
                get { return id; }
            }

            public ValidationStatus Type
            {
                get { return (ValidationStatus)Enum.Parse(typeof(ValidationStatus), name); }
            }

            public string VisibleName
            {
        	    get { return visibleName; }
            }

            /// <summary>
            /// Used by XML Deserializator.
            /// </summary>
            public ValidationStatusData()
            {
            }

            public ValidationStatusData(System.Data.IDataRecord record)
            {
                id = (int)record["PK Validation Status ID"];
                name = record["Validation Status Name"].ToString();
                visibleName = record["Validation Status Visible Name"].ToString();
            }
        }

        /// <summary>
        /// Additional data stored for message MessageTypes.
        /// </summary>
        /// <remarks>
        /// <para>One static instance for each MessageTypeal status in Message.MessageTypesDictionary used for including additional
        /// information about particular MessageType into validation message (the program does not process and store the message as a whole
        /// but parses it first for additional data).
        /// </para>
        /// <para>
        /// The MessageType data are identifed in a Message.MessageTypesDictionary by their MessageType code (corresponding with
        /// Message."MessageType Name" column in database).
        /// </para>
        /// </remarks>
        /// <seealso cref="Message.MessageTypesDictionary"/>
        public class MessageTypeData : DBTypeObject
        {
            /// <summary>
            /// MessageType of the message.
            /// </summary>
            public MessageType Type
            {
                get { return (MessageType)Enum.Parse(typeof(MessageType), name); }
            }

            /// <summary>
            /// Used by XML Serializator
            /// </summary>
            public MessageTypeData() : base()
            {
            }

            /// <summary>
            /// Standard constructor.
            /// </summary>
            /// <param name="record"></param>
            public MessageTypeData(System.Data.IDataRecord record) : base()
            {
                id = (int)record["PK Message Type ID"];
                name = record["Message Type Name"].ToString();
                visibleName = record["Message Type Visible Name"].ToString();
            }
        }

        #endregion Subcategory classes

        #region Enumerations

        public enum ModificationType
        {
            Add, Edit, Delete
        }

        public enum ValidationStatus
        {
            NotValidated, Released, Rejected
        }

        public enum MessageType
        {
            Validation, AccountRequest
        }

        #endregion Enumerations

        #endregion Public data classes, structs and enums
    }
}
