using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using System.Text;

namespace NorveFen.Extensions
{
    public class QXModelBuilder
    {
        public static T Get<T>(ref DbDataReader dbr) where T : new()
        {
            var obj = new T();
            if (!TryGetModelItems<T>(out var modelItems))
            {
                return obj;
            }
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

                    var tpDBType = QXDBTypeConvert.GetDBType(dbr.GetDataTypeName(ordinal));
                    if (tpDBType == QXDBType.Tinyint || tpDBType == QXDBType.Smallint)
                    {
                        if (modelItem.Type == typeof(bool?) || modelItem.Type == typeof(bool))
                        {
                            SetValue(modelItem, obj, Convert.ToInt16(dbr.GetValue(ordinal)) > 0);
                        }
                        else
                        {
                            SetValue(modelItem, obj, Convert.ToInt16(dbr.GetValue(ordinal)));
                        }
                    }
                    else if (tpDBType == QXDBType.Int)
                    {
                        if (modelItem.Type == typeof(bool?) || modelItem.Type == typeof(bool))
                        {
                            SetValue(modelItem, obj, dbr.GetInt32(ordinal) > 0);
                        }
                        else
                        {
                            SetValue(modelItem, obj, dbr.GetInt32(ordinal));
                        }
                    }
                    else if (tpDBType == QXDBType.BigInt)
                    {
                        SetValue(modelItem, obj, dbr.GetInt64(ordinal));
                    }
                    else if (tpDBType == QXDBType.Text)
                    {
                        SetValue(modelItem, obj, dbr.GetString(ordinal));
                    }
                    else if (tpDBType == QXDBType.DateTime)
                    {
                        SetValue(modelItem, obj, dbr.GetDateTime(ordinal));
                    }
                    else if (tpDBType == QXDBType.Date)
                    {
                        SetValue(modelItem, obj, dbr.GetDateTime(ordinal).Date);
                    }
                    else if (tpDBType == QXDBType.Numeric || tpDBType == QXDBType.Money)
                    {
                        SetValue(modelItem, obj, dbr.GetDecimal(ordinal));
                    }
                    else if (tpDBType == QXDBType.Uniqueidentifier)
                    {
                        SetValue(modelItem, obj, dbr.GetGuid(ordinal));
                    }
                }
                catch (Exception)
                {
                }
            }
            return obj;
        }

        /// <summary>
        /// Converts the column value to the property's type, so a bigint column fills an int
        /// property and a numeric one a double.
        /// </summary>
        private static void SetValue(QXDBModelItem modelItem, object? target, object value)
        {
            Type type = Nullable.GetUnderlyingType(modelItem.Type!) ?? modelItem.Type!;
            modelItem.PropertyInfo?.SetValue(target, Convert.ChangeType(value, type));
        }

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

                    var tpDBType = QXDBTypeConvert.GetDBType(dbr.GetDataTypeName(ordinal));
                    if (tpDBType == QXDBType.Tinyint || tpDBType == QXDBType.Smallint)
                    {
                        if (modelItem.Type == typeof(bool?) || modelItem.Type == typeof(bool))
                        {
                            SetValue(modelItem, modelData, Convert.ToInt16(dbr.GetValue(ordinal)) > 0);
                        }
                        else
                        {
                            SetValue(modelItem, modelData, Convert.ToInt16(dbr.GetValue(ordinal)));
                        }
                    }
                    else if (tpDBType == QXDBType.Int)
                    {
                        if (modelItem.Type == typeof(bool?) || modelItem.Type == typeof(bool))
                        {
                            SetValue(modelItem, modelData, dbr.GetInt32(ordinal) > 0);
                        }
                        else
                        {
                            SetValue(modelItem, modelData, dbr.GetInt32(ordinal));
                        }
                    }
                    else if (tpDBType == QXDBType.BigInt)
                    {
                        SetValue(modelItem, modelData, dbr.GetInt64(ordinal));
                    }
                    else if (tpDBType == QXDBType.Text)
                    {
                        SetValue(modelItem, modelData, dbr.GetString(ordinal));
                    }
                    else if (tpDBType == QXDBType.DateTime)
                    {
                        SetValue(modelItem, modelData, dbr.GetDateTime(ordinal));
                    }
                    else if (tpDBType == QXDBType.Date)
                    {
                        SetValue(modelItem, modelData, dbr.GetDateTime(ordinal).Date);
                    }
                    else if (tpDBType == QXDBType.Numeric || tpDBType == QXDBType.Money)
                    {
                        SetValue(modelItem, modelData, dbr.GetDecimal(ordinal));
                    }
                    else if (tpDBType == QXDBType.Uniqueidentifier)
                    {
                        SetValue(modelItem, modelData, dbr.GetGuid(ordinal));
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
