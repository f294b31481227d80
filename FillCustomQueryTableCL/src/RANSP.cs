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
        protected override string GetQuery(string inputQueru)
        {
            string strToSearch = "AS";
            int index = inputQueru.IndexOf(strToSearch, System.StringComparison.CurrentCultureIgnoreCase) + strToSearch.Length;
            while (!char.IsWhiteSpace(inputQueru[index]) || !char.IsWhiteSpace(inputQueru[index - strToSearch.Length - 1]))
                index = inputQueru.IndexOf(strToSearch, index, System.StringComparison.CurrentCultureIgnoreCase) + strToSearch.Length;

            return inputQueru.Substring(index, inputQueru.Length - index);
        }

        private static string QueryTypeName = "RAN Autogeneration";
    }
}
