namespace FillCustomQueryTableCL
{
    public class RANSP : Query
    {
        public RANSP(string name) : base(name, QueryTypeName)
        {
        }

        /// <summary>
        /// Returns the text after the first standalone AS, meaning one preceded and followed by
        /// white space (a line end, space or tab), so words such as CASE are passed over.
        /// </summary>
        protected override string GetQuery(string inputQuery)
        {
            string strToSearch = "AS";
            int index = inputQuery.IndexOf(strToSearch, System.StringComparison.CurrentCultureIgnoreCase) + strToSearch.Length;
            while (!char.IsWhiteSpace(inputQuery[index]) || !char.IsWhiteSpace(inputQuery[index - strToSearch.Length - 1]))
                index = inputQuery.IndexOf(strToSearch, index, System.StringComparison.CurrentCultureIgnoreCase) + strToSearch.Length;

            return inputQuery.Substring(index, inputQuery.Length - index);
        }

        private static string QueryTypeName = "RAN Autogeneration";
    }
}
