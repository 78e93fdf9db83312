/*
 * Maps the current row of a DbDataReader onto the public properties of a model type by reflection.
 * TryGetModelItems lists each property with its column name, taken from a QXDBFieldAttribute or
 * else from the property name. Get fills a new instance and Fill writes into one the caller
 * passes. Both look up each column by name, skip database nulls, and pick a reader getter from the
 * column's database type name. Get swallows every per-property failure, while Fill reports any
 * failure through its false return. Neither method calls Read, so the reader must already sit on a
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using System.Text;

namespace NorveFen.Extensions
{
    public class QXModelBuilder
    {
        /// <summary>
        /// Returns a new T even when T has no public properties. A property whose column is
        /// missing, null or of an unhandled type keeps the default that the constructor gave it.
        /// </summary>
        public static T Get<T>(ref DbDataReader dbr) where T : new()
        {
            var obj = new T();
            if (!TryGetModelItems<T>(out var modelItems))
            {
                return obj;
            }
            foreach (var modelItem in modelItems)
            {
                // The attribute's name wins over the property name, and only a null attribute name
                // falls back. An attribute with FieldName "" keeps the empty string, so the check
                // below skips that property instead of using its own name.
                var fieldName = (modelItem.QXFieldName ?? modelItem.Name);
                if (string.IsNullOrEmpty(fieldName))
                {
                    continue;
                }
                // Any exception for one property is dropped here, such as GetOrdinal failing on a
                // missing column or SetValue rejecting the value's type. The loop then moves on to
                // the next property.
                try
                {
                    var ordinal = dbr.GetOrdinal(fieldName);
                    if (dbr.IsDBNull(ordinal))
                    {
                        continue;
                    }

                    // QXDBTypeConvert turns the provider's type name into a QXDBType. A type
                    // matched by none of the branches below leaves the property untouched.
                    var dbType = QXDBTypeConvert.GetDBType(dbr.GetDataTypeName(ordinal));
                    if (dbType == QXDBType.Tinyint || dbType == QXDBType.Smallint)
                    {
                        // A bool property gets true only for values above zero: 1 gives true,
                        // while 0 and -1 give false. Convert.ToInt16 accepts whatever boxed
                        // integer GetValue returns for either column type.
                        if (modelItem.Type == typeof(bool?) || modelItem.Type == typeof(bool))
                        {
                            modelItem.PropertyInfo?.SetValue(obj, Convert.ToInt16(dbr.GetValue(ordinal)) > 0);
                        }
                        else
                        {
                            // The value is always passed as a short, whatever the property's
                            // declared type.
                            modelItem.PropertyInfo?.SetValue(obj, Convert.ToInt16(dbr.GetValue(ordinal)));
                        }
                    }
                    else if (dbType == QXDBType.Int)
                    {
                        if (modelItem.Type == typeof(bool?) || modelItem.Type == typeof(bool))
                        {
                            modelItem.PropertyInfo?.SetValue(obj, dbr.GetInt32(ordinal) > 0);
                        }
                        else
                        {
                            modelItem.PropertyInfo?.SetValue(obj, dbr.GetInt32(ordinal));
                        }
                    }
                    else if (dbType == QXDBType.BigInt)
                    {
                        // Unlike the smaller integer types, BigInt has no bool mapping.
                        modelItem.PropertyInfo?.SetValue(obj, dbr.GetInt64(ordinal));
                    }
                    else if (dbType == QXDBType.Text)
                    {
                        modelItem.PropertyInfo?.SetValue(obj, dbr.GetString(ordinal));
                    }
                    else if (dbType == QXDBType.DateTime)
                    {
                        modelItem.PropertyInfo?.SetValue(obj, dbr.GetDateTime(ordinal));
                    }
                    else if (dbType == QXDBType.Date)
                    {
                        // Only the date part is kept, so any time of day read from the column
                        // becomes midnight.
                        modelItem.PropertyInfo?.SetValue(obj, dbr.GetDateTime(ordinal).Date);
                    }
                    else if (dbType == QXDBType.Numeric || dbType == QXDBType.Money)
                    {
                        // Numeric and Money columns are both read as decimal.
                        modelItem.PropertyInfo?.SetValue(obj, dbr.GetDecimal(ordinal));
                    }
                    else if (dbType == QXDBType.Uniqueidentifier)
                    {
                        modelItem.PropertyInfo?.SetValue(obj, dbr.GetGuid(ordinal));
                    }
                }
                catch (Exception)
                {
                }
            }
            return obj;
        }

        /// <summary>
        /// Includes every public property that Type.GetProperties returns, with or without the
        /// attribute. The result is false only when there are none. Inherited attributes count, and
        /// only the first attribute found supplies FieldName.
        /// </summary>
        public static bool TryGetModelItems<T>(out List<QXDBModelItem> modelItems) where T : new()
        {
            modelItems = new List<QXDBModelItem>();
            var properties = typeof(T).GetProperties();
            foreach (var property in properties)
            {
                var attributes = property.GetCustomAttributes(typeof(QXDBFieldAttribute), true);
                var modelItem = new QXDBModelItem
                {
                    Name = property.Name,
                    QXFieldName = attributes.Length > 0 ? ((QXDBFieldAttribute)attributes[0]).FieldName : null,
                    Type = property.PropertyType,
                    PropertyInfo = property
                };
                modelItems.Add(modelItem);
            }
            return modelItems.Count > 0;
        }

        /// <summary>
        /// Returns false when T has no public properties, or when any property threw. The loop
        /// still continues past a failure, so the other properties are filled anyway. Null columns
        /// are not failures and leave the current value in place.
        /// </summary>
        public static bool Fill<T>(ref T modelData, ref DbDataReader dbr) where T : new()
        {
            if (!TryGetModelItems<T>(out var modelItems))
            {
                return false;
            }
            bool returnValue = true;
            foreach (var modelItem in modelItems)
            {
                var fieldName = (modelItem.QXFieldName ?? modelItem.Name);
                if (string.IsNullOrEmpty(fieldName))
                {
                    continue;
                }
                try
                {
                    var ordinal = dbr.GetOrdinal(fieldName);
                    if (dbr.IsDBNull(ordinal))
                    {
                        continue;
                    }

                    var dbType = QXDBTypeConvert.GetDBType(dbr.GetDataTypeName(ordinal));
                    if (dbType == QXDBType.Tinyint || dbType == QXDBType.Smallint)
                    {
                        if (modelItem.Type == typeof(bool?) || modelItem.Type == typeof(bool))
                        {
                            modelItem.PropertyInfo?.SetValue(modelData, Convert.ToInt16(dbr.GetValue(ordinal)) > 0);
                        }
                        else
                        {
                            modelItem.PropertyInfo?.SetValue(modelData, Convert.ToInt16(dbr.GetValue(ordinal)));
                        }
                    }
                    else if (dbType == QXDBType.Int)
                    {
                        if (modelItem.Type == typeof(bool?) || modelItem.Type == typeof(bool))
                        {
                            modelItem.PropertyInfo?.SetValue(modelData, dbr.GetInt32(ordinal) > 0);
                        }
                        else
                        {
                            modelItem.PropertyInfo?.SetValue(modelData, dbr.GetInt32(ordinal));
                        }
                    }
                    else if (dbType == QXDBType.BigInt)
                    {
                        modelItem.PropertyInfo?.SetValue(modelData, dbr.GetInt64(ordinal));
                    }
                    else if (dbType == QXDBType.Text)
                    {
                        modelItem.PropertyInfo?.SetValue(modelData, dbr.GetString(ordinal));
                    }
                    else if (dbType == QXDBType.DateTime)
                    {
                        modelItem.PropertyInfo?.SetValue(modelData, dbr.GetDateTime(ordinal));
                    }
                    else if (dbType == QXDBType.Date)
                    {
                        modelItem.PropertyInfo?.SetValue(modelData, dbr.GetDateTime(ordinal).Date);
                    }
                    else if (dbType == QXDBType.Numeric || dbType == QXDBType.Money)
                    {
                        modelItem.PropertyInfo?.SetValue(modelData, dbr.GetDecimal(ordinal));
                    }
                    else if (dbType == QXDBType.Uniqueidentifier)
                    {
                        modelItem.PropertyInfo?.SetValue(modelData, dbr.GetGuid(ordinal));
                    }
                }
                catch (Exception)
                {
                    // A column missing from the reader, or a value the property cannot take.
                    returnValue = false;
                }
            }
            
            return returnValue;
        }
    }
}
