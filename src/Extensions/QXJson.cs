/*
 * Runs a SQL query through QXDB and turns the result into System.Text.Json nodes. FromSQLAsync
 * builds one JsonObject from the first row, and ArrayFromSQLAsync builds a JsonArray holding one
 * JsonObject per row. Both fill a fresh QXJsonOption through the caller's callback and read rows
 * from the returned reader. Properties are named either through MapColumns or from the column
 * names, with an optional case change. Each cell goes through QXSQLToJson.CreateJsonValue, and
 * Json or JsonB cells are re-parsed into nested nodes when their text allows. Any exception is
 * logged through QXLog and becomes a null result.
 */
using NorveFen.Extensions;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace NorveFen.Extensions
{
    public class QXJson
    {

        /// <summary>
        /// Returns null when the reader is null, when the query yields no rows, or when anything
        /// throws. Otherwise it returns an object built from the first row only, and any further
        /// rows are left unread. Passing qxdbParameter runs the query on the caller's connection
        /// object.
        /// </summary>
        public async static Task<JsonObject?> FromSQLAsync(Action<QXJsonOption> option, QXDB? qxdbParameter = null)
        {
            var opt = new QXJsonOption();
            // A null callback is tolerated by the null-conditional call, so the query then runs
            // with QXJsonOption defaults.
            option?.Invoke(opt);

            JsonObject? resultJson = null;

            try
            {
                // A caller-supplied connection object is used as is and left open for the caller;
                // one created here is disposed below. The usings close the reader and dispose
                // that object also when a step throws.
                var qxdb = qxdbParameter ?? new QXDB();
                using QXDB? ownQxdb = qxdbParameter == null ? qxdb : null;
                using var dbr = await qxdb.GetDataReaderAsync(opt.SQL, opt.SqlParameters);
                if (dbr != null)
                {
                    if (dbr.HasRows)
                    {
                        // The object is created only once rows are known to exist, so an empty
                        // result set comes back as null rather than as an empty object.
                        resultJson = new JsonObject();
                        if (await dbr.ReadAsync())
                        {
                            if (opt.MapColumns != null)
                            {
                                // Only mapped columns appear in the output, named by the
                                // dictionary's values and added in the dictionary's enumeration
                                // order; columns not listed are dropped.
                                foreach (var name in opt.MapColumns.Keys)
                                {
                                    // A mapped name with no matching column makes the standard
                                    // reader throw, so the whole call logs and returns null, with
                                    // the reader closed.
                                    var nameIndex = dbr.GetOrdinal(name);
                                    if (nameIndex >= 0)
                                    {
                                        var jsonName = opt.MapColumns[name];
                                        // CreateJsonValue yields a nullable pair of the column's
                                        // QXDBType and its JsonValue; the NullAsEmptyString flag
                                        // is passed through unchanged.
                                        var jsonValue = QXSQLToJson.CreateJsonValue(dbr, nameIndex, opt.NullAsEmptyString);
                                        if (jsonValue != null)
                                        {
                                            // Json and JsonB columns hold JSON as text, which is
                                            // tried first as an object and then as an array; a
                                            // successful parse is added as a nested node instead
                                            // of a string.
                                            if (jsonValue.Value.DBType == QXDBType.Json || jsonValue.Value.DBType == QXDBType.JsonB)
                                            {
                                                if (QXSQLToJson.TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var jsonObj))
                                                {
                                                    resultJson.Add(jsonName, jsonObj);
                                                    continue;
                                                }
                                                if (QXSQLToJson.TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var jsonArray))
                                                {
                                                    resultJson.Add(jsonName, jsonArray);
                                                    continue;
                                                }
                                                resultJson.Add(jsonName, jsonValue?.Value);
                                                continue;
                                            }
                                        }
                                        // A null jsonValue is stored as a JSON null property.
                                        // JsonObject.Add throws on a duplicate name, so two map
                                        // entries with the same target name make the whole call
                                        // log and return null.
                                        resultJson.Add(jsonName, jsonValue?.Value);
                                    }

                                }
                            }
                            else
                            {
                                for (var i = 0; i < dbr.FieldCount; i++)
                                {
                                    var name = dbr.GetName(i);
                                    if (!string.IsNullOrEmpty(opt.NameStyle))
                                    {
                                        // Any non-empty NameStyle turns on case folding, and
                                        // IsUpperName picks the direction; ToUpper and ToLower use
                                        // the current culture. Folding can create duplicates:
                                        // columns Id and ID both become id, the second Add throws,
                                        // and the call returns null.
                                        name = opt.IsUpperName ? name.ToUpper() : name.ToLower();
                                    }
                                    var jsonValue = QXSQLToJson.CreateJsonValue(dbr, i, opt.NullAsEmptyString);
                                    if (jsonValue != null)
                                    {
                                        if (jsonValue.Value.DBType == QXDBType.Json || jsonValue.Value.DBType == QXDBType.JsonB)
                                        {
                                            if (QXSQLToJson.TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var jsonObj))
                                            {
                                                resultJson.Add(name, jsonObj);
                                                continue;
                                            }
                                            if (QXSQLToJson.TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var jsonArray))
                                            {
                                                resultJson.Add(name, jsonArray);
                                                continue;
                                            }
                                            resultJson.Add(name, jsonValue?.Value);
                                            continue;
                                        }
                                    }
                                    resultJson.Add(name, jsonValue?.Value);
                                }
                            }
                        }
                    }
                    dbr.Close();
                }
                if (qxdbParameter == null)
                {
                    qxdb.Dispose();
                }
                return resultJson;
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so callers get the
                // same null for a failed query as for an empty result.
                await QXLog.AddErrLogAsync("QXJson::FromSQLAsync() -->" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Uses the same option handling, naming and Json/JsonB parsing as FromSQLAsync but reads
        /// every row. Returns null for a null reader, no rows or an exception, and otherwise an
        /// array with one object per row in reader order.
        /// </summary>
        public async static Task<JsonArray?> ArrayFromSQLAsync(Action<QXJsonOption> option, QXDB? qxdbParameter = null)
        {
            var opt = new QXJsonOption();
            option?.Invoke(opt);

            JsonArray? resultArray = null;

            try
            {
                var qxdb = qxdbParameter ?? new QXDB();
                using QXDB? ownQxdb = qxdbParameter == null ? qxdb : null;
                using var dbr = await qxdb.GetDataReaderAsync(opt.SQL, opt.SqlParameters);
                if (dbr != null)
                {
                    if (dbr.HasRows)
                    {
                        resultArray = new JsonArray();
                        while (await dbr.ReadAsync())
                        {

                            // A fresh object per row, so rows never share properties.
                            var jsonObject = new JsonObject();
                            if (opt.MapColumns != null)
                            {
                                foreach (var name in opt.MapColumns.Keys)
                                {
                                    var nameIndex = dbr.GetOrdinal(name);
                                    if (nameIndex >= 0)
                                    {
                                        var jsonName = opt.MapColumns[name];
                                        var jsonValue = QXSQLToJson.CreateJsonValue(dbr, nameIndex, opt.NullAsEmptyString);
                                        if (jsonValue != null)
                                        {
                                            if (jsonValue.Value.DBType == QXDBType.Json || jsonValue.Value.DBType == QXDBType.JsonB)
                                            {
                                                if (QXSQLToJson.TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var jsonObj))
                                                {
                                                    jsonObject.Add(jsonName, jsonObj);
                                                    // continue moves to the next mapped column of the
                                                    // same row, not to the next row; the row is still
                                                    // appended below.
                                                    continue;
                                                }
                                                if (QXSQLToJson.TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var jsonArray))
                                                {
                                                    jsonObject.Add(jsonName, jsonArray);
                                                    continue;
                                                }
                                                jsonObject.Add(jsonName, jsonValue?.Value);
                                                continue;
                                            }
                                        }
                                        jsonObject.Add(jsonName, jsonValue?.Value);
                                    }

                                }
                            }
                            else
                            {
                                for (var i = 0; i < dbr.FieldCount; i++)
                                {
                                    var name = dbr.GetName(i);
                                    if (!string.IsNullOrEmpty(opt.NameStyle))
                                    {
                                        name = opt.IsUpperName ? name.ToUpper() : name.ToLower();
                                    }
                                    var jsonValue = QXSQLToJson.CreateJsonValue(dbr, i, opt.NullAsEmptyString);
                                    if (jsonValue != null)
                                    {
                                        if (jsonValue.Value.DBType == QXDBType.Json || jsonValue.Value.DBType == QXDBType.JsonB)
                                        {
                                            if (QXSQLToJson.TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var jsonObj))
                                            {
                                                jsonObject.Add(name, jsonObj);
                                                continue;
                                            }
                                            if (QXSQLToJson.TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var jsonArray))
                                            {
                                                jsonObject.Add(name, jsonArray);
                                                continue;
                                            }
                                            jsonObject.Add(name, jsonValue?.Value);
                                            continue;
                                        }
                                    }
                                    jsonObject.Add(name, jsonValue?.Value);
                                }
                            }
                            // A row is appended only after all its columns are converted; a throw
                            // partway through any row discards the whole array, not just that row.
                            resultArray.Add(jsonObject);
                        }
                    }
                    dbr.Close();
                }
                if (qxdbParameter == null)
                {
                    qxdb.Dispose();
                }
                return resultArray;
            }
            catch (Exception ex)
            {
                await QXLog.AddErrLogAsync("QXJson::ArrayFromSQLAsync() -->" + ex.Message);
            }
            return null;
        }


        public QXJsonOption Option { get; set; } = new QXJsonOption();
    }

    /// <summary>
    /// Carries SQL text and its named parameter values as name/value tuples; both start empty
    /// rather than null.
    /// </summary>
    public record QXSQLWithParameterOptions
    {
        public string SQL { get; set; } = string.Empty;
        public  List<(string name,object value)> Parameters { get; set; } = new List<(string name,object value)>();
    }
    /// <summary>
    /// Chainable builder: each setter writes into the same Options instance and returns this, e.g.
    /// new QXSQLWithParameter().SQL(text).SQLParameter(list).
    /// </summary>
    public class QXSQLWithParameter
    {
       public QXSQLWithParameter SQL(string sql)
        {
            Options.SQL = sql;
            return this;
        }
        public QXSQLWithParameter SQLParameter(List<(string name,object value)> parameters)
        {
            // Stores the caller's list reference, not a copy, so later changes to that list show
            // in Options.Parameters; a null argument is stored as null.
            Options.Parameters = parameters;
            return this;
        }
        /// <summary>
        /// The private setter keeps one Options instance for the builder's lifetime; the chain
        /// methods only change its properties.
        /// </summary>
        public QXSQLWithParameterOptions Options { get; private set; } = new QXSQLWithParameterOptions();
    }
}
