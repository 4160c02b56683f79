/*
 * Turns each row of a DataTable into a new T, keeping row order, by copying every non-null cell
 * into a matching public property. A property whose CsvColumnAttribute name equals the column name
 * wins; otherwise the property with the column's name is used. Cells are converted to the property
 * type, unwrapping Nullable<> first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace CsvHelper
{
    public static class DataTableExtensionMethods
    {
        public static List<T> ToList<T>(this DataTable tbl) where T : new()
        {
            var lst = new List<T>();
            foreach (DataRow r in tbl.Rows)
            {
                lst.Add(CreateItemFromRow<T>(r));
            }
            return lst;
        }

        private static T CreateItemFromRow<T>(DataRow row) where T : new()
        {
            var item = new T();
            SetItemFromRow(item, row);
            return item;
        }

        private static void SetItemFromRow<T>(T item, DataRow row) where T : new()
        {
            foreach (DataColumn c in row.Table.Columns)
            {
                // SingleOrDefault throws if two properties carry the same attribute name.
                var prop = item.GetType().GetProperties().SingleOrDefault(x => x.GetCustomAttribute<CsvColumnAttribute>()?.Name == c.ColumnName);

                if (prop == null)
                {
                    // When no property has this name either, the cell is left unassigned.
                    prop = item.GetType().GetProperty(c.ColumnName);
                }

                var value = row[c];
                // DBNull cells are skipped, so the property keeps the value new T() gave it.
                if (prop != null && value != DBNull.Value)
                {
                    var propertyType = prop.PropertyType;

                    // For an int? property the cell is converted to int, which then sets the int?
                    // property.
                    var targetType = IsNullableType(propertyType)
                        ? Nullable.GetUnderlyingType(propertyType)
                        : propertyType;

                    // This throws when the value cannot be converted, such as "abc" to int, and
                    // that ends the whole ToList call.
                    value = Convert.ChangeType(value, targetType);
                    prop.SetValue(item, value, null);
                }
            }
        }

        private static bool IsNullableType(Type type)
        {
            return type.IsGenericType &&
                   type.GetGenericTypeDefinition().Equals
                       (typeof(Nullable<>));
        }
    }
}
