namespace SOLLAVIA.Common.DynamicMaskManagement
{
    // Класс с данными, связанными с динамической маской.
    public class DynamicMaskData
    {
        /// <summary>
        /// ID таблицы динамической маски, которая предшествует данной. Ноль для данной маски означает прямой вызов соответствующего раздела программы, а не перход из другой таблицы.
        /// </summary>
        /// <value>
        /// ID таблицы динамической маски, которая предшествует данной.
        /// </value>
        public int ParentID
        {
            get
            {
                return parentID;
            }
            set
            {
                parentID = value;
            }
        }
        private int parentID;

        /// <summary>
        /// ID отображаемой динамической маски.
        /// </summary>
        /// <value>
        /// ID отображаемой динамической маски.
        /// </value>
        public int TabID
        {
            get
            {
                return tabID;
            }
            set
            {
                tabID = value;
            }
        }
        private int tabID;

        /// <summary>
        /// Ссылка на данные по пользователю, работающему с программой.
        /// </summary>
        /// <value>
        /// Ссылка на данные по пользователю, работающему с программой.
        /// </value>
        public SOLLAVIA.Common.UserManagement.UserData CurrentUser
        {
            get
            {
                return currentUser;
            }
            set
            {
                currentUser = value;
            }
        }
        private SOLLAVIA.Common.UserManagement.UserData currentUser;

        /// <summary>
        /// ID текущего выбранного пользователем учреждения.
        /// </summary>
        /// <value>
        /// ID текущего выбранного пользователем учреждения.
        /// </value>
        public int SelectedFacilityID
        {
            get
            {
                return selectedFacilityID;
            }
            set
            {
                selectedFacilityID = value;
            }
        }
        private int selectedFacilityID;

        /// <summary>
        /// Текущее название учреждения.
        /// </summary>
        /// <value>
        /// Текущее название учреждения.
        /// </value>
        public string SelectedFacilityName
        {
            get
            {
                return selectedFacilityName;
            }
            set
            {
                selectedFacilityName = value;
            }
        }
        private string selectedFacilityName;

        /// <summary>
        /// ID текущего выбранного пользователем подразделения.
        /// </summary>
        /// <value>
        /// ID текущего выбранного пользователем подразделения.
        /// </value>
        public int SelectedDepartmentID
        {
            get
            {
                return selectedDepartmentID;
            }
            set
            {
                selectedDepartmentID = value;
            }
        }
        private int selectedDepartmentID;

        /// <summary>
        /// Текущее название подразделения.
        /// </summary>
        /// <value>
        /// Текущее название подразделения.
        /// </value>
        public string SelectedDepartmentName
        {
            get
            {
                return selectedDepartmentName;
            }
            set
            {
                selectedDepartmentName = value;
            }
        }
        private string selectedDepartmentName;

        /// <summary>
        /// Является ли текущая строка новой (true) или выбрана из уже существующих (false).
        /// </summary>
        /// <value>
        /// True если строка новая, false если выбрана из существующих.
        /// </value>
        public bool IsNewRow
        {
            get
            {
                return isNewRow;
            }
            set
            {
                isNewRow = value;
            }
        }
        private bool isNewRow;

        /// <summary>
        /// Динамические маски, соответствующие выбранному пользователем разделу программы.
        /// </summary>
        /// <value>
        /// Словарь, содержащий объекты динамических масок.
        /// </value>
        public System.Collections.Generic.Dictionary<int, DynamicMask> DynamicMasks
        {
            get
            {
                return dynamicMasks;
            }
            set
            {
                dynamicMasks = value;
            }
        }
        private System.Collections.Generic.Dictionary<int, DynamicMask> dynamicMasks;

