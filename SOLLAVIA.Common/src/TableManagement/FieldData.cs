using System;
using System.Collections.Generic;

using SOLLAVIA.Common;


namespace SOLLAVIA.Common.TableManagement
{
    /// <summary>
    /// Describes the data of a field, defined in the Field Management of the SOLLAVIA Administration.
    /// </summary>
    public class FieldData
    {
        #region Properties

        /// <summary>
        /// Gets or sets the Field.
        /// </summary>
        /// <value>The Field. An object of type [<see cref="Field"/>].</value>
        public Field Field
        {
            get { return field; }
            set { field = value; }
        }

        /// <summary>
        /// Gets or sets the field data in string format.
        /// </summary>
        /// <value>The field data in string format.</value>
        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Gets or sets the current lookup value.
        /// </summary>
        /// <remarks>
        /// The field currentLookupValue is used to store the selected value of the com. Connection Type or the Language of the Ran's List's restriction.
        /// We use this parameter for to show the currently selected value in the combobox.
        /// The setter of this parameter calls the recursive AddCurrentVisibleLookupValue method
        /// so as to store the field's current lookup value in the dictionary currentLookupValues, which stores the most lower in the field hierarchy value.
        /// </remarks>
        /// <value>The id of the looked up value.</value>
        public int CurrentLookupValue
        {
            get { return currentLookupValue; }
            set
            {
                currentLookupValue = value;
                // The value is also pushed up through every LookupParent under this field's name,
                // so ancestors know the current selection of each descendant. field must be set
                // before this setter runs.
                AddCurrentVisibleLookupValue(field.Name, value);
            }
        }

        /// <summary>
        /// Gets the current visible lookup value.
        /// The method makes the key for the field and this value, and found the according value (the key must not be empty).
        /// </summary>
        public string CurrentVisibleLookupValue
        {
            get
            {
                string key = GetCurrentVisisbleLookupKey();
                // The result has the form "[FieldName]ID", e.g. field "Country" with id 5 gives
                // "[Country]5". The key always exists, because the constructor stores this field's
                // own entry.
                return MakeKey(key, currentVisibleLookupValues[key]);
            }
        }

        /// <summary>
        /// Gets or sets the current lookup text.
        /// </summary>
        /// <remarks>
        /// The field currentLookupText is used to store the selected text of the com. Connection Type or the Language of the Ran's List's restriction.
        /// We use this parameter for to show the currently selected item text in the combobox.
        /// The setter of this parameter calls the recursive AddCurrentVisibleLookupText method
        /// so as to store the field's current lookup text in the dictionary currentLookupTexts, which stores the most lower in the field hierarchy text.
        /// </remarks>
        /// <value>The text of the selected item.</value>
        public string CurrentLookupText
        {
            get { return currentLookupText; }
            set
            {
                currentLookupText = value;
                // Like CurrentLookupValue, this propagates upward, so ancestors'
                // currentVisibleLookupTexts hold an entry for each descendant.
                AddCurrentVisibleLookupText(field.Name, value);
            }
        }
        /// <summary>
        /// Gets the current visible lookup text.
        /// Returns the current visible text. This is the lowest text in the hierarchy.
        /// </summary>
        /// <value>Lowest in the hierarchy current visible lookup text.</value>
        public string CurrentVisibleLookupText
        {
            get
            {
                string key = GetCurrentVisisbleLookupKey();
                // The key comes from the same search as CurrentVisibleLookupValue, so text and
                // value refer to the same field.
                return currentVisibleLookupTexts[key];
            }
        }

        /// <summary>
        /// Gets or sets the lookup values dictionary.
        /// </summary>
        /// <value>The lookup values to set. The dictionary gets cleared and filled with the new lookup values.</value>
        public Dictionary<int, string> LookupValues
        {
            get { return lookupValues; }
            set { AssignLookupValues(value); }
        }

        /// <summary>
        /// Gets the selected multi lookup values dictionary.
        /// </summary>
        public Dictionary<int, string> SelectedMultiLookupValues
        {
            get { return selectedMultiLookupValues; }
        }

