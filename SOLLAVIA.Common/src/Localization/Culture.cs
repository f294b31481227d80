/*
 * Describes a supported language, built either from a Windows LCID through CultureInfo or from a
 * database record whose primary key also serves as the LCID.
 */
namespace SOLLAVIA.Common.Localization
{
    [System.Serializable]
    public class Culture : DBObject
    {
        public int ID
        {
            get { return id; }
        }
        public string Name
        {
            get { return name; }
        }
        string englishName;

        public string EnglishName
        {
            get { return englishName; }
        }

        private bool rightToLeft = false;

        public bool RightToLeft
        {
            get { return rightToLeft; }
            set { rightToLeft = value; }
        }

        int lcid;

        public int LCID
        {
            get { return lcid; }
        }

        public Culture()
        {
        }

        public Culture(int lcid)
        {
            // Throws if the LCID does not name a culture known to the system. Name takes the
            // native-language display name.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(lcid);
            id = lcid;
            name = culture.NativeName;
            englishName = culture.EnglishName;
            this.lcid = lcid;
        }

        public Culture(System.Data.IDataRecord record)
        {
            id = (int) record["PK Supported Language ID"];
            name = record["Supported Language Name"].ToString();
            englishName = record["Supported Language English Name"].ToString();
            // The cast throws if the column is DBNull.
            rightToLeft = (bool)record["Right To Left"];
            // The same key column fills both id and lcid, so the two are always equal for cultures
            // built from records.
            lcid = (int)record["PK Supported Language ID"];
        }
    }
}
