/*
 * Tests the localisation layer against the database: cultures are added, saved and deleted; texts
 * that fail to translate are collected per context and translate once saved; help texts are stored
 * per category, subcategory, mask, tab and culture. Added is the shared setup and adds a culture
 * only when CultureExists reports it missing, so tests that use the same LCID can run in either
 * order. The tests read results back through the same static Localisation and Help members they
 * wrote with, so they check the stored round trip and not just the returned flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVIA.Common.Localization;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class LocalisationTests
    {

        /// <summary>
        /// The source culture for every translation here, looked up by its display key, so that
        /// culture must already be in SupportedLanguages.
        /// </summary>
        private static Culture English { get { return Localisation.SupportedLanguages["English (United Kingdom)"]; } }

        /// <summary>Adds the culture of an LCID once and reads it back.</summary>
        private static Culture Added(int lcid)
        {
            string message = "";
            Culture culture = new Culture(lcid);
            // Adding only when missing lets several tests call Added with one LCID; the culture is
            // then read from SupportedLanguages, so callers get the entry the list holds and not
            // necessarily the object built here.
            if (!Localisation.CultureExists(culture.Name))
                Assert.True(Localisation.AddCulture(culture, ref message), message);
            return Localisation.SupportedLanguages[culture.Name];
        }

        [Fact]
        public void CulturesAreAddedSavedAndDeleted()
        {
            string message = "";
            Culture hebrew = Added(1037);
            Assert.True(Localisation.CultureExists(hebrew.Name));
            Assert.False(Localisation.CultureExists("Klingon"));
            // The flag is changed on the looked-up entry and saved; the next assert reads
            // SupportedLanguages again, so it shows what the list holds after the save.
            hebrew.RightToLeft = true;
            Assert.True(Localisation.SaveCulture(hebrew, ref message), message);
            Assert.True(Localisation.SupportedLanguages[hebrew.Name].RightToLeft);
            // After deletion CultureExists is false, so a later Added call with this LCID adds the
            // culture again.
            Assert.True(Localisation.DeleteCulture(hebrew, ref message), message);
            Assert.False(Localisation.CultureExists(hebrew.Name));
        }

        [Fact]
        public void TextsAreTranslatedOnceSaved()
        {
            // The context name comes from Database.Unique; the exact lists asserted below need a
            // context that holds no texts from earlier runs.
            string message = "", context = Database.Unique("Page ");
            Culture german = Added(3079);
            // A text without translation cannot be translated; it is then listed for translation.
            Exception e = Assert.Throws<Exception>(() => Localisation.Translate(context, "Hello", English.EnglishName, german.EnglishName));
            Assert.Equal("(Hello) cannot be translated into (German (Austria))", e.Message);
            Assert.Throws<Exception>(() => Localisation.Translate(context, "Goodbye", English.EnglishName, german.EnglishName));
            // When source and target culture are the same, the text comes back as given instead of
            // throwing.
            Assert.Equal("Hello", Localisation.Translate(context, "Hello", german.EnglishName, german.EnglishName));

            // The context can be looked up only because the failed Translate calls registered it.
            Context page = Localisation.Contexts[context];
            // The true flag keeps only untranslated items; sorted by SourceText ascending, Goodbye
            // comes before Hello.
            Dictionary<string, TranslationItem> untranslated = Localisation.GetTranslationsByContext(page, English, german, true, "SourceText", "ASC");
            Assert.Equal(new[] { "Goodbye", "Hello" }, untranslated.Values.Select(t => t.SourceText));
            // Items are keyed by context name, one space and source text.
            untranslated[context + " Hello"].TargetText = "Servus";
            Assert.True(Localisation.SaveTranslations(untranslated, ref message), message);
            // Only the item given a target text is saved, so the message counts one translation
            // although two items were passed.
            Assert.Equal("1 translation has been saved", message);

            Assert.Equal(new[] { "Goodbye" }, Localisation.GetTranslationsByContext(page, English, german, true, "SourceText", "ASC").Values.Select(t => t.SourceText));
            // With false, translated and untranslated items both appear; DESC on SourceText puts
            // Hello first, and Goodbye's empty target shows as "Goodbye=".
            Assert.Equal(new[] { "Hello=Servus", "Goodbye=" }, Localisation.GetTranslationsByContext(page, English, german, false, "SourceText", "DESC")
                .Values.Select(t => t.SourceText + "=" + t.TargetText));
            // GetAllTranslations spans all contexts, so only containment is checked.
            Assert.Contains(context + " Hello", Localisation.GetAllTranslations(English, german, false, "TargetText", "ASC").Keys);
            Assert.Equal("Servus", Localisation.Translate(context, "Hello", English.EnglishName, german.EnglishName));

            // A loaded item is unmodified; a save that fails rolls back and leaves the items it saved modified.
            Dictionary<string, TranslationItem> items = Localisation.GetTranslationsByContext(page, English, german, false, "SourceText", "ASC");
            Assert.False(items[context + " Hello"].Modified);
            items[context + " Goodbye"].TargetText = "Tschau";
            items[context + " Hello"].TargetText = "Gruss Gott";
            // Deleting the row whose ID the Hello item carries makes the save of that item fail
            // after Goodbye has been written.
            Database.Execute("DELETE FROM [Translation] WHERE [PK Translation ID] = " + items[context + " Hello"].ID);
            Assert.False(Localisation.SaveTranslations(items, ref message));
            Assert.True(items[context + " Goodbye"].Modified);
        }

        [Fact]
        public void HelpTextsInTwoCultures()
        {
            Culture german = Added(3079);
            // Only the IDs are set; the later ID overloads of SaveHelp and GetHelp use the same
            // numbers.
            FunctionRole.Category category = new FunctionRole.Category { ID = 3 };
            FunctionRole.Subcategory subcategory = new FunctionRole.Subcategory { ID = 1 };
            // Next(1000, 1000000) yields 1000 to 999999, keeping this mask apart from rows of
            // earlier runs so the first GetHelp finds nothing.
            Mask mask = new Mask { ID = new Random().Next(1000, 1000000) };
            // Missing help comes back as an empty string, not null.
            Assert.Equal("", Help.GetHelp(category, subcategory, mask, null, English));
            Help.SaveHelp(category, subcategory, mask, null, English, "How to enter a source");
            Help.SaveHelp(category, subcategory, mask, null, german, "Wie man eine Quelle eingibt");
            // The ID overload with tab 7 stores a text separate from the one saved with a null
            // tab.
            Help.SaveHelp(category.ID, subcategory.ID, mask.ID, 7, german.ID, "Tab 7");
            Assert.Equal("How to enter a source", Help.GetHelp(category, subcategory, mask, null, English));
            Assert.Equal("Wie man eine Quelle eingibt", Help.GetHelp(category, subcategory, mask, null, german));
            Assert.Equal("Tab 7", Help.GetHelp(category.ID, subcategory.ID, mask.ID, 7, german.ID));
            // With a null mask the help saved for this mask does not match.
            Assert.Equal("", Help.GetHelp(category, subcategory, null, null, german));
        }
    }
}
