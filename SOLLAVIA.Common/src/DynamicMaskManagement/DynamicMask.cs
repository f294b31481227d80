/*
 * Holds one dynamic mask's settings, read from a database record, and builds its filters from a
 * query's parameters. SetNewQuery clears the filters, then CreateDynamicMaskFiltersByQuery fills
 * them depth-first through each parameter's related query and links nested filters to the filter
 * that owns them. After that, SetNewQuery moves the user filter to the last Order. FiltersXml
 * turns the resulting dictionary into a quoted XML literal for SQL text. The static type-data
 * dictionary is shared by every mask and must be assigned before TypeData or GetTypeByVisibleName
 * is used.
 */
using SOLLAVIA.Common.TableManagement;

namespace SOLLAVIA.Common.DynamicMaskManagement
{
    public class DynamicMask : DBObject
    {
        /// Виды динамических масок.
        public enum DynamicMaskType
        {
            /// <summary>
            /// The database stores these member names as text and Enum.Parse reads them
            /// case-sensitively, so renaming a member breaks parsing of existing records. The
            /// values are 0 to 3 in declaration order.
            /// </summary>
            SingleRowMaskWithList = 0, ListWithFilter, SingleRowMask, ReportMask
        }

        /// Данные видов динамических масок.
        public class DynamicMaskTypeData : DBTypeObject
        {
            /// <summary>
            /// Тип динамической маски.
            /// </summary>
            public DynamicMaskType Type
            {
                // Parsed again on every read. Enum.Parse throws ArgumentException when name
                // matches no member.
                get { return (DynamicMaskType)System.Enum.Parse(typeof(DynamicMaskType), name); }
            }

            private string reference;

            public string Reference
            {
                get
                {
                    return reference;
                }
            }

            /// <summary>
            /// Создает новый объект типа динамической маски.
            /// </summary>
            public DynamicMaskTypeData() { }

            /// <summary>
            /// Создает новый объект типа динамической маски.
            /// </summary>
            /// <param name="record">Строка с информацией о типе.</param>
            public DynamicMaskTypeData(System.Data.IDataRecord record)
            {
                // The casts throw if the column holds something other than an int. The ToString
                // calls turn DBNull into an empty string.
                id = (int) record["PK Dynamic Mask Type ID"];
                name = record["Dynamic Mask Type Name"].ToString();
                visibleName = record["Dynamic Mask Type Visible Name"].ToString();
                reference = record["Reference"].ToString();
            }
        };

        /// <summary>
        /// Static and shared by all masks, so assigning it replaces the lookup for every instance.
        /// It is null until assigned.
        /// </summary>
        private static System.Collections.Generic.Dictionary<DynamicMaskType, DynamicMaskTypeData> dynamicMaskTypesDictionary;

        /// <summary>
        /// Словарь типов данных динамических масок
        /// </summary>
        public static System.Collections.Generic.Dictionary<DynamicMaskType, DynamicMaskTypeData> DynamicMaskTypesDictionary
        {
            get
            {
                return dynamicMaskTypesDictionary;
            }
            set
            {
                dynamicMaskTypesDictionary = value;
            }
        }

        private int order;

        /// <summary>
        /// Порядковый номер динамической маски по отношению к другим.
        /// </summary>
        public int Order
        {
            get
            {
                return order;
            }
            set
            {
                order = value;
            }
        }

        private DynamicMaskType type;

        /// <summary>
        /// Тип динамической маски.
        /// </summary>
        public DynamicMaskType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// Данные динамической маски.
        /// </summary>
        public DynamicMaskTypeData TypeData
        {
            get
            {
                // Throws KeyNotFoundException when the dictionary has no entry for this mask's
                // Type.
                return DynamicMaskTypesDictionary[Type];
            }
        }

        private Table table;

        /// <summary>
        /// Таблица БД.
        /// </summary>
        public Table Table
        {
            get
            {
                return table;
            }
            set
            {
                table = value;
            }
        }


        /// <summary>
        /// No setter. It is set only by the record constructor and by SetNewQuery.
        /// </summary>
        private string queryName;

        /// <summary>
        /// Имя запроса БД
        /// </summary>
        public string QueryName
        {
            get { return queryName; }
        }

        private string grouping;

        /// <summary>
        /// Группировка динамической маски.
        /// </summary>
        public string Grouping
        {
            get
            {
                return grouping;
            }
            set
            {
                grouping = value;
            }
        }

        private string widths;

