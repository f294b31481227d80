/*
 * Holds the application's user-facing texts as public string constants, grouped loosely by module:
 * login, user and role management, cultures and translations, custom tables and fields, record
 * editing, custom queries and their parameters, report masks and consistency checks. Because they
 * are const, their values are copied into every referencing assembly at compile time, so a changed
 * text only appears in callers after those are rebuilt. Most are complete sentences. A few are
 * composite format templates with numbered placeholders, and a few begin with a period so they
 * read well only when appended to another sentence.
 */
using System;

namespace SOLLAVIA.Common
{
	/// <summary>
	///  Provides all the message strings used in the application.
	/// </summary>
	public class Messages
	{
		// Messages relevant to the login module.
		public const string LOGIN_ERROR_MESSAGE						= "Login failed";
        /// <summary>
        /// Success text for an account request, kept with the login texts rather than with the user
        /// management group below.
        /// </summary>
        public const string ACCOUNT_REQUEST_SAVED_MESSAGE = "The account request has been successfully sent to the administrator";
		// Messages relevant to the user management module.
		public const string USER_EXISTS_MESSAGE 					= "The specified user name already exists";
		/// <summary>
		/// USER_EXISTS_MESSAGE and USER_NOT_FOUND_MESSAGE are the two opposite outcomes of a check
		/// by user name: one reports a duplicate name, the other a missing account.
		/// </summary>
		public const string USER_NOT_FOUND_MESSAGE 					= "The specified user does not exist";
		public const string USER_COMPLETE_NAME_MISSING 				= "User's complete name is not specified";
        /// <summary>
        /// Several required-field texts add that the value may not be left blank;
        /// USER_COMPLETE_NAME_MISSING does not.
        /// </summary>
        public const string USER_EMAIL_MISSING                      = "User's e-mail address is not specified (may not be left blank)";
        /// <summary>
        /// The rule in this text applies only to active users, who need at least one of the two, a
        /// data role or a facility.
        /// </summary>
        public const string USER_DATA_ROLE_FACILIY_MISSING          = "For an active user data role or facility must be specified";
        public const string USER_NAME_EMPTY                         = "Username is not specified (may not be left blank)";
		public const string USER_PASSWORD_MISSING 					= "User's password is not specified (may not be left blank)";
		public const string NAME_IS_EMTPY							= "The specified object name is empty";
		public const string DATA_ROLE_EXISTS 						= "The specified data role already exists";
		public const string DATA_ROLE_DOES_NOT_EXIST 				= "The specified data role does not exist";
		public const string DATA_ROLE_ATTRIBUTE_EXISTS 				= "The specified data role attribute already exists";
		/// <summary>
		/// A restriction conflict is a pair of restrictions that cannot both hold;
		/// Region.RestricitonsConflict, for instance, treats All Regions together with one specific
		/// region as conflicting, while two specific regions pass.
		/// </summary>
		public const string DATA_ROLE_ATTRIBUTE_CONFLICT			= "The specified data role attribute creates restriction conflict";
		public const string PASSWORD_MISMATCH 						= "Password mismatch";
		public const string USER_ADDED 								= "The new user has been added.";
		/// <summary>
		/// Removing a user is described as locking the account, and RESTORED_LOCKED_USER and
		/// DELETE_QUESTION_USER below also describe deletion as disabling, so the texts in this
		/// area share that meaning.
		/// </summary>
		public const string USER_REMOVED_LOCKED 					= "The user account has been locked.";
		public const string USER_ACTIVATED	 						= "The user account has been activated.";
		public const string USER_ACCOUNT_REQUEST_REJECTED	 		= "The user's account request has been rejected.";
		public const string EDITTING_EXISTING_USER 					= "Edit existing user's details.";
		public const string ADDING_NEW_USER 						= "Enter new user's details.";
		public const string RESTORED_LOCKED_USER 					= "Restored previously deleted (disabled) user account.";
		public const string USER_DETAILS_SAVED 						= "User details have been successfully saved";
		public const string DATA_ROLE_ADDED							= "The new data role has been added.";
		public const string SUBCATEGORY_ADDED						= "The new menu item has been added.";
		public const string SUBCATEGORY_REMOVED						= "The menu item has been removed.";
		public const string SUBCATEGORY_SAVED						= "The menu item has been saved.";
		public const string DATA_ROLE_SAVED							= "The new data role has been saved.";
		public const string DATA_ROLE_ATTRIBUTE_ADDED				= "The new data role attribute is added.";
		public const string DATA_ROLE_ATTRIBUTE_REMOVED				= "The data role attribute is removed.";
		public const string DATA_ROLE_REMOVED						= "The data role is removed.";
		public const string DATA_ROLE_NO_MODIFICATION				= "Data role was not modified";
		public const string FUNCTION_ROLE_REMOVED					= "The functional role is removed.";
		public const string FUNCTION_ROLE_ADDED						= "New functional role is added.";
		public const string FUNCTION_ROLE_SAVED						= "The functional role is saved.";
		public const string FUNCTION_ROLE_ATTRIBUTE_ADDED			= "The functional role attribute is added.";
		public const string FUNCTION_ROLE_ATTRIBUTE_REMOVED			= "The functional role attribute is removed.";
		public const string USER_TYPE_ADDED							= "The user type is added to the functional role.";
		public const string USER_TYPE_REMOVED						= "The user type is removed from the functional role.";
		public const string CULTURE_DELETED							= "Culture has been deleted.";
		public const string CULTURE_ADDED							= "Culture has been added.";
		public const string CULTURE_SAVED							= "Culture has been saved.";
		public const string CULTURE_EXISTS							= "Culture already exists.";
		public const string FUNCTION_ROLE_NAME_MISSING				= "Funcitonal role name is missing";
		public const string FUNCTION_ROLE_NO_MODIFICATION			= "Funcitonal role was not modified";
		public const string FUNCTION_ROLE_IS_MANDATORY 				= "Functional role is a mandatory parameter.";
		/// <summary>
		/// Names the button in square brackets as [Apply]; if that caption changes, this text
		/// points users to a button that no longer exists.
		/// </summary>
		public const string MODIFICATION_PRESS_SAVE					= "Press [Apply] for saving the modificaitons";
		public const string FUNCTION_ROLE_EXISTS 					= "The specified funcitonal role already exists";
		public const string FUNCTION_ROLE_DOES_NOT_EXIST 			= "The specified funcitonal role does not exist";
		public const string FUNCTION_ROLE_ATTRIBUTE_EXISTS 			= "The specified functional role attribute already exists";
		public const string FUNCTION_ROLE_ATTRIBUTE_CONFLICT		= "The specified functional role attribute creates restriction conflict";
		public const string TABLE_ADDED								= "Custom table has been added";
        public const string HISTORY_TABLE_ADDED                     = "History table has been added";
		public const string TABLE_GROUP_ADDED						= "Custom table group has been removed";
		public const string TABLE_REMOVED							= "Custom table has been removed";
		public const string TABLE_FIELD_ADDED						= "New field has been added";
		public const string TABLE_FIELD_SAVED						= "Field has been saved";
		public const string TABLE_FIELD_REMOVED						= "Field has been removed";
		public const string TABLE_FIELD_ALREADY_EXISTS				= "Field already exists.";
		public const string TABLE_FIELD_NAME_MISSING				= "Field name is missing.";
		public const string TABLE_NAME_MISSING						= "Table name is missing.";
		public const string TABLE_ALREADY_EXISTS					= "Table already exists.";
		public const string CUSTOM_TABLE_NO_MODIFICATION			= "Table was not modified";
		public const string MODIFICATIONS_SAVED						= "Modifications have been saved";
		public const string TABLE_DOES_NOT_EXIST					= "Table does not exist.";
        public const string MASK_NAME_MISSING                       = "Mask name is missing.";
        public const string SUBCATEGORY_MISSING                     = "Select submenu item for new table.";
        public const string MASk_MISSING                            = "Select menu item for new table.";
		public const string FIELD_IS_MANDATORY						= "Field is mandatory";
		public const string WRONG_INTEGER_VALUE						= "Wrong integer value";
		public const string WRONG_RATIONAL_VALUE					= "Wrong rational value";
		public const string WRONG_DATE_VALUE						= "Wrong date value";
		/// <summary>
		/// Composite format template: {0} is the smallest allowed date, so
		/// string.Format(WRONG_MIN_DATE_VALUE, someDate) puts that date's text in place of {0}.
		/// </summary>
		public const string WRONG_MIN_DATE_VALUE					= "Date value can not be less than {0}";
		/// <summary>
		/// The placeholder order is the reverse of the field order: {0} is the until date and {1}
		/// the start date, so arguments go in as (until, start); passing (start, until) would show
		/// the two dates swapped.
		/// </summary>
		public const string WRONG_DATE_RANGE_VALUES                 = "The until date value {0} can not be less than start date value {1}";
		/// <summary>
		/// {0} is the character limit; with Constants.SMALL_FIELD_MAX_LENGTH of 50,
		/// string.Format(TEXT_TOO_LONG, 50) gives a sentence ending in 50 characters long.
		/// </summary>
		public const string TEXT_TOO_LONG							= "Text must not be more then {0} characters long";
		public const string CHANGES_SAVED							= "Changes have been saved.";
		public const string CHANGES_SENT_FOR_VALIDATION				= "Changes have been sent for validation.";
		public const string RECORD_ADDED							= "Record has been successfully added.";
		public const string RECORD_DELETED							= "Record has been successfully deleted.";
		public const string CHANGES_REJECTED						= "Changes have been rejected.";
		public const string RELEASE_QUESTION						= "Do you really want to release changes?";
		public const string DELETE_QUESTION							= "Do you really want to delete this record?";
		public const string DELETE_QUESTION_CUSTOM_TABLES			= "Do you really want to permanently delete this table?";
        public const string CREATE_HISTORY_TABLE_QUESTION         = "Do you really want to create a history table for the selected table?";
		public const string DELETE_QUESTION_CUSTOM_TABLE_FIELD		= "Do you really want to permanently delete this field?";
		/// <summary>
		/// A second, stronger wording for deleting a field, meant by its name for fields that
		/// already hold data, alongside the plain question above.
		/// </summary>
		public const string DELETE_QUESTION_CUSTOM_TABLE_FIELD_IF_NOT_EMPTY	= "This field contains data, do you really want to delete?";
		public const string DELETE_QUESTION_NODE					= "Do you really want to permanently delete this node?";
		public const string DELETE_QUESTION_USER					= "Do you really want to delete (disable) this user account?";
        public const string DELETE_QUESTION_FILE                  = "Do you really want to delete file from server?";

