/*
 * Reads and writes localisation data held in SQL Server through stored procedures: supported
 * languages (cultures), translation contexts and translated texts. Each database call opens its
 * own connection from DataAccessUtilities.ConnectionString and disposes it before returning, so
 * nothing is cached between calls and every read reflects the database at that moment. The culture
 * writers and SaveTranslation report failure through a ref message and a false result instead of
 * throwing, while the readers and Translate let exceptions propagate. SaveTranslations wraps
 * repeated SaveTranslation calls in one TransactionScope so a batch of edits commits or rolls back
 * together.
 */
using System;
using System.Collections.Generic;
using SOLLAVIA.Common;
using SOLLAVIA.Common.Localization;
using System.Data.SqlClient;
using System.Data;
using System.Transactions;

namespace SOLLAVIA.DataAccessLayer
{
    public class Localisation
    {

        /// <summary>
        /// Runs a fresh query on every get and returns a new dictionary keyed by culture Name, so
        /// callers that read it repeatedly pay a database round trip each time.
        /// </summary>
        public static Dictionary<string, Culture> SupportedLanguages
        {
            get
            {
                return GetSupportedLanguages();
            }
        }

        /// <summary>
        /// Also re-queried on every get, with contexts keyed by their Name.
        /// </summary>
        public static Dictionary<string, Context> Contexts
        {
            get
            {
                return GetContexts();
            }
        }

        /// <summary>
        /// Returns the target-language text for one source text within a context, looked up by
        /// usp_GetTranslation. Only the first returned row is used, and when the procedure returns
        /// no row an Exception naming the text and the target language is thrown instead of falling
        /// back to the source text.
        /// </summary>
        public static String Translate(String context, String textToTranslate, String sourceLanguage, String targetLanguage )
        {
            // If the source text is empty or if the source and target languages are the same
            // (in which case we would return the original) then just return the original text
            if (textToTranslate == null || textToTranslate.Length == 0 || sourceLanguage == targetLanguage)
            { return textToTranslate; }

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                // Open data connection
                conn.Open();
            
                // Initialize SQL Command for Stored Procedure execution
                using (SqlCommand selProc = new SqlCommand("usp_GetTranslation", conn))
                {
                    // Set Stored Procedure type
                    selProc.CommandType = CommandType.StoredProcedure;

                    // Load the Stored Procedure parameter       
                    DataAccessUtilities.AddParameter(selProc, "@Context", context);
                    DataAccessUtilities.AddParameter(selProc, "@TextToTranslate", textToTranslate);
                    DataAccessUtilities.AddParameter(selProc, "@SourceLanguage", sourceLanguage);
                    DataAccessUtilities.AddParameter(selProc, "@TargetLanguage", targetLanguage);

                    // Execute the Stored Procedure
                    using (SqlDataReader sdr = selProc.ExecuteReader())
                    {
                        // Read moves to the first row and HasRows then tells whether any row
                        // exists, so with zero rows the else branch throws before any column is
                        // read.
                        sdr.Read();
                        if (sdr.HasRows) { return sdr["TranslatedText"].ToString(); }
                        else { throw new Exception("(" + textToTranslate + ") cannot be translated into (" + targetLanguage + ")"); }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the full language list and checks its keys, so the match is on culture Name using
        /// the dictionary's default comparer, which is ordinal and case-sensitive; a null name
        /// makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static Boolean CultureExists(String cultureName)
        {
            Dictionary<string, Culture> supportedLanguages = GetSupportedLanguages();
            return(supportedLanguages.ContainsKey(cultureName));
        }


        /// <summary>
        /// Inserts a language row keyed by the culture's LCID, together with its Name and
        /// EnglishName. Any exception, including one from opening the connection, is caught and
        /// turned into a false result whose message is the exception text followed by an HTML line
        /// break and a note that the error came from SQL Server.
        /// </summary>
        public static Boolean AddCulture(Culture culture, ref String returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    // Open data connection
                    conn.Open();
                    using (SqlCommand selProc = new SqlCommand("usp_AddSupportedLanguage", conn))
                    {
                        // Set Stored Procedure type
                        selProc.CommandType = CommandType.StoredProcedure;

                        // Load the Stored Procedure parameter       
                        DataAccessUtilities.AddParameter(selProc, "@SupportedLanguageID", culture.LCID);
                        DataAccessUtilities.AddParameter(selProc, "@SupportedLanguageName", culture.Name);
                        DataAccessUtilities.AddParameter(selProc, "@SupportedLanguageEnglishName", culture.EnglishName);

                        // Execute the Stored Procedure
                        selProc.ExecuteNonQuery();
                    }
                }
                // Success here means only that ExecuteNonQuery returned without an exception; its
                // affected-row count is ignored.
                returnMessage = Messages.CULTURE_ADDED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }
        }

        /// <summary>
        /// Updates an existing language identified by LCID and sends only its RightToLeft flag; the
        /// names are not passed. Errors follow the same false-plus-message pattern as AddCulture.
        /// </summary>
        public static Boolean SaveCulture(Culture culture, ref String returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    // Open data connection
                    conn.Open();
                    using (SqlCommand selProc = new SqlCommand("usp_UpdateSupportedLanguage", conn))
                    {
                        // Set Stored Procedure type
                        selProc.CommandType = CommandType.StoredProcedure;

                        // Load the Stored Procedure parameter       
                        DataAccessUtilities.AddParameter(selProc, "@SupportedLanguageID", culture.LCID);
                        DataAccessUtilities.AddParameter(selProc, "@RightToLeft", culture.RightToLeft);

                        // Execute the Stored Procedure
                        selProc.ExecuteNonQuery();
                    }
                }
                returnMessage = Messages.CULTURE_SAVED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }


        }