        /// <summary>
        /// Ширины полей динамической маски.
        /// </summary>
        public string Widths
        {
            get
            {
                return widths;
            }
            set
            {
                widths = value;
            }
        }

        private string footer;

        /// <summary>
        /// Футер динамической маски.
        /// </summary>
        public string Footer
        {
            get
            {
                return footer;
            }
            set
            {
                footer = value;
            }
        }

        private string reference;

        /// <summary>
        /// Текст, содержащийся на соответствующей закладке.
        /// </summary>
        public string Reference
        {
            get
            {
                return reference;
            }
            set
            {
                reference = value;
            }
        }

        private string controlName;

        /// <summary>
        /// Наименование управляющего элемента на форме.
        /// </summary>
        public string ControlName
        {
            get
            {
                return controlName;
            }
            set
            {
                controlName = value;
            }
        }

        private string maskName;

        /// <summary>
        /// Наименование динамической маски без пробелов.
        /// </summary>
        public string MaskName
        {
            get
            {
                return maskName;
            }
            set
            {
                maskName = value;
            }
        }

        /// <summary>
        /// Является ли маска фильтром учреждений.
        /// </summary>
        public bool IsFacilityMask
        {
            get
            {
                // Because && short-circuits, Table is read only for ListWithFilter masks, so a
                // mask without a table is safe to query here when it is of another type.
                return (type == DynamicMaskType.ListWithFilter) && (Table.Name == Constants.FACILITY_TABLE_NAME);
            }
        }

        /// <summary>
        /// Является ли маска фильтром подразделений.
        /// </summary>
        public bool IsDepartmentMask
        {
            get
            {
                return (type == DynamicMaskType.ListWithFilter) && (Table.Name == Constants.DEPARTMENT_TABLE_NAME);
            }
        }
        private System.Collections.Generic.List<ConsistencyCheck> consistencyChecks;

        public System.Collections.Generic.List<ConsistencyCheck> ConsistencyChecks
        {
            get
            {
                return consistencyChecks;
            }
            set
            {
                consistencyChecks = value;
            }
        }

        public string AuthorizationType
        {
            get
            {
                // Returns the mask name only for masks on the authorization table, and an empty
                // string otherwise. Table must not be null here.
                return Table.Name == Constants.AUTHORIZATION_TABLE_NAME ? maskName : string.Empty;
            }
        }

        /// <summary>
        /// Keys are the constant names for user, facility, department and date-range parameters,
        /// and the parameter's DBObjectName otherwise. Parameters that share a key therefore share
        /// one filter.
        /// </summary>
        private System.Collections.Generic.Dictionary   <string,DynamicMaskFilter> filters = new System.Collections.Generic.Dictionary<string,DynamicMaskFilter>();

        /// <summary>
        /// Фильтры маски.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, DynamicMaskFilter> Filters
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

        /// <summary>
        /// Xml-конструкция для выполнения Sql-запросов в БД.
        /// </summary>
        public string FiltersXml
        {
            get
            {
                // The leading and trailing single quotes wrap the XML as a quoted string literal
                // for the SQL text. Names and query names are escaped as XML, which also turns a
                // single quote into &apos;, so none can end the literal.
                System.Text.StringBuilder representation = new System.Text.StringBuilder("'<Filters>");

                // With no filters the result is exactly '<Filters></Filters>'.
                if (filters != null && filters.Count != 0)
                {
                    foreach (System.Collections.Generic.KeyValuePair<string,DynamicMaskFilter> pair in filters)
                    {
                        DynamicMaskFilter filter = pair.Value;
                        // A filter without a table writes TableID="0". Booleans are written as 1
                        // or 0.
                        representation.AppendFormat("<Filter Name=\"{0}\" TableID=\"{1}\" QueryName=\"{2}\" Order=\"{3}\" VisibleOnForm=\"{4}\" " +
                        "UseInQuery=\"{5}\" OrderInQuery=\"{6}\" >",
                        System.Security.SecurityElement.Escape(filter.Name), (filter.Table==null? 0:filter.Table.ID), System.Security.SecurityElement.Escape(filter.QueryName), filter.Order, filter.VisibleOnForm ? 1.ToString() : 0.ToString(),
                        filter.UseInQuery ? 1.ToString() : 0.ToString(), filter.OrderInQuery);

                        if (filter.ParentFilters!=null && filter.ParentFilters.Count!=0)
                        {
                            // FilterParameter orders restart at 1 for each filter and follow the
                            // order in which its ParentFilters dictionary is enumerated.
                            int order = 1;
                            foreach (System.Collections.Generic.KeyValuePair<string,DynamicMaskFilter> parentPair in filter.ParentFilters)
                            {
                                DynamicMaskFilter parentFilter = parentPair.Value;
                                representation.AppendFormat("<FilterParameter Name=\"{0}\" Order=\"{1}\" />", System.Security.SecurityElement.Escape(parentFilter.Name), order++);
                            }
                        }
                        representation.AppendFormat("</Filter>");
                    }
                }
            
                representation.Append("</Filters>'");

                return representation.ToString();
            }
        }