        /// <summary>
        /// Текущая динамическая маска.
        /// </summary>
        /// <value>
        /// Объект текущей динамической маски.
        /// </value>
        public DynamicMask DynamicMask
        {
            get
            {
                // Returns null rather than throwing when no mask is registered under the current
                // TabID. The dictionary itself must already be assigned, or ContainsKey throws.
                if (dynamicMasks.ContainsKey(tabID))
                    return dynamicMasks[tabID];
                else
                    return null;
            }
        }

        /// <summary>
        /// Значения полей какой-либо таблицы, не выведенной на текущий момент в список. Используется как связующее звено с другой частью программы, чтобы поля таблиц могли быть установлены на необходимые значения.
        /// </summary>
        /// <value>
        /// Значения полей таблицы.
        /// </value>
        public System.Collections.Generic.Dictionary<int, string> SingleListFieldValues
        {
            get 
            { 
                return singleListFieldValues; 
            }
            set 
            {
                singleListFieldValues = value;
            }
        }
        private System.Collections.Generic.Dictionary<int, string> singleListFieldValues;

        /// <summary>
        /// Текущие и/или только что введенные значения строки.
        /// </summary>
        /// <value>
        /// Список содержит объекты полей таблицы с их тегами.
        /// </value>
        public System.Collections.Generic.List<SOLLAVIA.Common.TableManagement.FieldData> CurrentRowValues
        {
            get
            {
                return currentRowValues;
            }
            set
            {
                currentRowValues = value;
            }
        }
        private System.Collections.Generic.List<SOLLAVIA.Common.TableManagement.FieldData> currentRowValues;

        /// <summary>
        /// Значения фильтров динамической маски.
        /// </summary>
        /// <value>
        /// Список ID и значений фильтров.
        /// </value>
        public System.Collections.Generic.Dictionary<int, DynamicMaskFilterData> FiltersData
        {
            get
            {
                return filters;
            }
            set
            {
                filters = value;
            }
        }
        private System.Collections.Generic.Dictionary<int, DynamicMaskFilterData> filters;

        /// <summary>
        /// Адаптер для получения данных о строках из БД для динамической маски.
        /// </summary>
        /// <value>
        /// Объект SqlDataAdapter для получения данных из БД.
        /// </value>
        public System.Data.SqlClient.SqlDataAdapter DataAdapter
        {
            get
            {
                return dataAdapter;
            }
            set
            {
                dataAdapter = value;
            }
        }
        private System.Data.SqlClient.SqlDataAdapter dataAdapter;
        /// <summary>
        /// Starts as a DataSet with no tables, so CurrentRow, CurrentRowKeyValue and the row
        /// lookups give their empty results (null, 0, -1) until an adapter fills it. AddRow needs a
        /// table to be there already.
        /// </summary>
        private System.Data.DataSet dataSet = new System.Data.DataSet();

        /// <summary>
        /// Датасет для динамической маски, содержащий данные полученные адаптером.
        /// </summary>
        /// <value>
        /// Объект DataSet для получения данных из таблицы.
        /// </value>
        public System.Data.DataSet DataSet
        {
            get
            {
                return dataSet;
            }
            set
            {
                dataSet = value;
            }
        }

        /// <summary>
        /// Адаптер для получения данных о валидации текущей строки, если она подлежит валидации.
        /// </summary>
        /// <value>
        /// Объект SqlDataAdapter для получения данных из БД.
        /// </value>
        public System.Data.SqlClient.SqlDataAdapter ValidationDataAdapter
        {
            get
            {
                return validationDataAdapter;
            }
            set
            {
                validationDataAdapter = value;
            }
        }
        private System.Data.SqlClient.SqlDataAdapter validationDataAdapter;
        /// <summary>
        /// Same rule as the main data set: ValidationCurrentRow stays null until the validation
        /// adapter fills a table, and AddValidationRow needs that table.
        /// </summary>
        private System.Data.DataSet validationDataSet = new System.Data.DataSet();

