/*
 * Represents one text awaiting translation, read from a single data record: the context it belongs
 * to, the source and target cultures, the source text and an editable target text. The TargetText
 * setter keeps the Modified flag up to date, and callers may also set or clear that flag directly.
 */
using System;
using System.Data;

namespace SOLLAVIA.Common.Localization
{
	[Serializable]
	public class TranslationItem : DBObject
	{
		Context context;

		Culture sourceLanguage;
		Culture targetLanguage;

		string sourceText;
		string targetText;
		bool modified = false;

		public string Name
		{
			get
			{
				return this.context.Name + " " + this.sourceText;
			}
		}

		public Context Context
		{
			get
			{
				return context;
			}
		}

		public string ContextName
		{
			get
			{
				return this.Context.Name;
			}
		}

		public Culture SourceLanguage
		{
			get
			{
				return sourceLanguage;
			}
		}

		public Culture TargetLanguage
		{
			get
			{
				return targetLanguage;
			}
		}

		public string SourceText
		{
			get
			{
				return sourceText;
			}
		}

		public string TargetText
		{
			get
			{
				return targetText;
			}
			set
			{
                // Null and empty text count as equal, so changing one into the other leaves
                // Modified false. Otherwise each assignment compares only with the previous value:
                // setting "b" over "a" gives true, and setting "b" again gives false.
                if ((targetText == null && value == "") || (targetText == "" && value == null))
					this.modified = false;
				else
					this.modified = targetText != value;
				targetText = value;
			}
		}

		public bool Modified
		{
			get
			{
				return this.modified;
			}
			set
			{
				this.modified = value;
			}
		}

		public TranslationItem() { }

		public TranslationItem(IDataRecord record, Culture sourceLanguage, Culture targetLanguage)
		{
			this.ID = (int)record["PK Translation ID"];
			
			this.context = new Context(record);

			this.sourceLanguage = sourceLanguage;
			this.targetLanguage = targetLanguage;

			this.sourceText = record["SourceText"].ToString();
			// The text is set on the field, so a freshly loaded item is not modified. DBNull.ToString()
			// gives "" for a missing translation.
			this.targetText = record["TargetText"].ToString();
		}
	}
}
