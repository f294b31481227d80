namespace SOLLAVIA.Common
{
	/// <summary>
	///  Provides constant names and values used throughout the application.
	/// </summary>
	public class Constants
	{
        /// <summary>
        /// All members are const, so each assembly that uses them gets the value copied in when it
        /// compiles. After changing one, rebuild those assemblies or they keep the old text.
        /// </summary>
        public const string DEFAULT_LANGUAGE        = "English (Internal System)";
        /// <summary>
        /// This is a one-character string, so it can be joined with names without converting a
        /// char.
        /// </summary>
        public const string SEPARATOR = ".";

        /// <summary>
        /// String, used to indicate the mask, which is expected not to be asssigned to any category.
        /// </summary>
        public const string ALL_CATEGORIES                      = "All Main menus";
        /// <summary>
        /// String, used to indicate the mask, which is expected not to be asssigned to any subcategory.
        /// </summary>
        public const string ALL_SUBCATEGORIES                   = "All Submenus";
        /// <summary>
        /// String, used to indicate all menu items.
        /// </summary>
        public const string ALL_MASKS                           = "All Menu items";
        /// <summary>
        /// Region name used to indicate all regions.
        /// </summary>
        public const string ALL_REGIONS                         = "All Regions";
        /// <summary>
        /// District name used to indicate all district.
        /// </summary>
        public const string ALL_DISTRICTS                       = "All Districts";
        /// <summary>
        /// Facility name used to indicate all facilities.
        /// </summary>
        public const string ALL_FACILITIES                      = "All Facilities";

        /// <summary>
        /// String, used to indentify a category.
        /// </summary>
        public const string CATEGORY_NAME_ADMINISTRATION        = "Administration";
        /// <summary>
        /// String, used to indentify a category.
        /// </summary>
        public const string CATEGORY_NAME_REGULATORY_SYSTEM     = "Regulatory System";
        /// <summary>
        /// String, used to indentify a category.
        /// </summary>
        public const string CATEGORY_NAME_INPUT                 = "Input";
        /// <summary>
        /// String, used to indentify a category.
        /// </summary>
        public const string CATEGORY_NAME_STATISTICS            = "Statistics";
        /// <summary>
        /// String, used to indentify a category.
        /// </summary>
        public const string CATEGORY_NAME_MESSAGEBOX            = "Message Box";
        /// <summary>
        /// String, used to indentify a category.
        /// </summary>
        public const string CATEGORY_NAME_QUERY               = "Query";
        /// <summary>
        /// String, used to indentify a category.
        /// </summary>
        public const string CATEGORY_NAME_TOOLS                 = "Tools";

        /// <summary>
        /// Name of the primary key parameter.
        /// </summary>
        public const string PK_PARAMETER_NAME                   = "PK";
        /// <summary>
        /// Name of the user paramter.
        /// </summary>
        public const string USER_PARAMETER_NAME                 = "User";
        /// <summary>
        /// Name of the facility parameter.
        /// </summary>
        public const string FACILITY_PARAMETER_NAME             = "Facility";
        /// <summary>
        /// Name of the department paramter.
        /// </summary>
        public const string DEPARTMENT_PARAMETER_NAME           = "Department";
        /// <summary>
        /// Name of the nonconformity major category parameter.
        /// </summary>
        public const string NON_COMPLIANCE_MAJOR_CATEGORY_PARAMETER_NAME    = "NonComplianceMajorCategory";
        /// <summary>
        /// Name of the nonconformity category parameter.
        /// </summary>
        public const string NON_COMPLIANCE_CATEGORY_PARAMETER_NAME  = "Category";

        /// <summary>
        /// Table name in the database for the facility.
        /// </summary>
        public const string FACILITY_TABLE_NAME                 = "Facility";
        /// <summary>
        /// This equals FACILITY_TABLE_NAME plus HISTORY_TABLE_SUFFIX: "Facility" + " History" gives
        /// "Facility History". Rename the three together or they stop matching.
        /// </summary>
        public const string FACILITY_HISTORY_TABLE_NAME         = "Facility History";
        /// <summary>
        /// Table name in the database for the department.
        /// </summary>
        public const string DEPARTMENT_TABLE_NAME               = "Department";
        /// <summary>
        /// The same rule applies here: "Department" + " History" gives "Department History".
        /// </summary>
        public const string DEPARTMENT_HISTORY_TABLE_NAME       = "Department History";
        /// <summary>
        /// Table name in the database for the authorization.
        /// </summary>
        public const string AUTHORIZATION_TABLE_NAME            = "Authorization";
        /// <summary>
        /// Name of the field Authorization Type in the Authorization table of the database.
        /// </summary>
        public const string AUTHORIZATION_TYPE_FIELD_NAME       = "Authorization Type";
        /// <summary>
        /// Name of the field Authorization Process Number in the Authorization table of the database.
        /// </summary>
        public const string AUTHORIZATION_PROCESS_NUMBER_FIELD_NAME       = "Authorization Process Number";
        /// <summary>
        /// Name of the field Authorization Status No in the Authorization table of the database.
        /// </summary>
        public const string AUTHORIZATION_STATUS_NUMBER_FIELD_NAME       = "Authorization Status No";
        /// <summary>
        /// Prefix used in the Authorization table names for authorization protector. 
        /// </summary>
        public const string PROTECTOR_PREFIX                    = "Protector";
        /// <summary>
        /// Prefix used in the Authorization table names for authorization evaluator. 
        /// </summary>
        public const string EVALUATOR_PREFIX                    = "Evaluator";

        /// <summary>
        /// Name of the field User defining the relationship to the User table.
        /// </summary>
        public const string USER_FK_FIELD_NAME                  = "FK User ID";
        /// <summary>
        /// Name of the field defining the validation status.
        /// </summary>
        public const string VALIDATION_STATUS_FK_FIELD_NAME     = "FK Validation Status ID";
        /// <summary>
        /// Name of the time stamp field in rows.
        /// </summary>
        public const string TIME_STAMP_FIELD_NAME               = "SOLLAVIA_TIME_STAMP";
        /// <summary>
        /// Name used for storing nonconformities.
        /// </summary>
        public const string NON_COMPLIANCE_FIELD_NAME           = "Non-Compliance";

        /// <summary>
        /// Compared with == this name matches only exactly, since string equality is ordinal and
        /// case-sensitive.
        /// </summary>
        public const string DATES_RANGE_FILTER_NAME             = "DatesRange";

        /// <summary>
        /// The two label texts read as one phrase around two dates, "Starting from &lt;start&gt;
        /// until &lt;end&gt;", which is why "until" starts in lower case.
        /// </summary>
        public const string DATE_FROM_LABEL_TEXT                = "Starting from";

        public const string DATE_UNTIL_LABEL_TEXT                = "until";

        /// <summary>
        /// Maximal length of a small text field.
        /// </summary>
        public const int SMALL_FIELD_MAX_LENGTH                 = 50;
        /// <summary>
        /// Maximal length of a medium text field.
        /// </summary>
        public const int MEDIUM_FIELD_MAX_LENGTH                = 128;
        /// <summary>
        /// Maximal length of a large text field.
        /// </summary>
        public const int LARGE_FIELD_MAX_LENGTH                 = 256;
        /// <summary>
        /// Maximal length of a memo field.
        /// </summary>
        public const int MEMO_FIELD_MAX_LENGTH                 = 2000;

        /// <summary>
        /// These are the SQL sort keywords; any other text in their place is not a valid sort
        /// direction.
        /// </summary>
        public const string SORT_ORDER_ASCENDING                = "ASC";
        public const string SORT_ORDER_DESCENDING                = "DESC";
        /// <summary>
        /// Paired with one of the directions above, the sort reads "SourceText ASC" or "SourceText
        /// DESC".
        /// </summary>
        public const string SORT_EXPRESSION                     = "SourceText";

        /// <summary>
        /// The leading space is part of the suffix, so "Department" + suffix gives "Department
        /// History". Names with spaces need bracket quoting in SQL, as in [Department History].
        /// </summary>
        public const string HISTORY_TABLE_SUFFIX                = " History";

        /// <summary>
        /// These mark a present and an absent permission with one character each. They must stay
        /// different from each other, or the two states cannot be told apart.
        /// </summary>
        public const string EXISTING_PERMISSION_CHARACTER       = "+";
        public const string NOT_EXISTING_PERMISSION_CHARACTER   = "-";


    } // End of the class.
} // End of the namespace.
