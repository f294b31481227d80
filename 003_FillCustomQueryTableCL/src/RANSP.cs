namespace FillCustomQueryTableCL
{
    public class RANSP : Query
    {
        public RANSP(string name) : base(name, QueryTypeName)
        {
        }

        /// <summary>
        /// Returns the text after the first standalone AS, meaning one preceded by a newline or
        /// space and followed by a carriage return or space, so words such as CASE are passed over.
        /// </summary>
        protected override string GetQuery(string inputQueru)
        {
            string strToSearch = "AS";
            int index = inputQueru.IndexOf(strToSearch, System.StringComparison.CurrentCultureIgnoreCase) + strToSearch.Length;
            while (!(inputQueru[index] == '\r' || inputQueru[index] == ' ') ||
                   !(inputQueru[index - strToSearch.Length - 1] == '\n' || inputQueru[index - strToSearch.Length - 1] == ' '))
                index = inputQueru.IndexOf(strToSearch, index, System.StringComparison.CurrentCultureIgnoreCase) + strToSearch.Length;

            return inputQueru.Substring(index, inputQueru.Length - index);
        }

        private static string QueryTypeName = "RAN Autogeneration";
    }
}