        /// <summary>
        /// Датасет, который будет содержать информацию о статусе валидации текущей строки, если она подлежит валидации.
        /// </summary>
        /// <value>
        /// Объект DataSet для получения данных из таблицы.
        /// </value>
        public System.Data.DataSet ValidationDataSet
        {
            get
            {
                return validationDataSet;
            }
            set
            {
                validationDataSet = value;
            }
        }

        private int sortColumnNumber = 2;

        public int SortColumnNumber
        {
            get
            {
                return sortColumnNumber;
            }
            set
            {
                sortColumnNumber = value;
            }
        }

        private string sortDirection = Constants.SORT_ORDER_ASCENDING;

        public string SortDirection
        {
            get
            {
                return sortDirection;
            }
            set
            {
                sortDirection = value;
            }
        }

        /// <summary>
        /// ID сообщения о выполнении валидации, необходимое для обновления таблицы в БД.
        /// </summary>
        /// <value>
        /// ID сообщения из таблицы Validation Message в БД.
        /// </value>
        public int ValidationMessageID
        {
            get
            {
                return validationMessageID;
            }
            set
            {
                validationMessageID = value;
            }
        }
        private int validationMessageID;

        /// <summary>
        /// Определяет, является ли текущая динамическая маска многостраничной. Если истинно, то для вывода информации используется механизм пейджинга.
        /// </summary>
        /// <value>
        /// Истинно, если страница многостраничная.
        /// </value>
        public bool IsMultipaged
        {
            get
            {
                // Needs more than one mask and a ListWithFilter mask under key 0. For example,
                // masks {0: ListWithFilter, 1: SingleRowMask} give true, but a single
                // ListWithFilter mask gives false. Reads key 0 directly, so a multi-mask
                // dictionary is expected to contain it.
                return dynamicMasks.Count > 1 && (dynamicMasks[0].Type == DynamicMask.DynamicMaskType.ListWithFilter);
            }
        }

        /// <summary>
        /// Определяет, есть ли справа исторический раздел с записями.
        /// </summary>
        public bool IsNextMaskHistory
        {
            get
            {
                // Facility and Department tables are excluded even when their table type is
                // WithHistory. Reads the current mask and its Table, so both must be set for the
                // current TabID.
                return ((this.DynamicMask.Table.Type == SOLLAVIA.Common.TableManagement.Table.TableType.WithHistory)
                    && (this.DynamicMask.Table.Name != Constants.FACILITY_TABLE_NAME) && (this.DynamicMask.Table.Name != Constants.DEPARTMENT_TABLE_NAME));
            }
        }

        /// <summary>
        /// Определяет, является ли текущая маска исторической.
        /// </summary>
        public bool IsHistoryMask
        {
            get
            {
                bool result = false;
                // TabID 0 has no preceding mask and is never a history mask.
                if (TabID > 0)
                {
                    // The current mask counts as history when the mask one key before it is a
                    // single-row mask over a WithHistory table. For example, TabID 2 checks the
                    // mask under key 1.
                    result = (DynamicMasks[TabID- 1].Type == DynamicMask.DynamicMaskType.SingleRowMask) 
                        && (DynamicMasks[TabID - 1].Table.Type == SOLLAVIA.Common.TableManagement.Table.TableType.WithHistory);
                }
                return result;
            }
        }

        /// <summary>
        /// Определяет, нужно ли выполнять процесс валидации при сохранении данных текущей строки.
        /// </summary>
        /// <value>
        /// Истинно, если нужно.
        /// </value>
        public bool NeedsValidation
        {
            get
            {
                // Both conditions must hold. A ValidationWorker editing a table without the
                // validation flag, or any other role on a flagged table, saves without validation.
                // Needs currentUser, its functional role and the current mask to be set.
                return (currentUser.FunctionalRole.Validation == SOLLAVIA.Common.UserManagement.FunctionRole.ValidationType.NeedsValidation) && 
                    this.DynamicMask.Table.NeedsValidation;
            }
        }

