/*
 * Builds one search filter as SQL text. The constructor stores a format template and a table name,
 * SetParameters fills the template, and GetFilterString wraps the result as an id subselect or as
 * a JOIN clause.
 */
namespace SOLLAVIA.Common.RADEVSearchClasses
{
    public class RADEVSearchCriteria
    {
        protected string _filterCommand = "";
        protected string _filterString = "";
        protected string _tableName = "";

        public RADEVSearchCriteria(string filterCommand, string tableName)
        {
            _filterCommand = filterCommand;
            _tableName = tableName;
        }

        public void SetParameters(string[] parameters)
        {
            object[] safeParameters = parameters;
            if (parameters != null)
            {
                safeParameters = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                    safeParameters[i] = parameters[i] == null ? null : parameters[i].Replace("'", "''");
            }
            _filterString=string.Format(_filterCommand, safeParameters);
        }
        public string GetFilterString(bool isOR)
        {
            // In the JOIN form a literal {0} stays in the output for a later string.Format to
            // fill: for table T it yields JOIN filter [T] ON [T].ID=[{0}].ID.
            return isOR? " select id from " + _filterString + " ": string.Format(" JOIN {0} [{1}] ON [{1}].ID=[{2}].ID", _filterString, _tableName,"{0}");
        }
    }
}
