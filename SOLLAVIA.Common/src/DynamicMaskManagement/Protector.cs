using System.Data;

namespace SOLLAVIA.Common.DynamicMaskManagement
{
    /// <summary>
    /// Holds the messages shown when a protected item is deleted or renamed.
    /// </summary>
    public class Protector
    {
        /// <summary>
        /// Gets or sets the deleting message.
        /// </summary>
        /// <value>The deleting message.</value>
        public string DeleteMessage
        {
            get { return deleteMessage; }
            set { deleteMessage = value; }
        }

        /// <summary>
        /// Gets or sets the renaming message.
        /// </summary>
        /// <value>The renaming message.</value>
        public string RenameMessage
        {
            get { return renameMessage; }
            set { renameMessage = value; }
        }

        private string deleteMessage;
        private string renameMessage;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public Protector()
        {
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="record">The record.</param>
        public Protector(IDataRecord record)
        {
            // ToString on a DBNull column gives an empty string, so these messages are empty
            // rather than null when the column is NULL.
            this.deleteMessage = record["Deleting Text"].ToString();
            this.renameMessage = record["Renaming Text"].ToString();
        }
    }
}