        public const string ACTIVATE_QUESTION_USER                  = "Do you really want to activate this user account?";
        public const string REJECT_REQUEST_QUESTION_USER            = "Do you really want to reject account request for this user?";

		public const string DELETE_QUESTION_DATA_ROLE				= "Do you really want to permanently delete this data role?";
		public const string DELETE_QUESTION_FUNCTIONAL_ROLE			= "Do you really want to permanently delete this functional role?";
		public const string DELETE_QUESTION_CUSTOM_QUERY		= "Do you really want to permanently delete this custom query?";
		public const string DELETE_QUESTION_CUSTOM_QUERY_PARAMETER	= "Do you really want to permanently delete this custom query parameter?";
		public const string DELETE_QUESTION_REPORT	= "Do you really want to permanently delete this report?";
        public const string DELETE_QUESTION_CONSISTENCY_CHECK       = "Do you really want to permanently delete this consistency check?";

        public const string DELETE_QUESTION_RECORD                  = "Do you really want to permanently delete this record?";

		public const string DISCARD_QUESTION_ROLE					= "Do you really want to discard the last modification?";
		public const string DELETE_QUESTION_CULTURE					= "Do you really want to permanently delete this culture and its translations?";
		/// <summary>
		/// Singular and plural forms of the same notice, each with one placeholder in front of the
		/// noun; the caller picks the form.
		/// </summary>
		public const string SAVED_TRANSLATION						= "{0} translation has been saved";
        public const string SAVED_TRANSLATIONS                         = "{0} translations have been saved";
        public const string AUTOCOMPLETED_TRANSLATIONS = "The repeating entries have been auto-translated";
		public const string MESSAGE_ADDED							= "New message has been added.";
		public const string MESSAGE_SAVED							= "New message has been saved.";

