/*
 * Writes JSON objects or arrays into one database table through QXMakeSQL, pairing table columns
 * with JSON keys. Callers set up column-to-key pairs with Map or MapFromJson, server-time columns
 * with AddCurrentDateTime or AddCurrentDate, and constant values with Add, and then call an insert
 * or update method. For each mapped column, the Exec methods pass the JSON node to AddValue, which
 * converts it by the column type from the table schema. The constant items are appended after
 * that. The mapping list, skip list and constant list persist across calls until cleared, so one
 * instance can write many rows with the same setup. Failures are logged through QXLog and rethrown
 * to the caller.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace NorveFen.Extensions;

/// <summary>
/// 提供將 <see cref="JsonObject"/> / <see cref="JsonArray"/> 依欄位對映後，寫入資料庫 Table (Insert / Update)。
/// <para>主要流程示例：</para>
/// <code>
/// // 1. 建立物件
/// QXJsonToTable dom = new QXJsonToTable("table_name", QXdb1);
/// // 2. 將 JSON 欄位 Mapping 到資料庫欄位
/// dom.Map("json_id", "col_id1", true);     // skipInsert 參數有另外說明
/// dom.Map("json_name", "col_name1");
/// // 3. 寫入(新增 or 更新)
/// await dom.ExecInsertAsync(json1);       // 輸入一筆資料
/// await dom.ExecInsertAsync(json2);       // 輸入一筆資料
/// await dom.ExecInsertAsync(json3);       // 輸入一筆資料
/// await dom.ExecInsertAsync(jsonArray);   // 輸入多筆資料 (array)
/// </code>
/// </summary>
public class QXJsonToTable
{
    /// <summary>
    /// 資料庫連線物件參考位址
    /// </summary>
    public QXDB? QXDb;
    /// <summary>
    /// 要處理的資料庫 table 名稱
    /// </summary>
    public string TableName { get; set; }
    /// <summary>
    /// 要處理的資料庫 table 的表單結構
    /// </summary>
    public QXDBTbSchema? TableSchema;

    /// <summary>
    /// 不列入處理的 column (欄位)
    /// </summary>
    public List<string> SkipColumnList = new List<string>();
    /// <summary>
    /// 全域寫入 column (欄位) 列表, 
    /// </summary>
    public List<QXJsonToTableItem> SaveItemList = new List<QXJsonToTableItem>();
    /// <summary>
    /// table 要處理的 column (欄位) 與 Json Mapping 欄位列表. <br />
    /// Key = Table Column Name <br />
    /// Value = json Node key Name
    /// </summary>
    private SortedList<string, string?> MapColNameList = new SortedList<string, string?>();

    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 初始化本物件
    /// </summary>
    public QXJsonToTable() { }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 初始化本物件
    /// </summary>
    /// <param name="tableName">目標 Table Name</param>
    /// <param name="qXdb">資料庫存取物件</param>
    public QXJsonToTable(string tableName, QXDB qXdb)
    {
        // A null table name becomes "", which makes every Exec method return -1 or null without
        // touching the database.
        this.TableName = tableName ?? "";
        this.QXDb = qXdb;
        // The schema is read once, here. AddValue needs it for the type of every column that is
        // not a timestamp marker, so an instance built with the parameterless constructor has a
        // null schema unless TableSchema is set directly.
        this.TableSchema = !string.IsNullOrEmpty(tableName) ? this.QXDb.GetTableSchema(tableName) : null;
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    #region 欄位對映
    public void ClearMapColumn()
    {
        // Clears only the column-to-key pairs, timestamp markers included. Constant items in
        // SaveItemList and flags in SkipColumnList remain.
        this.MapColNameList.Clear();
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 清除全域 新增 / 修改 資料庫欄位
    /// </summary>
    public void Clear()
    {
        // Clears only the constant items from Add. Mappings and skip flags are kept.
        this.SaveItemList.Clear();
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 定義 table 欄位 與 Json key mapping 對映
    /// </summary>
    /// <param name="jsonName">Json node key name</param>
    /// <param name="colName">Table column name</param>
    /// <param name="skipInsert">此欄位是否不做新增動作</param>
    public void Map(string jsonName, string colName, bool skipInsert = false)
    {
        // The first mapping of a column wins: mapping "col_id1" again to another key keeps the old
        // key, yet a true skipInsert still puts the column on the skip list.
        if (!this.MapColNameList.TryGetValue(colName, out _))
        {
            this.MapColNameList.Add(colName, jsonName);
        }
        AddSkipInsert(skipInsert, colName);
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 定義 table 欄位 與 Json key mapping 對映
    /// </summary>
    /// <param name="jsonName">Json node key name</param>
    /// <param name="skipInsert">此欄位是否不做新增動作</param>
    public void Map(string jsonName, bool skipInsert = false)
    {
        // The JSON key doubles as the column name, so it must match the map and skip-list keys
        // exactly, case included, because both compare by exact string.
        if (!this.MapColNameList.TryGetValue(jsonName, out _))
        {
            this.MapColNameList.Add(jsonName, jsonName);
        }
        AddSkipInsert(skipInsert, jsonName);
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 解除 table 欄位 與 Json key mapping 對映
    /// </summary>
    /// <param name="colName">Table column name</param>
    public void UnMap(string colName)
    {
        // Removing a column leaves any skip flag for it in SkipColumnList.
        if(this.MapColNameList.ContainsKey(colName))
        {
            this.MapColNameList.Remove(colName);
        }
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 加入 skip insert / update 欄位
    /// </summary>
    /// <param name="value">true:加入 false:不加入</param>
    /// <param name="colName">column 名稱</param>
    private void AddSkipInsert(bool value, string colName)
    {
        // A false flag never removes a column already listed. A true flag adds it once.
        if (value)
        {
            if (this.SkipColumnList.IndexOf(colName) == -1)
            {
                this.SkipColumnList.Add(colName);
            }
        }
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 依原始 json node 結構 (不含 array info)，自動映射第一階欄位 <br />
    /// 只會作 column mapping, 不會作 insert / update
    /// </summary>
    /// <param name="json">原始 Json Object 資料</param>
    public void MapFromJson(JsonObject json)
    {
        // Earlier mappings and timestamp columns are dropped first, but skip flags survive, so a
        // column skipped before stays skipped.
        this.ClearMapColumn();
        foreach(KeyValuePair<string, JsonNode?> k in json)
        {
            // Only top-level keys are mapped. A nested object or array becomes the value of a
            // same-named column and goes through AddValue like any other node.
            this.Map(k.Key, k.Key, false);
        }
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 顯示對映結果
    /// </summary>
    public void ShowMapColumn()
    {
        foreach (KeyValuePair<string, string?> k in this.MapColNameList)
        {
            // Prints each pair as [column][json key] in the sorted order the Exec methods visit
            // them.
            Console.WriteLine($"[{k.Key}][{k.Value}]");
        }
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    #endregion
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 自動新增現在時間到指定欄位
    /// </summary>
    /// <param name="colName">欄位名稱</param>
    public void AddCurrentDateTime(string colName)
    {
        // The marker string is stored in place of a JSON key; AddValue recognises it and writes
        // the server's current-time expression instead of reading the JSON. If the column is
        // already mapped, the marker is not added.
        if (!this.MapColNameList.ContainsKey(colName)) {
            this.MapColNameList.Add(colName, "##CURRENTDATETIME##");
        }
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 自動新增現在日期到指定欄位
    /// </summary>
    /// <param name="colName">欄位名稱</param>
    public void AddCurrentDate(string colName)
    {
        if (!this.MapColNameList.ContainsKey(colName))
        {
            // Works like AddCurrentDateTime but with the date-only marker; AddValue picks the
            // per-server expression.
            this.MapColNameList.Add(colName, "##CURRENTDATE##");
        }
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 自訂 insert、update 欄位與資料
    /// </summary>
    /// <param name="colName">欄位名稱</param>
    /// <param name="colValue">欄位資料</param>
    /// <param name="colType">欄位型態</param>
    /// <exception cref="Exception">發生資料庫處理錯誤時</exception>
    public void Add(string colName, object? colValue, QXDBType colType = QXDBType.Text)
    {
        // An empty or null name is ignored silently.
        if(string.IsNullOrEmpty(colName))
        {
            return;
        }
        // Names are stored lower-cased, so "Col_A" and "col_a" share one item, and TryGetValue and
        // TryAdd lower-case their lookups to match.
        string? lowerColName = colName.ToLower();
        try
        {
            // Calling Add again for the same column replaces its value and type instead of adding
            // a second item.
            QXJsonToTableItem? hadItem = this.SaveItemList
                .Where(x => x.ColName == lowerColName)
                .FirstOrDefault();
            if (hadItem != null) {
                hadItem.ColValue = colValue;
                hadItem.ColType = colType;
            }
            else
            {
                this.SaveItemList.Add(new QXJsonToTableItem() { ColName = lowerColName, ColValue = colValue, ColType = colType });
            }
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog("QXJsonToTable::Add()-->" + ex.Message);
            throw;
        }
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 自訂 insert、update 欄位與資料
    /// </summary>
    /// <param name="m">make sql reference instance</param>
    private void AddConstColumn(ref QXMakeSQL m)
    {
        // Constant items go in after all mapped columns, in the order they were first added.
        foreach(QXJsonToTableItem k in this.SaveItemList)
        {
            m.Add(k.ColName, k.ColValue, k.ColType);
        }
    }

    // *********************************** new insert ********************************
    #region new insert
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 依據 json 內容作新增動作
    /// </summary>
    /// <param name="jsonData">要處理的 json 內容</param>
    /// <returns>處理結果</returns>
    public async Task<int> ExecInsertAsync(JsonObject jsonData)
    {
        // An empty table name or null data returns -1 with no database call. A null QXDb throws
        // before the try block, so that error is not logged.
        if (string.IsNullOrEmpty(this.TableName) || jsonData == null) {
            return -1;
        }
        
        if(this.QXDb == null)
        {
            throw new Exception("Not specify QXDb");
        }
        int returnValue = 0;
        // 開始處理
        try
        {
            if (this.QXDb != null)
            {
                // 執行 insert
                QXMakeSQL m = new QXMakeSQL() {TableName = this.TableName, QXdb = this.QXDb, TableSchema = this.TableSchema};
                // When HasValue is false, nothing is written and 0 is returned.
                if (m.HasValue)
                {
                    // Columns are visited in MapColNameList's sorted key order. A skip-list entry
                    // must match the key exactly, case included.
                    foreach (KeyValuePair<string, string?> k in this.MapColNameList)
                    {
                        if (this.SkipColumnList.IndexOf(k.Key) != -1) {
                            continue;
                        }
                        // A key absent from the JSON, or holding JSON null, reaches AddValue as a
                        // null node and writes NULL. For a timestamp marker the lookup also runs,
                        // but AddValue ignores the node.
                        this.AddValue(ref m, k.Key, k.Value, jsonData[k.Value]);
                    }
                    this.AddConstColumn(ref m);
                    returnValue = await m.ExecInsertAsync();
                }
            }
        }
        catch (Exception ex1)
        {
            // The error is logged, then rethrown as a plain Exception with the same message, so
            // callers no longer see the original type, such as AddValue's InvalidCastException.
            await QXLog.AddErrLogAsync("QXJsonToTable::ExecInsertAsync() -->" + ex1.Message);
            throw new Exception(ex1.Message);
        }
        return returnValue;
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 依據 json array 內容作新增動作
    /// </summary>
    /// <param name="jArray">要處理的 json array 內容</param>
    /// <returns>處理結果</returns>
    public async Task<int> ExecInsertAsync(JsonArray jArray)
    {
        if(string.IsNullOrEmpty(this.TableName) || jArray == null)
        {
            return -1;
        }

        if (this.QXDb == null)
        {
            throw new Exception("Not specify QXDb");
        }
        int returnValue = 0;
        // 開始處理
        try
        {
            if (this.QXDb != null)
            {
                // 執行 insert
                QXMakeSQL m = new QXMakeSQL() { TableName = this.TableName, QXdb = this.QXDb, TableSchema = this.TableSchema };
                if (m.HasValue)
                {
                    // One QXMakeSQL builder serves every element, one statement per element in
                    // array order. A failing element stops the loop after the earlier ones have
                    // already been executed.
                    foreach (JsonNode? jsonData in jArray)
                    {
                        m.Clear();
                        foreach (KeyValuePair<string, string?> k in this.MapColNameList)
                        {
                            if (this.SkipColumnList.IndexOf(k.Key) != -1)
                            {
                                continue;
                            }
                            // Each element must be a JSON object; the string indexer throws for
                            // other node kinds, and that error surfaces wrapped as a plain
                            // Exception.
                            this.AddValue(ref m, k.Key, k.Value, jsonData[k.Value]);
                        }
                        this.AddConstColumn(ref m);
                        // returnValue is overwritten for each element, so the method returns the
                        // last element's result, or 0 for an empty array.
                        returnValue = await m.ExecInsertAsync();
                    }
                }
            }
        }
        catch (Exception ex1)
        {
            await QXLog.AddErrLogAsync("QXJsonToTable::ExecInsertAsync() -->" + ex1.Message);
            throw new Exception(ex1.Message);
        }
        return returnValue;
    }

    #endregion
    // *********************************** update ********************************
    #region update    
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 依據 json 內容作修改動作
    /// </summary>
    /// <param name="whreCondition">where 條件內容</param>
    /// <param name="jsonData">要處理的 json 內容</param>
    /// <param name="parameterList">SQL Where 所帶入參數</param>
    /// <returns>處理結果</returns>
    public async Task<int> ExecUpdateAsync(string whreCondition, JsonObject jsonData, List<(string name, object? value)>? parameterList = null)
    {
        // Same -1 rule as the insert methods: an empty table name or null data skips the database.
        if (string.IsNullOrEmpty(this.TableName) || jsonData == null)
        {
            return -1;

        }
        if (this.QXDb == null)
        {
            throw new Exception("QXDb is NULL");
        }
        // An empty condition throws. A non-empty condition goes to QXMakeSQL as given, and
        // parameterList supplies its parameters.
        if (string.IsNullOrEmpty(whreCondition))
        {
            throw new Exception("Not define update condition");
        }
        int returnValue = 0;
        // 開始處理
        try
        {
            if (this.QXDb != null)
            {
                // 執行 update
                QXMakeSQL m = new QXMakeSQL();
                m.TableName = this.TableName;
                m.QXdb = this.QXDb;
                m.TableSchema = this.TableSchema;
                if (m.HasValue)
                {
                    // Unlike the insert methods and the array update, this loop does not consult
                    // SkipColumnList, so skip-flagged columns are written here too.
                    foreach (KeyValuePair<string, string?> k in this.MapColNameList)
                    {
                        this.AddValue(ref m, k.Key, k.Value, jsonData[k.Value]);
                    }
                    this.AddConstColumn(ref m);
                    // Returns whatever QXMakeSQL.ExecUpdateAsync returns for this single
                    // statement.
                    returnValue = await m.ExecUpdateAsync(whreCondition, parameterList);
                }
            }
        }
        catch (Exception ex1)
        {
            await QXLog.AddErrLogAsync("QXJsonToTable::ExecUpdateAsync() -->" + ex1.Message);
            throw new Exception(ex1.Message);
        }
        return returnValue;
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 依據 json array 內容作修改動作
    /// </summary>
    /// <param name="whreCondition">where 條件內容</param>
    /// <param name="jArray">要處理的 json array 內容</param>
    /// <returns>處理結果</returns>
    public async Task<int> ExecUpdateAsync(string whreCondition, JsonArray jArray)
    {
        if (string.IsNullOrEmpty(this.TableName) || jArray == null)
        {
            return -1;
        }
        if (this.QXDb == null)
        {
            throw new Exception("QXDb is NULL");
        }
        if (string.IsNullOrEmpty(whreCondition))
        {
            throw new Exception("Not define update condition");
        }
        int returnValue = 0;
        // 開始處理
        try
        {
            if (this.QXDb != null)
            {
                // 執行 update
                QXMakeSQL m = new QXMakeSQL();
                m.TableName = this.TableName;
                m.QXdb = this.QXDb;
                m.TableSchema = this.TableSchema;
                if (m.HasValue)
                {
                    // Every element is updated with the same condition and no parameters. If the
                    // condition selects the same rows each time, each element rewrites them and
                    // the last element's values remain.
                    foreach (JsonNode? jsonData in jArray)
                    {
                        m.Clear();
                        foreach (KeyValuePair<string, string?> k in this.MapColNameList)
                        {
                            if (this.SkipColumnList.IndexOf(k.Key) != -1)
                            {
                                continue;
                            }
                            this.AddValue(ref m, k.Key, k.Value, jsonData[k.Value]);
                        }
                        this.AddConstColumn(ref m);
                        // Only the last element's result is kept; an empty array returns 0.
                        returnValue = await m.ExecUpdateAsync(whreCondition, null);
                    }
                }
            }
        }
        catch (Exception ex1)
        {
            await QXLog.AddErrLogAsync("QXJsonToTable::ExecUpdateAsync() -->" + ex1.Message);
            throw new Exception(ex1.Message);
        }
        return returnValue;
    }

    #endregion
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 將 json node 轉換為實際可以寫入 sql 的格式，並依 column 資料型態加入 make sql instance。
    /// </summary>
    /// <param name="m">make sql 傳址</param>
    /// <param name="colName">table column 名稱</param>
    /// <param name="jsonName">json node key 名稱</param>
    /// <param name="jsonValue">json node key data</param>
    private void AddValue(ref QXMakeSQL m, string colName, string? jsonName, JsonNode? jsonValue)
    {
        try
        {
            // The Exec methods already throw earlier when QXDb is null; this also covers direct
            // callers of AddValue.
            ArgumentNullException.ThrowIfNull(this.QXDb, "QXDb is NULL");
            // 驗證是否要特別填入 server 的時間
            if (jsonName == "##CURRENTDATETIME##")
            {
                // The markers are checked before the schema lookup, so marker columns need no JSON
                // value. A server type that matches none of the three checks adds nothing, and the
                // column is left out.
                if (this.QXDb.DBServer == QXDBServer.PostgreSQL) {
                    m.Add(colName, "CURRENT_TIMESTAMP", QXDBType.None);
                }
                if (this.QXDb.DBServer == QXDBServer.SQLite)
                {
                    m.Add(colName, "datetime('now')", QXDBType.None);
                }
                if (this.QXDb.DBServer == QXDBServer.SQLServer || this.QXDb.DBServer == QXDBServer.Default)
                {
                    m.Add(colName, "getdate()", QXDBType.None);
                }
                return;
            }
            if (jsonName == "##CURRENTDATE##")
            {
                // The date-only marker follows the same per-server choice, with the same effect
                // for an unmatched server type.
                if (this.QXDb.DBServer == QXDBServer.PostgreSQL)
                {
                    m.Add(colName, "CURRENT_DATE", QXDBType.None);
                }
                if (this.QXDb.DBServer == QXDBServer.SQLite)
                {
                    m.Add(colName, "date('now')", QXDBType.None);
                }
                if (this.QXDb.DBServer == QXDBServer.SQLServer || this.QXDb.DBServer == QXDBServer.Default)
                {
                    m.Add(colName, "CONVERT(date, getdate())", QXDBType.None);
                }
                return;
            }
            // 取得既有 table 的 column 資料型態
            QXDBType enumColType = m.TableSchema!.GetColumnDBType(colName);
            // The QXJsonNode helpers give null for a value they cannot convert. Only JSON null and
            // an empty string stand for NULL, so any other null is an error.
            object? Converted(object? value) => value != null || jsonValue!.ToJsonString() == "\"\"" ? value
                : throw new InvalidCastException($"{jsonValue.ToJsonString()} does not convert to {enumColType}");
            // A column whose schema type is None, or an empty column name, is left out of the
            // statement without an error.
            if (enumColType == QXDBType.None || string.IsNullOrEmpty(colName)) {
                return;
            }
            // A missing key and JSON null both arrive as null, and NULL is written with the
            // column's schema type.
            if (jsonValue == null) {
                m.Add(colName, null, enumColType);
                return;
            }

            if (enumColType == QXDBType.Int || enumColType == QXDBType.Tinyint || enumColType == QXDBType.Smallint)
            {
                // This branch catches nodes whose runtime type name includes System.Boolean, such
                // as ones created from a .NET bool. Nodes whose type name carries neither this nor
                // System.String fall through to the value-kind checks below.
                string? type = jsonValue.GetType()?.ToString();
                if (type != null && type.Contains("System.Boolean", StringComparison.OrdinalIgnoreCase))
                {
                    bool boolValue = jsonValue.GetValue<bool>();
                    m.Add(colName, boolValue ? 1 : 0, QXDBType.Text);
                }
                else if(type != null && type.Contains("System.String", StringComparison.OrdinalIgnoreCase))
                {
                    // Worked example: "Yes" lower-cases to "yes" and gives 1, while "no" gives 0,
                    // and so does "1", since only true, t, y and yes count. Both this branch and
                    // the bool branch add the number typed as Text.
                    string? strValue = jsonValue.GetValue<string>().ToLower();
                    int intValue = (strValue == "true" || strValue == "t"  || strValue == "y" || strValue == "yes") ? 1 : 0;
                    m.Add(colName, intValue, QXDBType.Text);
                }
                else if (jsonValue.GetValueKind() == System.Text.Json.JsonValueKind.False)
                {
                    // Booleans not caught by the type-name check give 0 for false and 1 for true,
                    // typed as Int.
                    m.Add(colName, 0, QXDBType.Int);
                }
                else if (jsonValue.GetValueKind() == System.Text.Json.JsonValueKind.True)
                {
                    m.Add(colName, 1, QXDBType.Int);
                }
                else if(jsonValue.GetValueKind() == System.Text.Json.JsonValueKind.Null)
                {
                    m.Add(colName, null, QXDBType.Int);
                }
                else
                {
                    // Numbers that do not fit in int, or fractional numbers, fail the conversion.
                    m.Add(colName, Converted(QXJsonNode.ToInt(jsonValue)), QXDBType.Int);
                }
            }
            else
            {
                if (enumColType == QXDBType.BigInt)
                {
                    // Numbers and numeric strings within long range convert: 42 or "42" gives 42.
                    // An empty string writes NULL, and "abc" or 1.5 throws InvalidCastException.
                    m.Add(colName, Converted(QXJsonNode.ToInt64(jsonValue)), QXDBType.BigInt);
                }
                else if (enumColType == QXDBType.Money || enumColType == QXDBType.Numeric)
                {
                    // Money and Numeric both convert through decimal and are added as Money.
                    // String input such as "12.50" is parsed by decimal.TryParse under the current
                    // culture.
                    m.Add(colName, Converted(QXJsonNode.ToDecimal(jsonValue)), QXDBType.Money);
                }
                else if (enumColType == QXDBType.DateTime)
                {
                    // ToDate first reads the node directly as a DateTime, then falls back to
                    // DateTime.TryParse on its text. An empty string writes NULL; text that parses
                    // neither way throws.
                    m.Add(colName, Converted(QXJsonNode.ToDate(jsonValue)), QXDBType.DateTime);
                }
                else if (enumColType == QXDBType.Date)
                {
                    // The DateOnly becomes a DateTime at 00:00 and is then added as Date. An empty
                    // string writes NULL.
                    m.Add(colName, Converted(QXJsonNode.ToDateOnly(jsonValue)?.ToDateTime(TimeOnly.MinValue)), QXDBType.Date);
                }
                else
                {
                    // Non-string JSON such as numbers or objects does not convert to text.
                    m.Add(colName, Converted(QXJsonNode.ToString(jsonValue)),  QXDBType.Text);
                }
            }
        }
        catch(Exception ex)
        {
            // A conversion error fails the insert or update, which the caller sees.
            QXLog.AddErrLog("QXJsonToTable::AddValue() [" + colName + "] ->" + ex.Message);
            // Rethrown after logging with the column name; the calling Exec method logs it again
            // and wraps it.
            throw;
        }
        
    }
    /// <summary>
    /// 依據全域寫入欄位列表，檢查是否存在指定的 column，有的話回傳該項目。
    /// </summary>
    /// <param name="colName">欄位名稱</param>
    /// <param name="result">找到的項目 / 找不到則為 null</param>
    /// <returns>true:找到 false:找不到</returns>
    public bool TryGetValue(string colName, out QXJsonToTableItem? result)
    {
        // colName is lower-cased to match the names Add stores, so the lookup ignores case.
        result = this.SaveItemList
            .Where(x => x.ColName == colName.ToLower())
            .FirstOrDefault();
        return result is not null;
    }
    /// <summary>
    /// 依據既設 QXJsonToTable 物件，轉換成本物件的 ColumnList 與 MapColNameList
    /// </summary>
    /// <param name="m">QXJsonToTable 物件</param>
    /// <param name="colName">欄位名稱</param>
    /// <returns>轉換數量</returns>
    public int TryAdd(QXJsonToTable m, string[] colName)
    {
        // Returns -1 for null inputs; otherwise returns the number of items and mappings copied
        // from m.
        if (m == null || colName == null) {
            return -1;
        }
        int returnValue = 0;
        // A name found both as a constant item and as a mapped column counts 2; a name found in
        // neither counts 0.
        foreach (string item in colName) {
            // Constant items are stored lower-cased; map keys keep their case, so they are matched
            // ignoring it.
            var lowerItem = item.ToLower();
            var findResult = m.SaveItemList
                .Where(x => x.ColName == lowerItem)
                .FirstOrDefault();
            if (findResult != null) {
                // Nothing checks this instance for an existing item, so copying the same name
                // twice adds two constant items here.
                this.SaveItemList.Add(findResult.Clone());
                returnValue++;
            }
            var mapKey = m.MapColNameList.Keys.FirstOrDefault(x => string.Compare(x, item, true) == 0);
            if (mapKey != null && m.MapColNameList.TryGetValue(mapKey, out var find)) {
                // The copied mapping uses the lower-cased name as its column, and Map keeps any
                // mapping this instance already has for it. Skip flags from m are not copied, but
                // a timestamp column copies its marker and still works.
                this.Map(find!, lowerItem);
                returnValue++;
            }
        }
        return returnValue;
    }

    // *************************** return support ************************************

    public async Task<DbDataReader?> ExecInsertWithReturnAsync(JsonObject jsonData, string returnColumn)
    {
        // Returns null when the table name or data is missing. Unlike ExecInsertAsync, an empty
        // returnColumn throws.
        if (string.IsNullOrEmpty(this.TableName) || jsonData == null)
        {
            return null;
        }
        if (string.IsNullOrEmpty(returnColumn))
        {
            throw new Exception("Not specify return column name");
        }
        if (this.QXDb == null)
        {
            throw new Exception("Not specify QXDb");
        }
        DbDataReader? returnValue = null;
        // 開始處理
        try
        {
            if (this.QXDb != null)
            {
                // 執行 insert
                QXMakeSQL m = new QXMakeSQL() { TableName = this.TableName, QXdb = this.QXDb, TableSchema = this.TableSchema, ReturningColumn = returnColumn ?? ""};
                // The reader from ReturningReader is returned as is; this method does not dispose
                // it.
                if (m.HasValue)
                {
                    foreach (KeyValuePair<string, string?> k in this.MapColNameList)
                    {
                        if (this.SkipColumnList.IndexOf(k.Key) != -1)
                        {
                            continue;
                        }
                        this.AddValue(ref m, k.Key, k.Value, jsonData[k.Value]);
                    }
                    this.AddConstColumn(ref m);
                    // The insert's own result is discarded; only the reader goes back, and it
                    // stays null when HasValue is false.
                    await m.ExecInsertAsync();
                    returnValue = m.ReturningReader;
                }
            }
            return returnValue;
        }
        catch (Exception ex1)
        {
            await QXLog.AddErrLogAsync("QXJsonToTable::ExecInsertWithReturnAsync() -->" + ex1.Message);
            throw new Exception(ex1.Message);
        }
    }

    /// <summary>
    /// Update counterpart of ExecInsertWithReturnAsync, with the same null and throw rules. Unlike
    /// ExecUpdateAsync, its column loop does honour SkipColumnList.
    /// </summary>
    public async Task<DbDataReader?> ExecUpdateWithReturnAsync(string whreCondition, JsonObject jsonData, string returnColumn, List<(string name, object? value)>? parameterList = null)
    {
        if (string.IsNullOrEmpty(this.TableName) || jsonData == null)
        {
            return null;
        }
        if (string.IsNullOrEmpty(returnColumn))
        {
            throw new Exception("Not specify return column name");
        }
        if (this.QXDb == null)
        {
            throw new Exception("Not specify QXDb");
        }
        DbDataReader? returnValue = null;
        // 開始處理
        try
        {
            if (this.QXDb != null)
            {
                // 執行 update
                QXMakeSQL m = new QXMakeSQL() { TableName = this.TableName, QXdb = this.QXDb, TableSchema = this.TableSchema, ReturningColumn = returnColumn ?? "" };
                if (m.HasValue)
                {
                    foreach (KeyValuePair<string, string?> k in this.MapColNameList)
                    {
                        if (this.SkipColumnList.IndexOf(k.Key) != -1)
                        {
                            continue;
                        }
                        this.AddValue(ref m, k.Key, k.Value, jsonData[k.Value]);
                    }
                    this.AddConstColumn(ref m);
                    await m.ExecUpdateAsync(whreCondition, parameterList);
                    returnValue = m.ReturningReader;
                }
            }
            return returnValue;
        }
        catch (Exception ex1)
        {
            await QXLog.AddErrLogAsync("QXJsonToTable::ExecUpdateWithReturnAsync() -->" + ex1.Message);
            throw new Exception(ex1.Message);
        }
    }
}