        /// <summary>
        /// Создает новый объект динамической маски.
        /// </summary>
        public DynamicMask()
        {
        }

        /// <summary>
        /// Создает новый объект динамической маски.
        /// </summary>
        /// <param name="record">Информация о динамической маске.</param>
        public DynamicMask(System.Data.IDataRecord record)
        {
            // Enum.Parse throws if the stored type name matches no DynamicMaskType member.
            id = (int)record["PK Dynamic Mask ID"];
            order = (int)record["Order"];
            name = record["Dynamic Mask Name"].ToString();
            type = (DynamicMaskType)System.Enum.Parse(typeof(DynamicMaskType), record["Dynamic Mask Type Name"].ToString());
            // When the FK is DBNull, table stays null. Otherwise only its ID is filled in here.
            if (!(record["FK Table ID"] is System.DBNull))
            {
                table = new Table();
                table.ID = (int)record["FK Table ID"];
            }
            queryName =record["Query Name"].ToString();
            grouping = record["Grouping"].ToString();
            widths = record["Widths"].ToString();
            footer = record["Footer"].ToString();
            reference = record["Reference"].ToString();
            maskName = record["Mask Name"].ToString();

        }

        /// <summary>
        /// Возвращает тип динамической маски по виду динамической маски из БД.
        /// </summary>
        /// <param name="visibleName">Вид динамической маски из БД.</param>
        /// <returns>Тип динамической маски.</returns>
        public static DynamicMaskType? GetTypeByVisibleName(string visibleName)
        {
            // Returns null when no type-data entry has this visible name. When several match, the
            // first one enumerated wins.
            DynamicMaskType? result = null;

            foreach (System.Collections.Generic.KeyValuePair<DynamicMaskType, DynamicMaskTypeData> pair in DynamicMaskTypesDictionary)
            {
                if (pair.Value.VisibleName == visibleName)
                {
                    result = pair.Key;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Изменяет запрос, соответствующий маске. Если объект-запрос пустой, то меняет имя запроса на имя по умолчанию.
        /// </summary>
        /// <param name="query">Новый объект-запрос.</param>
        public void SetNewQuery(Query query)
        {
            // Clearing first means filters from a previous query never survive. A null query
            // leaves the mask with no filters and an empty query name.
            Filters.Clear();
            if (query == null)
            {
                queryName = string.Empty;
            }
            else
            {
                queryName = query.Name;

                // Создаем фильтры для дочерних запросов
                if (query.QueryParameters != null)
                    CreateDynamicMaskFiltersByQuery(query, null, true);

                // Пользователя всегда ставим в конец списка
	            bool userIsAbove = false;
	            // The new Order values start at 1 and run consecutively in creation order.
	            // Example: A=1, User=2, B=3, C=4, enumerated in that order. The user filter gets
	            // Count=4, then B becomes 2 and C becomes 3, which leaves A=1, B=2, C=3, User=4.
	            // If no user filter exists, nothing changes.
	            foreach (System.Collections.Generic.KeyValuePair<string, DynamicMaskFilter> pair in Filters)
	            {
		            DynamicMaskFilter dynamicMaskFilter = pair.Value;
		            if (userIsAbove)
			            dynamicMaskFilter.Order -= 1;
		            else
		            {
			            if (dynamicMaskFilter.Name == Constants.USER_PARAMETER_NAME)
			            {
				            userIsAbove = true;
				            dynamicMaskFilter.Order = Filters.Count;
			            }

		            }

	            }
            }
        }

        /// <summary>
        /// Создает словарь динамических фильтров для маски на основании ее запроса.
        /// </summary>
        private void CreateDynamicMaskFiltersByQuery(Query query, DynamicMaskFilter childFilter, bool useInQuery)
        {
            // Counts positions only among this call's parameters, and only when useInQuery is
            // true. Each recursive call starts its own count at 1.
            int orderInQuery = 1;

            foreach (System.Collections.Generic.KeyValuePair<string, QueryParameter> pair in query.QueryParameters)
            {
                QueryParameter parameter = pair.Value;

                // Start and end dates both map to the single date-range name. The pair therefore
                // collapses into one filter under one key.
                string name = string.Empty;
                if (parameter.Type == QueryParameter.QueryParameterType.UserID)
                {
                    name = Constants.USER_PARAMETER_NAME;
                }
                else if (parameter.Type == QueryParameter.QueryParameterType.PreselectedFacility)
                {
                    name = Constants.FACILITY_PARAMETER_NAME;
                }
                else if (parameter.Type == QueryParameter.QueryParameterType.PreselectedDepartment)
                {
                    name = Constants.DEPARTMENT_PARAMETER_NAME;
                }
                else if (parameter.Type == QueryParameter.QueryParameterType.DatesRangeStartDate ||
                    parameter.Type == QueryParameter.QueryParameterType.DatesRangeEndDate)
                {
                    name = Constants.DATES_RANGE_FILTER_NAME;
                }
                else
                {
                    name = parameter.VisibleName;
                }

                string parameterName = string.Empty;
                // Special parameters are keyed by their constant name. All others are keyed by
                // DBObjectName, which is the key that filters and ParentFilters use.
                if (parameter.Type == QueryParameter.QueryParameterType.UserID || 
                    parameter.Type == QueryParameter.QueryParameterType.PreselectedFacility ||
                    parameter.Type == QueryParameter.QueryParameterType.PreselectedDepartment ||
                    parameter.Type == QueryParameter.QueryParameterType.DatesRangeStartDate ||
                    parameter.Type == QueryParameter.QueryParameterType.DatesRangeEndDate)
                {
                    parameterName = name;
                }
                else 
                {
                    parameterName = parameter.DBObjectName;
                }

                // This new object is discarded when the key already exists, because the else
                // branch swaps in the stored filter.
                DynamicMaskFilter dynamicMaskFilter = new DynamicMaskFilter();
                if (!filters.ContainsKey(parameterName))
                {
                    dynamicMaskFilter.Name = name;
                    dynamicMaskFilter.QueryName = parameter.RelatedQuery == null ? string.Empty : parameter.RelatedQuery.Name;
                    // User, facility and department filters are kept but hidden on the form.
                    // Date-range filters stay visible.
                    dynamicMaskFilter.VisibleOnForm = !(parameter.Type == QueryParameter.QueryParameterType.UserID || 
                                                        parameter.Type == QueryParameter.QueryParameterType.PreselectedFacility ||
                                                        parameter.Type == QueryParameter.QueryParameterType.PreselectedDepartment);
                    dynamicMaskFilter.Table = parameter.Table;
                    // Taken before Add, so Orders are 1-based and consecutive in creation order.
                    // Nested filters created by the recursion take the numbers in between.
                    // Example: top-level P1 gets 1, its related query's R1 gets 2, and top-level
                    // P2 gets 3.
                    dynamicMaskFilter.Order = filters.Count + 1;
                    // True only for the query passed from SetNewQuery. Filters that exist only for
                    // related queries are marked false.
                    dynamicMaskFilter.UseInQuery = useInQuery;
                    filters.Add(parameterName, dynamicMaskFilter);

                    // Recursion happens only when a filter is newly created, so each key is
                    // expanded at most once, and a chain of related queries that leads back to an
                    // existing key stops there.
                    if (parameter.RelatedQuery != null && parameter.RelatedQuery.QueryParameters != null)
                    {
                        CreateDynamicMaskFiltersByQuery(parameter.RelatedQuery, dynamicMaskFilter, false);
                    }
                }
                else
                {
                    // A reused filter can be promoted to UseInQuery = true by a top-level
                    // parameter, but is never set back to false.
                    dynamicMaskFilter = filters[parameterName];
                    if (useInQuery)
                        dynamicMaskFilter.UseInQuery = useInQuery;
                }

                // A shared filter takes the position of the last top-level parameter that maps to
                // it. Example: if the start date is parameter 2 and the end date is parameter 3,
                // the date-range filter ends with OrderInQuery 3.
                if (useInQuery)
                    dynamicMaskFilter.OrderInQuery = orderInQuery++;

                // Links the reused or new filter as a parameter of the filter whose related query
                // is being expanded. This is what FiltersXml writes as FilterParameter. Both
                // date-range bounds link the one DatesRange filter once.
                if (childFilter != null)
                    childFilter.ParentFilters[parameterName] = dynamicMaskFilter;
            }
        }


    }
}