        /// <summary>
        /// Gets or sets the new multi lookup values dictionary.
        /// </summary>
        /// <value>The collection of values to set.</value>
        public Dictionary<int, string> NewMultiLookupValues
        {
            get { return newMultiLookupValues; }
            set { newMultiLookupValues = value; }
        }

        /// <summary>
        /// Gets the new multi lookup values in XML form.
        /// This implemented with direct access to newMultiLookupValues to increase the speed of the method.
        /// The method is used on Approval and therefore it is very intensive operation.
        /// </summary>
        public string NewMultiLookupValuesInXml
        {
            get
            {
                // The leading and trailing single quotes let the result be placed directly in SQL
                // as a string literal.
                string buffer = "";
                // With children, ids get a field-name prefix so that equal ids from different
                // fields stay apart. Without children, plain ids are written, e.g. "'<Items><Item
                // ID=\"7\"/></Items>'".
                bool hasChilds = lookupChilds != null && lookupChilds.Count != 0;
                buffer = "'<Items>";
                if (newMultiLookupValues != null)
                {
                    foreach (KeyValuePair<int, string> kvp in newMultiLookupValues)
                    {
                        buffer += string.Format("<Item ID=\"{0}\"/>",
                            hasChilds ? MakeKey(this.Field.Name, kvp.Key) : kvp.Key.ToString());
                    }
                }
                if (hasChilds)
                {
                    // Only direct children are read here, and each child adds only its own
                    // NewMultiLookupValues.
                    foreach (KeyValuePair<string, FieldData> child in lookupChilds)
                    {
                        FieldData fd = child.Value;
                        foreach (KeyValuePair<int, string> kvp in fd.NewMultiLookupValues)
                        {
                            buffer += string.Format("<Item ID=\"{0}\"/>",
                                MakeKey(fd.Field.Name, kvp.Key));
                        }
                    }
                }
                buffer += "</Items>'";
                return buffer;
            }
        }

        #region Visible Lookup values - needed for change approval and saving the previous values of the field's data
        /// <summary>
        /// Gets the visible lookup data.
        /// </summary>
        public Dictionary<string, string> VisibleLookupValues
        {
            get { return visibleLookupValues; }
        }

        /// <summary>
        /// Gets the visible multi-selected lookup data.
        /// </summary>
        public Dictionary<string, string> VisibleSelectedMultiLookupValues
        {
            get { return visibleSelectedMultiLookupValues; }
        }

        /// <summary>
        /// Gets or sets save lookup visible values dictionary.
        /// </summary>
        public Dictionary<string, string> SavedVisibleLookupValues
        {
            get { return savedVisibleLookupValues; }
            set { savedVisibleLookupValues = value; }
        }

        /// <summary>
        /// Gets or sets save multi-selected visible values dictionary.
        /// </summary>
        public Dictionary<string, string> SavedVisibleSelectedMultiLookupValues
        {
            get { return savedVisibleSelectedMultiLookupValues; }
            set { savedVisibleSelectedMultiLookupValues = value; }
        }
        #endregion

        /// <summary>
        /// Gets or sets the multi lookup to delete dictionary.
        /// </summary>
        /// <value>The multi lookup to delete dictionary.</value>
        public Dictionary<int, string> MultiLookupToDelete
        {
            get { return multiLookupToDelete; }
            set { multiLookupToDelete = value; }
        }

        /// <summary>
        /// Gets or sets the multi lookup to insert dictionary.
        /// </summary>
        /// <value>The multi lookup to insert dictionary.</value>
        public Dictionary<int, string> MultiLookupToInsert
        {
            get { return multiLookupToInsert; }
            set { multiLookupToInsert = value; }
        }

        /// <summary>
        /// Gets or sets the flag, which signs if the field is used as parameter in the query, or not.
        /// The flag is very important during query execution as without it the query could not run properly.
        /// </summary>
        public bool IsUsedAsParameter
        {
            get { return isUsedAsParameter; }
            set { isUsedAsParameter = value; }
        }

        /// <summary>
        /// Gets or sets the lookup parent.
        /// If the field has [LookupHierarchy], generated with the current field properties, it is set to the higher field's FieldData in the hierarchy.
        /// Otherwise the value is null.
        /// </summary>
        public FieldData LookupParent
        {
            get { return lookupParent; }
            set { lookupParent = value; }
        }

