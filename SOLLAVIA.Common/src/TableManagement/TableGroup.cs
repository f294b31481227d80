/*
 * Holds one table group and its acceptance flag; the record constructor copies the ID and name
 * columns and treats any nonzero Accepted byte as true.
 */
using System.Data;

namespace SOLLAVIA.Common.TableManagement
{
    public class TableGroup : DBObject
    {
        private bool accepted;
        public bool Accepted
        {
            get { return accepted; }
            set { accepted = value; }
        }

        public TableGroup() { }

        public TableGroup(IDataRecord record)
        {            
            ID = (int)record["PK Table Group ID"];
            Name = record["Table Group Name"].ToString();
            accepted = ((byte)record["Accepted"] == 0) ? false : true;
        }	
    }
}