        /// <summary>
        /// Two distinct row states: NEW_ROW_MESSAGE for a row not stored yet,
        /// ALREADY_DELETED_ROW_MESSAGE for a row another user removed in the meantime.
        /// </summary>
        public const string NEW_ROW_MESSAGE = "Row does not exist, yet.";
        public const string ALREADY_DELETED_ROW_MESSAGE = "Row has been already deleted by another user.";
        public const string DOES_NOT_EXIST_VALIDATION_DATA          = "Validation data does not exist.";
        public const string USER_TYPE_CAN_NOT_BE_REMOVED			= "User type can not be removed from function role - there are users of this type with this functional role.";
        /// <summary>
        /// Template for a confirmation dialog: {0} receives the warning text, and the two \n
        /// escapes then leave an empty line before the question and the meaning of YES and NO,
        /// which assumes a two-button dialog.
        /// </summary>
        public const string CONSISTENCY_CHECK                       = "{0}\n\nDo you want to continue?\nClick YES to ignore this warning and save data, NO to cancel saving and rerurn to data editing";
        public const string SCRIPT_SAVED = "Script has been saved.";

        /// <summary>
        /// {0} names the recipient.
        /// </summary>
        public const string EMAIL_SENT = "Email sent to {0}.";

        /// <summary>
        /// SmtpServer and AdministratorEmailAccount are written out as setting names in Web.config;
        /// renaming those settings leaves this text pointing at the old names.
        /// </summary>
        public const string EMAIL_SETTINGS_ERROR = "Set SmtpServer and AdministratorEmailAccount settings in Web.config";
        public const string QUERY_ADDED = "Custom query has been added";
        public const string QUERY_SAVED = "The text of the query has been successfully saved in the Query table";
        public const string QUERY_REMOVED = "Custom query has been removed";