        /// <summary>
        /// Gets or sets the lookup childs dictionary.
        /// If the field has [LookupHierarchy], generated with the current field properties, it is set to the lower fields' FieldData in the hierarchy.
        /// Otherwise dictionary is empty.
        /// </summary>
        public Dictionary<string, FieldData> LookupChilds
        {
            get { return lookupChilds; }
            set { lookupChilds = value; }
        }

        /// <summary>
        /// Gets or sets the name of the control.
        /// The name of the control is not set in the FieldData, and is just stored in it.
        /// </summary>
        public string ControlName
        {
            get { return controlName; }
            set { controlName = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the control with defined in the FieldData ControlName has raised Postback.
        /// </summary>
        public bool RaisedPostback
        {
            get { return raisedPostback; }
            set { raisedPostback = value; }
        }

        /// <summary>
        /// Gets or sets the id of the Non-Compliance's category.
        /// Only for NonCompliance and NonComplianceMajor!
        /// </summary>
        public int NonComplianceMajorCategoryID
        {
            get { return nonComplianceMajorCategoryID; }
            set { nonComplianceMajorCategoryID = value; }
        }

        /// <summary>
        /// Gets or sets the id of the Non-Compliance's category.
        /// Only for NonCompliance!
        /// </summary>
        public int NonComplianceCategoryID
        {
            get { return nonComplianceCategoryID; }
            set { nonComplianceCategoryID = value; }
        }

        /// <summary>
        /// Returns true if the field is Non-Compliance and false if it is not.
        /// </summary>
        public bool NonComplianceMultilookup
        {
            // This is an exact, case-sensitive match on the field name.
            get { return this.Field.Name == Constants.NON_COMPLIANCE_FIELD_NAME; }
        }
        #endregion

        #region Variables

        /// <summary>
        /// See <see cref="Field"/>.
        /// </summary>
        private Field field;
        /// <summary>
        /// See <see cref="FieldData.Value"/>.
        /// </summary>
        private string value = string.Empty;
        /// <summary>
        /// See <see cref="FieldData.CurrentLookupValue"/>.
        /// </summary>
        private int currentLookupValue = 0;
        /// <summary>
        /// See <see cref="FieldData.CurrentLookupValue"/>.
        /// </summary>
        private Dictionary<string, int> currentVisibleLookupValues = new Dictionary<string, int>();
        /// <summary>
        /// See <see cref="FieldData.CurrentLookupText"/>.
        /// </summary>
        private string currentLookupText = string.Empty;
        /// <summary>
        /// See <see cref="FieldData.CurrentLookupText"/>.
        /// </summary>
        private Dictionary<string, string> currentVisibleLookupTexts = new Dictionary<string, string>();
        /// <summary>
        /// See <see cref="FieldData.LookupValues"/>.
        /// </summary>
        private Dictionary<int, string> lookupValues = new Dictionary<int, string>();
        /// <summary>
        /// See <see cref="FieldData.SelectedMultiLookupValues"/>.
        /// </summary>
        private Dictionary<int, string> selectedMultiLookupValues = new Dictionary<int, string>();
        /// <summary>
        /// See <see cref="FieldData.NewMultiLookupValues"/>.
        /// </summary>
        private Dictionary<int, string> newMultiLookupValues = new Dictionary<int, string>();
 
        /// <summary>
        /// See <see cref="FieldData.VisibleLookupValues"/>.
        /// </summary>
        private Dictionary<string, string> visibleLookupValues = new Dictionary<string, string>();
        /// <summary>
        /// See <see cref="FieldData.VisibleSelectedMultiLookupValues"/>
        /// </summary>
        private Dictionary<string, string> visibleSelectedMultiLookupValues = new Dictionary<string, string>();
        /// <summary>
        /// See <see cref="FieldData.SavedVisibleLookupValues"/> and <see cref="FieldData.VisibleLookupValues"/>.
        /// </summary>
        private Dictionary<string, string> savedVisibleLookupValues;
        /// <summary>
        /// See <see cref="FieldData.SavedVisibleSelectedMultiLookupValues"/> and <see cref="FieldData.VisibleSelectedMultiLookupValues"/>.
        /// </summary>
        private Dictionary<string, string> savedVisibleSelectedMultiLookupValues;

        /// <summary>
        /// See <see cref="FieldData.MultiLookupToDelete"/>.
        /// </summary>
        private Dictionary<int, string> multiLookupToDelete = new Dictionary<int, string>();
        /// <summary>
        /// See <see cref="FieldData.MultiLookupToInsert"/>.
        /// </summary>
        private Dictionary<int, string> multiLookupToInsert = new Dictionary<int, string>();
        /// <summary>
        /// See <see cref="FieldData.IsUsedAsParameter"/>.
        /// </summary>
        private bool isUsedAsParameter = false;
        /// <summary>
        /// See <see cref="FieldData.LookupParent"/>.
        /// </summary>
        private FieldData lookupParent;
        /// <summary>
        /// See <see cref="FieldData.LookupChilds"/>.
        /// </summary>
        private Dictionary<string, FieldData> lookupChilds = new Dictionary<string, FieldData>();
        /// <summary>
        /// See <see cref="FieldData.ControlName"/>.
        /// </summary>
        private string controlName;
        /// <summary>
        /// See <see cref="FieldData.RaisedPostback"/>.
        /// </summary>
        private bool raisedPostback = false;
        /// <summary>
        /// See <see cref="FieldData.NonComplianceMajorCategoryID"/>.
        /// </summary>
        private int nonComplianceMajorCategoryID = 0;
        /// <summary>
        /// See <see cref="FieldData.NonComplianceCategoryID"/>.
        /// </summary>
        private int nonComplianceCategoryID = 0;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="field">The field type, generated with the current field properties.</param>
        /// <param name="value">The value in string format of the field.</param>
        /// <param name="currentLookupValue">The id of the searched item in the lookup values.</param>
        /// <param name="currentLookupText">The text of the looked up value.</param>
        /// <param name="lookupValues">The dictionary with the lookup values.</param>
        /// <param name="selectedMultiLookupValues">The dictionary with the selected multi-values.</param>
        /// <param name="parentFieldData">The parent field data.</param>
        public FieldData(Field field, string value, int currentLookupValue,
            string currentLookupText,
            Dictionary<int, string> lookupValues,
            Dictionary<int, string> selectedMultiLookupValues, FieldData parentFieldData)
        {
            lookupParent = parentFieldData;
            // This registers the new instance with its parent under field.Name. A second child
            // with the same name under one parent makes Dictionary.Add throw.
            if (lookupParent != null) lookupParent.LookupChilds.Add(field.Name, this);
            
            this.field = field;
            this.value = value;

            // This must come after this.field is assigned, because the setter reads field.Name.
            // Together with the next line, it also seeds this field's own entry in the
            // current-visible dictionaries.
            CurrentLookupValue = currentLookupValue;
            CurrentLookupText = currentLookupText;

            // This runs after field is set, because each item is added under field.Name.
            AssignSelectedMultiLookupValues(selectedMultiLookupValues);
        } 
        #endregion

        /// <summary>
        /// Assigns the new multi lookup values to the NormalMultilookup - it exclustivly works with the NormalMultilookups.
        /// </summary>
        /// <param name="lookupValues">The lookup values.</param>
        public void AssignNewMultiLookupValues(Dictionary<string, string> lookupValues)
        {
            if (lookupValues != null)
            {
                foreach (KeyValuePair<string, string> kvp in lookupValues)
                    AddNewMultiLookupValue(kvp.Key, kvp.Value);
            }
        }

        #region Add/Assign Methods

        /// <summary>
        /// Adds a new item to the lookup values.
        /// </summary>
        /// <param name="fieldName">The name of the field, where this values should be stored.</param>
        /// <param name="id">The id of the value.</param>
        /// <param name="value">The lookup value.</param>
        public void AddLookupValue(string fieldName, int id, string value)
        {
            // The key has the form "[FieldName]ID", so the same id under different fields gives
            // different keys.
            string key = MakeKey(fieldName, id);
            if (lookupValues == null) lookupValues = new Dictionary<int, string>();
            // lookupValues keeps only this field's own ids. Values of other fields reach here
            // through the recursion from children and go only to the visible dictionary.
            if (field.Name == fieldName && !lookupValues.ContainsKey(id))
            {
                lookupValues.Add(id, value);
            }

            //
            // Visible Lookup values
            //
            if (visibleLookupValues == null) visibleLookupValues = new Dictionary<string, string>();
            // For a duplicate key, the first value wins and later values are ignored.
            if (!visibleLookupValues.ContainsKey(key)) visibleLookupValues.Add(key, value);


            // The recursion runs upward, so the top of the hierarchy collects the visible values
            // of every descendant.
            if (lookupParent != null) lookupParent.AddLookupValue(fieldName, id, value);
        }

        /// <summary>
        /// Adds a new item to the selected multi lookup values. 
        /// </summary>
        /// <param name="fieldName">The name of the field, where this value should be stored.</param>
        /// <param name="id">The id of the value.</param>
        /// <param name="value">The lookup value.</param>
        public void AddSelectedMultiLookupValue(string fieldName, int id, string value)
        {
            string key = MakeKey(fieldName, id);

            if (selectedMultiLookupValues == null) selectedMultiLookupValues = new Dictionary<int, string>();
            // As in AddLookupValue, only this field's ids are stored locally. Ids of descendants
            // reach here only as visible entries.
            if (field.Name == fieldName && !selectedMultiLookupValues.ContainsKey(id))
            {
                selectedMultiLookupValues.Add(id, value);
            }


            //
            // Visible Selected Multi Lookup values
            //
            if (visibleSelectedMultiLookupValues == null) visibleSelectedMultiLookupValues = new Dictionary<string, string>();
            if (!visibleSelectedMultiLookupValues.ContainsKey(key)) visibleSelectedMultiLookupValues.Add(key, value);

            // This propagates up to every ancestor.
            if (lookupParent != null) lookupParent.AddSelectedMultiLookupValue(fieldName, id, value);
        }

        /// <summary>
        /// Adds a new item to the new selected multi lookup values. 
        /// </summary>
        /// <param name="key">The unique combination - [FieldName]ID.</param>
        /// <param name="value">The lookup value.</param>
        public void AddNewMultiLookupValue(string key, string value)
        {
            string fieldName;
            int id;
            SplitKey(key, out fieldName, out id);
            // A key for another field is passed only to a direct child with that name. Keys for
            // deeper or unknown fields are dropped without effect.
            if (field.Name == fieldName)
            {
                if (newMultiLookupValues == null) newMultiLookupValues = new Dictionary<int, string>();
                // Dictionary.Add throws if the same id is added twice to this field.
                newMultiLookupValues.Add(id, value);
            }
            else
            {
                if (lookupChilds.ContainsKey(fieldName)) lookupChilds[fieldName].AddNewMultiLookupValue(key, value);
            }
        }

        /// <summary>
        /// Assigns the current lookup visible value and text - works only on two-state decision multilookups (one item can be selected)!
        /// </summary>
        /// <param name="key">The current visible lookup's [FieldName]ID .</param>
        /// <param name="text">The text of the item.</param>
        public void AssignCurrentVisibleLookupValueAndText(string key, string text)
        {
            string fieldName;
            int id;
            SplitKey(key, out fieldName, out id);
            // Only one field in the hierarchy keeps a selection. Every other field is reset to 0
            // and an empty text.
            if (field.Name == fieldName)
            {
                CurrentLookupValue = id;
                CurrentLookupText = text;
            }
            else
            {
                CurrentLookupValue = 0;
                CurrentLookupText = string.Empty;
            }
            // The walk goes down to all descendants, and each setter pushes its result back up.
            // This way ancestors' current-visible dictionaries reflect the single selected field.
            foreach (KeyValuePair<string, FieldData> kvp in lookupChilds)
            {
                FieldData fd = kvp.Value;
                fd.AssignCurrentVisibleLookupValueAndText(key, text);
            }
        }

        #endregion

        #region Common Methods

        /// <summary>
        /// Makes the key, for the currect field and this value.
        /// </summary>
        /// <param name="id">The id of the field's value. Must not be null.</param>
        public static string MakeKey(string fieldName, int id)
        {
            // "Country" and 5 give "[Country]5". A field name containing ']' would not split back
            // correctly in SplitKey.
            return "[" + fieldName + "]" + id;
        }

        /// <summary>
        /// Assigns the lookup values. Replaces the already set values.
        /// </summary>
        /// <param name="lookupValues">The lookup values.</param>
        private void AssignLookupValues(Dictionary<int, string> lookupValues)
        {
            if (this.lookupValues == null) this.lookupValues = new Dictionary<int, string>();
            else
            {
                // Only this field's own entries are removed, here and in the ancestors it pushed
                // them into. Entries children pushed into visibleLookupValues stay.
                for (FieldData fd = this; fd != null; fd = fd.lookupParent)
                    foreach (int id in this.lookupValues.Keys) fd.visibleLookupValues.Remove(MakeKey(field.Name, id));
                this.lookupValues.Clear();
            }
            // A null argument leaves the lookup values empty.
            if (lookupValues != null)
            {
                foreach (KeyValuePair<int, string> kvp in lookupValues)
                    AddLookupValue(field.Name, kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Assigns the selected multi lookup values. Replaces the already set values.
        /// </summary>
        /// <param name="lookupValues">The lookup values.</param>
        private void AssignSelectedMultiLookupValues(Dictionary<int, string> lookupValues)
        {
            if (selectedMultiLookupValues == null) selectedMultiLookupValues = new Dictionary<int, string>();
            else selectedMultiLookupValues.Clear();
            if (lookupValues != null)
            {
                foreach (KeyValuePair<int, string> kvp in lookupValues)
                    AddSelectedMultiLookupValue(field.Name, kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Adds the current visible lookup value.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="value">The value.</param>
        private void AddCurrentVisibleLookupValue(string fieldName, int value)
        {
            // This is an upsert: an existing entry for the field is overwritten, so each field has
            // exactly one current value.
            if (currentVisibleLookupValues.ContainsKey(fieldName)) currentVisibleLookupValues[fieldName] = value;
            else currentVisibleLookupValues.Add(fieldName, value);

            // The same field name is written at every ancestor, so the top holds the current value
            // of each field below it.
            if (lookupParent != null) lookupParent.AddCurrentVisibleLookupValue(fieldName, value);
        }

        /// <summary>
        /// Adds the current visible lookup text.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="value">The value.</param>
        private void AddCurrentVisibleLookupText(string fieldName, string value)
        {
            if (currentVisibleLookupTexts.ContainsKey(fieldName)) currentVisibleLookupTexts[fieldName] = value;
            else currentVisibleLookupTexts.Add(fieldName, value);

            if (lookupParent != null) lookupParent.AddCurrentVisibleLookupText(fieldName, value);
        }

        /// <summary>
        /// Gets the key of the lowest in the hierarchy visible lookup value.
        /// </summary>
        private string GetCurrentVisisbleLookupKey()
        {
            string key = string.Empty;
            // The first field, in Dictionary enumeration order, whose text is non-empty is chosen.
            // A field with a value but an empty text is never chosen.
            foreach (KeyValuePair<string, string> kvp in currentVisibleLookupTexts)
            {
                if (kvp.Value != string.Empty) { key = kvp.Key; break; }
            }
            // If every text is empty, this field's own name is used. The constructor always stores
            // that key, so the getters' lookups find it.
            return key == string.Empty ? this.Field.Name : key;
        }

        /// <summary>
        /// Splits the key to the fieldName and the id.
        /// </summary>
        private static void SplitKey(string key, out string fieldName, out int id)
        {
            // For "[Country]5": '[' at 0 gives startPos 1, and ']' at 8 gives endPos 7. fieldName
            // is then Substring(1, 7) = "Country", and id is Substring(9, 1) = 5.
            int startPos = key.IndexOf('[') + 1;
            int endPos = key.IndexOf(']') - 1;
            // With no ']', endPos is -2 and fieldName is empty. The id parse then covers the whole
            // key.
            if (endPos < 0) fieldName = string.Empty;
            else fieldName = key.Substring(startPos, endPos - startPos + 1);
            // int.Parse throws FormatException when the part after ']' is not a number.
            id = int.Parse(key.Substring(endPos + 2, key.Length - endPos - 2));
        }
        #endregion
    }
}