        public static Boolean DeleteCulture(Culture culture, ref String returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    // Open data connection
                    conn.Open();
                    using (SqlCommand selProc = new SqlCommand("usp_DeleteSupportedLanguage", conn))
                    {
                        // Set Stored Procedure type
                        selProc.CommandType = CommandType.StoredProcedure;

                        // Load the Stored Procedure parameter       
                        DataAccessUtilities.AddParameter(selProc, "@SupportedLanguageID", culture.ID);

                        // Execute the Stored Procedure
                        selProc.ExecuteNonQuery();
                    }

                }
                returnMessage = Messages.CULTURE_DELETED;
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }


        }

        public static Dictionary<String, TranslationItem> GetAllTranslations(Culture sourceLanguage, Culture targetLanguage, Boolean untranslated, String sortExpression, String sortDirection)
        {
            return(GetTranslations(null, sourceLanguage, targetLanguage, untranslated, sortExpression, sortDirection));
        }

        /// <summary>
        /// Same query as GetAllTranslations, restricted to one context's ID; a null context here
        /// behaves exactly like GetAllTranslations.
        /// </summary>
        public static Dictionary<String, TranslationItem> GetTranslationsByContext(Context context, Culture sourceLanguage, Culture targetLanguage, Boolean untranslated, String sortExpression, String sortDirection)
        {
                return(GetTranslations(context, sourceLanguage, targetLanguage, untranslated, sortExpression, sortDirection));
        }

        /// <summary>
        /// Saves every item whose Modified flag is set and stops at the first failure. Each
        /// SaveTranslation opens its own connection inside the scope, and connections opened there
        /// enlist in the ambient transaction by default. Either every save commits when Complete is
        /// called, or all of them roll back when the scope is disposed without it. On success
        /// returnMessage holds a count, and on failure it holds the failing save's error.
        /// </summary>
        public static Boolean SaveTranslations(Dictionary<String, TranslationItem> translations, ref String returnMessage)
        {
            Boolean returnValue = true;


            using (TransactionScope transaction = new TransactionScope())
            {
                Int32 countTranslationsSaved = 0;
                List<TranslationItem> saved = new List<TranslationItem>();

                foreach (KeyValuePair<String, TranslationItem> pair in translations)
                {
                    if (pair.Value.Modified)
                    {
                        // Attempt to save the translation: If we get a returnValue of false then keep the error message
                        // and break out of the loop
                        returnValue &= SaveTranslation(pair.Value, ref returnMessage);
                        if (!returnValue) { break; }
                        else { countTranslationsSaved++; saved.Add(pair.Value); }
                    }
                }

                // If we saved all translations then commit the transaction
                if (returnValue)
                {
                    // Now update the return message and save the transaction
                    if (countTranslationsSaved == 1) { returnMessage = String.Format(Messages.SAVED_TRANSLATION, countTranslationsSaved); }
                    else { returnMessage = String.Format(Messages.SAVED_TRANSLATIONS, countTranslationsSaved); }

                    // Without this call, disposing the scope rolls back every update the loop
                    // made.
                    transaction.Complete();
                }
                // The saves are rolled back, so their items stay modified for a retry.
                else { foreach (TranslationItem item in saved) item.Modified = true; }
            }

            return returnValue;
        }

        private static Dictionary<String, Culture> GetSupportedLanguages()
        {
            // Create the dictionary to store the supported languages
            Dictionary<String, Culture> supportedLanguages = new Dictionary<String, Culture>();

            // Create the connection to the data
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                // Open data connection
                conn.Open();

                // Initialize SQL Command for Stored Procedure execution
                using (SqlCommand selProc = new SqlCommand("usp_GetSupportedLanguages", conn))
                {
                    // Set Stored Procedure type
                    selProc.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader sdr = selProc.ExecuteReader())
                    {
                        while (sdr.Read())
                        {
                            Culture supportedLanguage = new Culture(sdr);
                            // Each row becomes a Culture through its reader constructor. Add
                            // throws ArgumentException if two rows share a Name, which makes the
                            // whole call fail.
                            supportedLanguages.Add(supportedLanguage.Name, supportedLanguage);
                        }
                    }
                }            
            }
            return supportedLanguages;
         
        }

        private static Dictionary<String, Context> GetContexts()
        {
            // Create the dictionary to store the contexts
            Dictionary<String, Context> contexts = new Dictionary<String, Context>();

            // Create the connection to the data
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                // Open data connection
                conn.Open();

                // Initialize SQL Command for Stored Procedure execution
                using (SqlCommand selProc = new SqlCommand("usp_GetContexts", conn))
                {
                    // Set Stored Procedure type
                    selProc.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader sdr = selProc.ExecuteReader())
                    {
                        while (sdr.Read())
                        {
                            Context context = new Context(sdr);
                            // Same read pattern as GetSupportedLanguages; a repeated context Name
                            // likewise makes Add throw.
                            contexts.Add(context.Name, context);
                        }
                    }
                }
            }
            return contexts;

        }

        private static Dictionary<String, TranslationItem> GetTranslations(Context context,
                                                                           Culture sourceLanguage,
                                                                           Culture targetLanguage,
                                                                           Boolean untranslatedOnly,
                                                                           String sortExpression,
                                                                           String sortDirection)
        {
            // Create the dictionary to store the translations
            Dictionary<String, TranslationItem> translations = new Dictionary<String, TranslationItem>();

            // Create the connection to the data
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                // Open data connection
                conn.Open();

                // Initialize SQL Command for Stored Procedure execution
                using (SqlCommand selProc = new SqlCommand("usp_GetTranslations", conn))
                {
                    // Set Stored Procedure type
                    selProc.CommandType = CommandType.StoredProcedure;

                    if (context != null) { DataAccessUtilities.AddParameter(selProc, "@ContextID", context.ID); }
                    // Both languages are identified to the procedure by EnglishName, not by LCID
                    // or ID.
                    DataAccessUtilities.AddParameter(selProc, "@SourceLanguage", sourceLanguage.EnglishName);
                    DataAccessUtilities.AddParameter(selProc, "@TargetLanguage", targetLanguage.EnglishName);
 
                    if (untranslatedOnly) { DataAccessUtilities.AddParameter(selProc, "@Untranslated", untranslatedOnly); }
                    DataAccessUtilities.AddParameter(selProc, "@SortColumn", sortExpression);
                    DataAccessUtilities.AddParameter(selProc, "@SortDirection", sortDirection);
                   
                    using (SqlDataReader sdr = selProc.ExecuteReader())
                    {
                        while (sdr.Read())
                        {
                            TranslationItem translation = new TranslationItem(sdr, sourceLanguage, targetLanguage);
                            // Rows whose Name has already been seen are skipped, so the first row
                            // in the procedure's result order is kept and duplicates never throw.
                            if(!translations.ContainsKey(translation.Name)) { translations.Add(translation.Name, translation); }
                        }
                    }
                }
            }
            return translations;

        }


        /// <summary>
        /// Writes one item's target text using its ID and its target language's EnglishName.
        /// Modified is cleared only after ExecuteNonQuery succeeds, so a failing item stays marked,
        /// and SaveTranslations re-marks the earlier items that were rolled back. returnMessage is
        /// written only on failure.
        /// </summary>
        private static Boolean SaveTranslation(TranslationItem translation, ref String returnMessage)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
                {
                    // Open data connection
                    conn.Open();
                    using (SqlCommand selProc = new SqlCommand("usp_UpdateTranslation", conn))
                    {
                        // Set Stored Procedure type
                        selProc.CommandType = CommandType.StoredProcedure;

                        // Load the Stored Procedure parameter       
                        DataAccessUtilities.AddParameter(selProc, "@TranslationID", translation.ID);
                        DataAccessUtilities.AddParameter(selProc, "@TargetLanguage", translation.TargetLanguage.EnglishName);
                        DataAccessUtilities.AddParameter(selProc, "@TranslatedText", translation.TargetText);

                        // Execute the Stored Procedure
                        selProc.ExecuteNonQuery();

                        // Now setting the Modified flag to false as it has been saved to the database
                        translation.Modified = false;
              
                    }

                }
                return true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                return false;
            }


        }
    }
}