        public const string QUERY_IS_VALID = "Custom query is valid";
        public const string QUERY_CREATED = "Custom query has been successfully compiled. You can use it for SOLLAVIA customization.";
        /// <summary>
        /// QUERY_ENTER_PARAMETERS and QUERY_COMPILE_QUERY start with a period and a space, so they
        /// read as a follow-up sentence after another message rather than as messages of their own.
        /// </summary>
        public const string QUERY_ENTER_PARAMETERS = ". The Query contains parameters. Enter parameters properties on the Custom Query Parameters page and Compile Query after that. You will be able to use this query for SOLLAVIA customization only after successfull compilation.";
        public const string QUERY_COMPILE_QUERY = ". Compile Query. You will be able to use this query for SOLLAVIA customization only after successfull compilation.";
        /// <summary>
        /// The statement names are only text; this constant checks nothing by itself.
        /// </summary>
        public const string QUERY_ERROR_FORBIDDEN_STATEMENTS = "You can not use INSERT, DELETE, UPDETE statements in custom query.";

        public const string QUERY_PARAMETER_ADDED = "Custom query has been added";
        public const string QUERY_PARAMETER_SAVED = "Custom query has been saved";
        public const string QUERY_PARAMETER_REMOVED = "Custom query has been removed";
        /// <summary>
        /// Unknown is the type a QueryParameter starts with (QueryParameterType.Unknown, value 0),
        /// so this text covers parameters whose type has not been chosen yet.
        /// </summary>
        public const string QUERY_PARAMETER_UNKNOWN_EXISTS = "Choose query parameter type for parameters of Unknown type";
        /// <summary>
        /// Refers to the pair DatesRangeStartDate and DatesRangeEndDate in QueryParameterType; the
        /// text states that one without the other is not accepted.
        /// </summary>
        public const string QUERY_PARAMETER_DATES_RANGE_ERROR = "Both: Dates Range Start ate and Dates Range End Date parameters must be present";

        public const string DYNAMIC_MASK_SAVED = "Dynamic mask has been saved";


        public const string REPORT_MASK_ADDED = "Report mask has been added";
        public const string REPORT_MASK_REMOVED = "Report mask has been removed";

        public const string CONSISTENCY_CHECK_ADDED = "Consistency check has been added";
        public const string CONSISTENCY_CHECK_SAVED = "Consistency check has been saved";
        public const string CONSISTENCY_CHECK_REMOVED = "Consistency check has been removed";

        /// <summary>
        /// Spells out the result shape a search SELECT must have: at least two columns, the first
        /// an int row ID, the second a string shown in the result list box. For example, SELECT ID,
        /// Name fits and a single-column SELECT does not.
        /// </summary>
        public const string WRONG_SEARCH_SELECT = "Wrong search SELECT! The SELECT must return at least two columns. The first column must be a row ID type of int. The second column must be type of string and will be visible in result listbox.";

        /// <summary>
        /// Explains why a column cannot be made Required: existing rows still hold NULL in it.
        /// </summary>
        public const string WRONG_NECESSITY_TYPE = "It is not possible to change a necessity type to Required if table has rows with NULL values in the column, that is expected to be changed.";

        /// <summary>
        /// These two texts read as names of groups rather than as sentences shown to users.
        /// </summary>
        public const string TRANSLATION_CONTEXT =   "Diagnostics messsages";
        public const string REPORTING_CONTEXT = "Reporting";
	}
}
