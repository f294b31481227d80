/*
 * Holds one filter of a dynamic mask, read from a database record, that points either at a table
 * or at a named query. DBObjectName resolves which of the two the filter reads from, preferring
 * the query name. The filter's kind is not stored but derived from its name when the record is
 * loaded. ParentFilters holds other filters keyed by string, so filters can be chained to the
 * filters they depend on.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;

using SOLLAVIA.Common.TableManagement;

namespace SOLLAVIA.Common.DynamicMaskManagement
{
    public class DynamicMaskFilter : DBObject
    {
        public enum FilterType
        {
            Lookup,
            DatesRage
        }

        private Table table;
        public Table Table
        {
            get { return table; }
            set { table = value; }
        }

        private string queryName;
        public string QueryName
        {
            get { return queryName; }
            set { queryName = value; }
        }
        private int order;
        public int Order
        {
            get { return order; }
            set { order = value; }
        }
        private bool visibleOnForm;
        public bool VisibleOnForm
        {
            get { return visibleOnForm; }
            set { visibleOnForm = value; }
        }
        private bool useInQuery;
        public bool UseInQuery
        {
            get { return useInQuery; }
            set { useInQuery = value; }
        }

        private int orderInQuery = 0;
        public int OrderInQuery
        {
            get { return orderInQuery; }
            set { orderInQuery = value; }
        }

        /// <summary>
        /// Has no setter, so only the record constructor assigns it; an instance built with the
        /// parameterless constructor keeps the enum default, Lookup.
        /// </summary>
        private FilterType type;
        public FilterType Type
        {
            get { return type; }
        }

        private Dictionary<string, DynamicMaskFilter> parentFilters = new Dictionary<string, DynamicMaskFilter>();
        public Dictionary<string, DynamicMaskFilter> ParentFilters
        {
            get { return parentFilters; }
            set { parentFilters = value; }
        }


        public string DBObjectName
        {
            get
            {
                // A non-empty query name wins over the table name; with neither, the result is an
                // empty string. Example: QueryName "" and a table named "Species" gives "Species".
                string text = string.Empty;
                if (!string.IsNullOrEmpty(queryName))
                {
                    text = queryName;
                }
                else
                {
                    if (table != null) text = table.Name;
                }
                return text;
            }
        }

       

        public DynamicMaskFilter()
        {
        }

        public DynamicMaskFilter(IDataRecord record)
        {
            id = (int)record["PK Dynamic Mask Filter ID"];
            name = record["Dynamic Mask Filter Name"].ToString();
            // A Table is created even when the foreign key is null, so Table is never null after
            // this constructor; in that case its ID keeps its default.
            table = new Table();
            if (!(record["FK Table ID"] is DBNull)) table.ID = (int)record["FK Table ID"];
            // A DBNull column turns into an empty string through ToString, which makes
            // DBObjectName fall back to the table name.
            queryName = record["Query Name"].ToString();
            order = (int)record["Order"];
            // These flags are stored as bytes: zero is false and any other value is true; the
            // unboxing cast throws if the column holds another type.
            visibleOnForm = ((byte)record["Visible On Form"] == 0 ? false : true);
            useInQuery = ((byte)record["Use In Query"] == 0 ? false : true);
            orderInQuery = (int)record["Order In Query"];

            // Only the exact dates-range name yields DatesRage; every other name makes the filter
            // a Lookup.
            if (name == Constants.DATES_RANGE_FILTER_NAME)
                type = FilterType.DatesRage;
            else
                type = FilterType.Lookup;
          
        }
    }
}