        /// <summary>
        /// Считанная из БД строка, соответствующая текущему значению первичного ключа.
        /// </summary>
        /// <value>
        /// Строка выбранной из БД строки таблицы.
        /// </value>
        public System.Data.DataRow CurrentRow
        {
            get
            {
                // Only the first row of the first table is treated as the current row. A null data
                // set, no tables or no rows all give null.
                if (dataSet != null && dataSet.Tables.Count != 0 && dataSet.Tables[0].Rows.Count != 0)
                {
                    return dataSet.Tables[0].Rows[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Считанная из БД строка валидации статуса текущей строки таблицы.
        /// </summary>
        /// <value>
        /// Строка выбранной из БД строки таблицы.
        /// </value>
        public System.Data.DataRow ValidationCurrentRow
        {
            get
            {
                // Same rule as CurrentRow, applied to the validation data set.
                if (validationDataSet != null && validationDataSet.Tables.Count != 0 && validationDataSet.Tables[0].Rows.Count != 0)
                {
                    return validationDataSet.Tables[0].Rows[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Значение ключа, соответствующего выбранной строке таблицы.
        /// </summary>
        /// <value>
        /// Первичный ключ строки.
        /// </value>
        public int CurrentRowKeyValue
        {
            get
            {
                // No row, or a row with no columns, yields key 0, the same value ParentID uses for
                // "none".
                if (CurrentRow == null || CurrentRow.ItemArray.Length == 0)
                {
                    return 0;
                }
                else
                {
                    int result = 0;
                    // The key is taken from the first column. A value that does not parse as an
                    // int, such as DBNull or text, leaves result at 0. For example, "42" gives 42
                    // and an empty value gives 0.
                    int.TryParse(CurrentRow[0].ToString(), out result);
                    return result;
                }
            }
            
        }

        /// <summary>
        /// Определяет, возможность добавления строки в текущую таблицу.
        /// </summary>
        /// <value>
        /// Истинно, если есть возможность сохранять новые строки в текущую таблицу.
        /// </value>
        public bool PossibleToAddRow
        {
            get
            {
                // Adding is refused only when the screen is multipaged, TabID is above 1, the
                // current mask is single-row, and a row already exists. For example, TabID 2
                // single-row with a loaded row gives false, while the same mask with no row gives
                // true.
                return !(IsMultipaged && TabID > 1 && DynamicMask.Type == DynamicMask.DynamicMaskType.SingleRowMask)
                   || (CurrentRow == null);
            }
        }

        /// <summary>
        /// Определяет, можно ли применить к текущей строке изменения.
        /// </summary>
        /// <value>
        /// Истинно, если строка может быть изменена.
        /// </value>
        public bool PossibleToEditRow
        {
            get
            {
                // Editing, deleting and viewing the log depend only on a current row being loaded,
                // not on the mask type.
                return CurrentRow != null;
            }
        }

        /// <summary>
        /// Определяет, можно ли удалить текущую строку из БД.
        /// </summary>
        /// <value>
        /// Истинно, если строка может быть удалена из БД.
        /// </value>
        public bool PossibleToDeleteRow
        {
            get
            {
                return CurrentRow != null;
            }
        }

        /// <summary>
        /// Определяет, есть ли возможность просмотреть историческую таблицу для данной строки.
        /// </summary>
        /// <value>
        /// Истинно, если исторические записи есть.
        /// </value>
        public bool PossibleToViewLog
        {
            get
            {
                return CurrentRow != null;
            }
        }

        private bool multilookupInsertionNeeded = false;

        public bool MultilookupInsertionNeeded
        {
            get
            {
                return multilookupInsertionNeeded;
            }
            set
            {
                multilookupInsertionNeeded = value;
            }
        }

        private bool multilookupDeletionNeeded = false;

        public bool MultilookupDeletionNeeded
        {
            get
            {
                return multilookupDeletionNeeded;
            }
            set
            {
                multilookupDeletionNeeded = value;
            }
        }

        private bool validationMultilookupInsertionNeeded = false;

        public bool ValidationMultilookupInsertionNeeded
        {
            get
            {
                return validationMultilookupInsertionNeeded;
            }
            set
            {
                validationMultilookupInsertionNeeded = value;
            }
        }

        private bool validationMultilookupDeletionNeeded = false;

        public bool ValidationMultilookupDeletionNeeded
        {
            get
            {
                return validationMultilookupDeletionNeeded;
            }
            set
            {
                validationMultilookupDeletionNeeded = value;
            }
        }

        private Protector protector = null;

        /// <summary>
        /// Система защиты базы данных.
        /// </summary>
        /// <value>
        /// Объект системы.
        /// </value>
        public Protector Protector
        {
            get
            {
                return protector;
            }
            set
            {
                protector = value;
            }
        }

        private DynamicMaskData parentDynamicMaskData;

        public DynamicMaskData ParentDynamicMaskData
        {
            get
            {
                return parentDynamicMaskData;
            }
            set
            {
                parentDynamicMaskData = value;
            }
        }
        /// <summary>
        /// Создает новый объект динамической маски по умолчанию без заполнения.
        /// </summary>
        public DynamicMaskData()
        {
        }

        /// <summary>
        /// Добавляет новую строку в датасет
        /// </summary>
        public void AddRow() 
        {
                // Requires a first table to exist, for example after the adapter has filled it. An
                // empty value array leaves every column at its default value.
                dataSet.Tables[0].Rows.Add(new object[] { });
        }
        /// <summary>
        /// Добавляет новую строку в датасет валидации
        /// </summary>
        public void AddValidationRow()
        {
            // Requires a first table in the validation data set. Columns keep their default
            // values.
            validationDataSet.Tables[0].Rows.Add(new object[] { });
        }

        /// <summary>
        /// Возвращает ключ, использующийся в строке по указанному индексу.
        /// </summary>
        /// <param name="rowIndex">Индекса строки.</param>
        /// <returns>Ключ строки.</returns>
        public int GetPKValueByRowIndex(int rowIndex)
        {
            int result = 0;
            // An index beyond the row count, a missing table or a table without columns returns 0
            // instead of throwing.
            if (dataSet != null && dataSet.Tables.Count != 0 
                && dataSet.Tables[0].Rows.Count > rowIndex && dataSet.Tables[0].Columns.Count>0)
            {
                // Direct cast: the first column must hold a boxed int. A DBNull or a value of
                // another type throws here.
                result = (int)dataSet.Tables[0].Rows[rowIndex][0];
            }
            return result;
        }

        /// <summary>
        /// Возвращает индекс, соответствующий определенной строке в словаре.
        /// </summary>
        /// <param name="pkValue">Значение ключа строки, относительно которой определять индекс. </param>
        /// <returns>Индекс строки словаря.</returns>
        public int GetRowIndexByPKValue(int pkValue)
        {
            int result = -1;
            // Compares keys by their string form, so any first-column type whose ToString matches
            // the int works. Returns the first matching index, or -1 when the key is absent or the
            // table is empty.
            if (dataSet != null && dataSet.Tables.Count != 0 
                && dataSet.Tables[0].Rows.Count > 0 && dataSet.Tables[0].Columns.Count > 0)
            {
                int i = 0;

                // Проходим по строкам датасета.
                foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                {
                    // Если ключи равны - возвращаем индекс.
                    if (row[0].ToString() == pkValue.ToString())
                    {
                        result = i;
                        break;
                    }
                    i++;
                }
            }

            return result;
        }

        /// <summary>
        /// Функция возвращает список результатов исполнения SQL запроса
        /// <returns>Список результатов исполнения SQL запроса.</returns>
        /// </summary>
        public System.Data.DataSet GetDataSet()
        {
            // Returns the same object as the DataSet property, not a copy.
            return dataSet;
        }
    }
}
