using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public static class DataTableHelper
    {
        /// <summary>
        /// One column per public property, keeping the property's type (nullable types as their
        /// underlying type), and one row per item.
        /// </summary>
        public static DataTable ToDataTable<T>(this IList<T> items)
        {
            var properties = TypeDescriptor.GetProperties(typeof(T));
            var table = new DataTable();
            foreach (PropertyDescriptor property in properties)
                table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);

            foreach (T item in items)
            {
                var row = table.NewRow();
                foreach (PropertyDescriptor property in properties)
                    row[property.Name] = property.GetValue(item) ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
