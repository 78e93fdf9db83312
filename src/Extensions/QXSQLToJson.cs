/*
 * Runs a SQL command and turns the rows of the resulting DbDataReader into System.Text.Json nodes:
 * every row into a JsonArray of objects, the first row into one JsonObject, or the reader's
 * current row into a JsonObject. The async methods do the work, the sync methods block on them,
 * and the Try methods wrap the sync ones, log exceptions through QXLog and return false. Each row
 * is built column by column, either from every column with case-folded names or from the
 * mapColumns keys renamed to their values. CreateJsonValue picks a typed JsonValue from each
 * column's database type name, and TryConvertToJson parses Json or JsonB text into an object or
 * array, falling back to the plain string.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace NorveFen.Extensions
{
	/// <summary>
	/// 資料庫Reader轉換成Json物件及Json陣列物件
	/// </summary>
	public class QXSQLToJson
	{
		#region " Json Array "

		/// <summary>
		/// SQL指令轉成JsonArray
		/// </summary>
		/// <param name="sqlCommand">SQL指令</param>
		/// <param name="nameStyle">欄位名稱大小寫，預設lower。upper:全大寫;lower:全小寫;空白則不變</param>
		/// <param name="mapColumns">指定要轉換的欄位名稱及要轉換的名稱 字典SortedList(轉換欄位名稱, 顯示名稱)，因為字典會自動排序SQL的欄位順序就不重要了</param>
		/// <param name="nullAsEmptyString">文字欄位值為NULL時是否轉換成空字串</param>
		/// <returns></returns>
		/// <remarks>
		/// <para>Int等Number類型，DB TINYINT, SMALLINT, INT, BIGINT 抓取時都會轉換Number類型。當欄位值為NULL時會轉換成null</para>
		/// <para>Decimal類型，DB NUMERIC, MONEY 抓取時會轉換Decimal。當欄位值為NULL時會轉換成null</para>
		/// <para>MS SQL:Uniqueidentifier轉換Guid;PG SQL:Uuid轉換Guid</para>
		/// <para>DateTime類型，DB DATETIME 抓取時會轉換DateTime。欄位值為NULL時會轉換成null</para>
		/// <para>Date類型，DB DATE 抓取時會轉換Date(去除時間)。欄位值為NULL時會轉換成null</para>
		/// <para>Text類型，DB CHAR, VARCHAR, NCHAR, NVARCHAR, TEXT, XML 抓取時都會轉換Text類型。當欄位值為NULL時依nullAsEmptyString轉換成空字串或null</para>
		/// <para>Json類型，PG的JSON或JSONB欄位會轉換成Json物件或Json陣列，無法轉換時保留字串</para>
		/// </remarks>
		public static JsonArray GetJsonArray(string sqlCommand, string nameStyle = "lower",
			SortedList<string, string> mapColumns = null, bool nullAsEmptyString = false)
		{
			// 呼叫非同步函式並同步等待完成
			Task<JsonArray> task = GetJsonArrayAsync(sqlCommand, nameStyle, mapColumns, nullAsEmptyString);
			// Wait rethrows a faulted task's exception wrapped in an AggregateException.
			// GetJsonArrayAsync logs the errors raised inside its try block, so this mainly
			// surfaces a null nameStyle, whose ToLower call sits before that block.
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// 執行SQL指令，可關聯LINQ(將SELECT 資料轉JsonArray)，回傳 JsonArray。
		/// 查詢過程有相關錯誤訊息請查看QXLog.GetErrLog()。
		/// </summary>
		/// <param name="sqlCommand">SQL指令</param>
		/// <param name="option">參考QXSQLToJsonOption設定</param>
		/// <param name="json">JsonArray</param>
		/// <returns></returns>
		public static bool TryGetJsonArray(string sqlCommand, Action<QXSQLToJsonOption> option, out JsonArray json)
		{
			// The delegate fills a fresh settings instance, so any property it leaves alone keeps
			// the value the new instance starts with. The delegate runs before the try block, so
			// an exception it throws reaches the caller instead of being logged.
			var qxOption = new QXSQLToJsonOption();
			// 使用者傳進來的 optionAction 會將修改「作用在實例上」
			option?.Invoke(qxOption);
			// json starts as null, so every false return leaves it null.
			json = null;
			// A null option is skipped by the ?. call above and then rejected by the check below.
			// The method therefore logs and returns false instead of running the query with
			// default settings.
			try
			{
				// 	1.如果 option == null → 丟出 ArgumentNullException
				//	2.如果不是 null → 不做任何事
				ArgumentNullException.ThrowIfNull(option);

				json = GetJsonArray(sqlCommand,
					qxOption.NameStyle,
					qxOption.MapColumns,
					qxOption.NullAsEmptyString);

				// True only means no exception escaped. json can still be null when the query
				// returned no rows or GetJsonArrayAsync logged an error itself.
				return true;
			}
			catch (Exception ex)
			{
				// Only ex.Message is written to the log, and json stays null.
				QXLog.AddErrLog($"QXSQLToJson::TryGetJsonArray() -->{ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// SQL指令轉成JsonArray
		/// </summary>
		/// <param name="sqlCommand">SQL指令</param>
		/// <param name="json">轉換後的JsonArray</param>
		/// <param name="nameStyle">欄位名稱大小寫，預設lower。upper:全大寫;lower:全小寫;空白則不變</param>
		/// <param name="mapColumns">指定要轉換的欄位名稱及要轉換的名稱 字典SortedList(轉換欄位名稱, 顯示名稱)，因為字典會自動排序SQL的欄位順序就不重要了</param>
		/// <param name="nullAsEmptyString">文字欄位值為NULL時是否轉換成空字串</param>
		/// <returns></returns>
		public static bool TryGetJsonArray(string sqlCommand, out JsonArray json, string nameStyle = "lower",
			SortedList<string, string> mapColumns = null, bool nullAsEmptyString = false)
		{
			json = null;
			try
			{
				// As in the delegate overload, a true return does not guarantee a non-null json.
				json = GetJsonArray(sqlCommand, nameStyle, mapColumns, nullAsEmptyString);
				return true;
			}
			catch (Exception ex)
			{
				QXLog.AddErrLog($"QXSQLToJson::TryGetJsonArray() -->{ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// SQL指令轉成JsonArray
		/// </summary>
		/// <param name="sqlCommand">SQL指令</param>
		/// <param name="nameStyle">欄位名稱大小寫，預設lower。upper:全大寫;lower:全小寫;空白則不變</param>
		/// <param name="mapColumns">指定要轉換的欄位名稱及要轉換的名稱 字典SortedList(轉換欄位名稱, 顯示名稱)，因為字典會自動排序SQL的欄位順序就不重要了</param>
		/// <param name="nullAsEmptyString">文字欄位值為NULL時是否轉換成空字串</param>
		/// <returns></returns>
		public static async Task<JsonArray> GetJsonArrayAsync(string sqlCommand, string nameStyle = "lower",
			SortedList<string, string> mapColumns = null, bool nullAsEmptyString = false)
		{
			// This stays null unless the reader has rows, so callers get null, not an empty array,
			// for an empty result.
			JsonArray returnArray = null;
			// Any nameStyle other than "lower", compared case-insensitively, means upper case:
			// "Upper" and "mixed" both give true. An empty string also gives true, but the
			// IsNullOrEmpty check below then leaves names unchanged, so they keep their database
			// spelling.
			bool isUpperName = nameStyle.ToLower() != "lower";
			try
			{
				// GetDataReader()執行 SelectCmd 並回傳 DataReader
				using var qxdb = new QXDB();
				// The QXDB instance is disposed when the try block ends, after the reader has been
				// read and closed. A null reader skips the conversion and the method returns null.
				var dbr = await qxdb.GetDataReaderAsync(sqlCommand);
				if (dbr != null)
				{
					if (dbr.HasRows == true)
					{
						// The array is created before the first read, so an exception on a later
						// row returns the rows already added instead of null.
						returnArray = new JsonArray();

						// 逐筆讀取資料，每筆轉成一個JsonObject
						while (await dbr.ReadAsync())
						{
							var jsonObject = new JsonObject();

							// With a map, only its keys are read, in the SortedList's key order.
							// JSON property order therefore follows the sorted SQL names rather
							// than the SELECT list. nameStyle is ignored here because the map
							// values are used verbatim.
							if (mapColumns != null)
							{
								//如果有指定要轉換的欄位名稱與對應的Json欄位名稱
								foreach (var fieldName in mapColumns.Keys)
								{
									// Only a column with a non-negative ordinal is written; for
									// any other key, nothing is added to the object.
									var col = dbr.GetOrdinal(fieldName);
									if (col >= 0)
									{
										// If two map keys give the same JSON name, JsonObject.Add
										// throws on the second. That ends the whole conversion
										// through the catch below.
										string mapkey = mapColumns[fieldName];
										var jsonValue = CreateJsonValue(dbr, col, nullAsEmptyString);
										// A null result from CreateJsonValue means a database NULL
										// in a non-text column. It goes to the last else and
										// becomes a JSON null property.
										if (jsonValue != null)
										{
											// Json and JsonB values arrive as strings. An object
											// is tried first, then an array, and text that is
											// neither is kept as the string value.
											if (jsonValue.Value.DBType == QXDBType.Json ||
												jsonValue.Value.DBType == QXDBType.JsonB)
											{
												//PG的JSON或JSONB欄位轉換成Json物件，如果不是Json會是字串
												if (TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var obj))
												{
													jsonObject.Add(mapkey, obj);  // 直接加Json物件
												}
												else if (TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var array))
												{
													jsonObject.Add(mapkey, array); // 直接加Json陣列
												}
												else
												{
													// This branch runs when the text is a scalar or
													// fails to parse. For example, 42 parses, but
													// AsObject and AsArray both throw, so the property
													// holds the string "42".
													jsonObject.Add(mapkey, jsonValue?.Value);
												}
											}
											else
											{
												jsonObject.Add(mapkey, jsonValue?.Value);
											}
										}
										else
										{
											// Here jsonValue is null, so the property is added
											// with a JSON null value.
											jsonObject.Add(mapkey, jsonValue?.Value);
										}
									}
								}
							}
							else
							{
								//全欄位否則逐欄位讀取值
								for (var col = 0; col < dbr.FieldCount; col++)
								{
									// Without a map, every column is emitted in reader order,
									// keyed by its column name.
									string mapkey = dbr.GetName(col);
									// Case folding makes names that differ only in case collide.
									// Columns Id and ID both become "id", the second Add throws,
									// and the method returns the rows built before that one.
									if (String.IsNullOrEmpty(nameStyle) == false)
									{
										//JSON欄位名稱大小寫
										mapkey = isUpperName ? mapkey.ToUpper() : mapkey.ToLower();
									}
									var jsonValue = CreateJsonValue(dbr, col, nullAsEmptyString);
									{
										if (jsonValue != null)
										{
											if (jsonValue.Value.DBType == QXDBType.Json ||
												jsonValue.Value.DBType == QXDBType.JsonB)
											{
												//PG的JSON或JSONB欄位轉換成Json物件，如果不是Json會是字串
												if (TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var obj))
												{
													jsonObject.Add(mapkey, obj); // 直接加Json物件
												}
												else if (TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var array))
												{
													jsonObject.Add(mapkey, array); // 直接加Json陣列
												}
												else
												{
													jsonObject.Add(mapkey, jsonValue?.Value);
												}
											}
											else
											{
												jsonObject.Add(mapkey, jsonValue?.Value);
											}
										}
										else
										{
											jsonObject.Add(mapkey, jsonValue?.Value);
										}
									}
								}
							}
							// The row object is appended only after all its columns succeed, so a
							// row that throws partway is not added.
							returnArray.Add(jsonObject);
						}
					}
					dbr.Close();
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed here, so the caller sees a null or partly filled
				// array and no exception.
				await QXLog.AddErrLogAsync($"QXSQLToJson::GetJsonArrayAsync() -->{ex.Message}");
			}

			return returnArray;
		}
		/// <summary>
		/// Parses v into the node type T. Any T other than JsonArray or JsonObject returns false
		/// with a default value.
		/// </summary>
		public static bool TryConvertToJson<T>(string v, out T value)
		{
			value = default!;

			try
			{
				if (typeof(T) == typeof(JsonArray))
				{
					// Parse throws on malformed text and AsArray throws when the root is not an
					// array; the catch below handles both. The text "null" parses to a null node,
					// so the call after ! throws a NullReferenceException, which is caught too.
					value = (T)(object)JsonNode.Parse(v)!.AsArray();
					return true;
				}
				else if (typeof(T) == typeof(JsonObject))
				{
					value = (T)(object)JsonNode.Parse(v)!.AsObject();
					return true;
				}
			}
			catch (Exception)
			{ }

			// This is reached after any caught exception or for an unsupported T, with value left
			// at its default.
			return false;
		}

		#endregion

		#region " Json "

		/// <summary>
		/// SQL指令轉成JsonObject，SELECT的第一筆資料轉成一個JsonObject
		/// </summary>
		/// <param name="sqlCommand">SQL指令</param>
		/// <param name="nameStyle">欄位名稱大小寫，預設lower。upper:全大寫; lower:全小寫; 空白則不變</param>
		/// <param name="mapColumns">指定要轉換的欄位名稱及要轉換的名稱，字典 SortedList(轉換欄位名稱, 顯示名稱)，因為字典會自動排序 SQL 的欄位順序就不重要了</param>
		/// <param name="nullAsEmptyString">文字欄位值為 NULL 時是否轉換成空字串</param>
		/// <returns></returns>
		public static JsonObject GetJson(string sqlCommand, string nameStyle = "lower",
			SortedList<string, string> mapColumns = null, bool nullAsEmptyString = false)
		{
			// 呼叫非同步函式並同步等待完成
			Task<JsonObject> task = GetJsonAsync(sqlCommand, nameStyle, mapColumns, nullAsEmptyString);
			// This uses the same blocking pattern as GetJsonArray. The result is null when the
			// query had no rows or when GetJsonAsync logged an error.
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// 執行SQL指令，可關聯LINQ(將SELECT 資料轉JsonObject)，回傳 JsonObject。
		/// 查詢過程有相關錯誤訊息請查看QXLog.GetErrLog()。
		/// </summary>
		/// <param name="sqlCommand">SQL指令</param>
		/// <param name="json">JsonObject</param>
		/// <param name="nameStyle">欄位名稱大小寫，預設lower。upper:全大寫; lower:全小寫; 空白則不變</param>
		/// <param name="mapColumns">指定要轉換的欄位名稱及要轉換的名稱，字典 SortedList(轉換欄位名稱, 顯示名稱)，因為字典會自動排序 SQL 的欄位順序就不重要了</param>
		/// <param name="nullAsEmptyString">文字欄位值為 NULL 時是否轉換成空字串</param>
		/// <returns></returns>
		public static bool TryGetJson(string sqlCommand, out JsonObject json, string nameStyle = "lower",
			SortedList<string, string> mapColumns = null, bool nullAsEmptyString = false)
		{
			json = null;
			try
			{
				// true only means no exception escaped GetJson; json may still be null.
				json = GetJson(sqlCommand, nameStyle, mapColumns, nullAsEmptyString);
				return true;
			}
			catch (Exception ex)
			{
				QXLog.AddErrLog($"QXSQLToJson::TryGetJson() -->{ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// 執行SQL指令，可關聯LINQ(將SELECT 資料轉JsonObject)，回傳 JsonObject。
		/// 查詢過程有相關錯誤訊息請查看QXLog.GetErrLog()。
		/// </summary>
		/// <param name="sqlCommand">SQL指令</param>
		/// <param name="option">參考QXSQLToJsonOption設定</param>
		/// <param name="json">JsonObject</param>
		/// <returns></returns>
		public static bool TryGetJson(string sqlCommand, Action<QXSQLToJsonOption> option, out JsonObject json)
		{
			// The order matches the array overload. The delegate runs outside the try block, and a
			// null delegate reaches the ArgumentNullException check, where it is logged and turned
			// into a false result.
			QXSQLToJsonOption qxOption = new QXSQLToJsonOption();
			// 使用者傳進來的 optionAction 會將修改「作用在實例上」
			option?.Invoke(qxOption);
			json = null;
			try
			{
				// 	1.如果 option == null → 丟出 ArgumentNullException
				//	2.如果不是 null → 不做任何事
				ArgumentNullException.ThrowIfNull(option);

				json = GetJson(sqlCommand, qxOption.NameStyle, qxOption.MapColumns, qxOption.NullAsEmptyString);
				return true;
			}
			catch (Exception ex)
			{
				QXLog.AddErrLog($"QXSQLToJson::TryGetJson() -->{ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// SQL指令轉成JsonObject，SELECT的第一筆資料轉成一個JsonObject
		/// </summary>
		/// <param name="sqlCommand">SQL指令</param>
		/// <param name="nameStyle">欄位名稱大小寫，預設lower。upper:全大寫; lower:全小寫; 空白則不變</param>
		/// <param name="mapColumns">指定要轉換的欄位名稱及要轉換的名稱，字典 SortedList(轉換欄位名稱, 顯示名稱)，因為字典會自動排序 SQL 的欄位順序就不重要了</param>
		/// <param name="nullAsEmptyString">文字欄位值為 NULL 時是否轉換成空字串</param>
		/// <returns></returns>
		public static async Task<JsonObject> GetJsonAsync(string sqlCommand, string nameStyle = "lower",
			SortedList<string, string> mapColumns = null, bool nullAsEmptyString = false)
		{
			// The result stays null when there is no reader, the result has no rows, or an error
			// occurs before the object is created.
			JsonObject resultJson = null;
			string mapkey;
			bool isUpperName = nameStyle.ToLower() != "lower";
			try
			{
				// GetDataReader()執行 SelectCmd 並回傳 DataReader
				using var qxdb = new QXDB();
				var dbr = await qxdb.GetDataReaderAsync(sqlCommand);
				if (dbr != null)
				{
					if (dbr.HasRows == true)
					{
						// The object exists as soon as HasRows is true. A failure while reading
						// the first row returns the columns added so far, and if ReadAsync returns
						// false the result is an empty object.
						resultJson = new JsonObject();

						// 只讀取第一筆資料
						if (await dbr.ReadAsync())
						{
							// Column selection follows the same rules as GetJsonArrayAsync. Only
							// the first row is read, and any remaining rows are left unread before
							// Close.
							if (mapColumns != null)
							{
								//如果有指定要轉換的欄位名稱與對應的Json欄位名稱
								foreach (var fieldName in mapColumns.Keys)
								{
									var col = dbr.GetOrdinal(fieldName);
									if (col >= 0)
									{
										mapkey = mapColumns[fieldName];

										var jsonValue = CreateJsonValue(dbr, col, nullAsEmptyString);
										{
											if (jsonValue != null)
											{
												if (jsonValue.Value.DBType == QXDBType.Json ||
													jsonValue.Value.DBType == QXDBType.JsonB)
												{
													//PG的JSON或JSONB欄位轉換成Json物件，如果不是Json會是字串
													if (TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var obj))
													{
														resultJson.Add(mapkey, obj); //直接加Json物件
													}
													else if (TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var array))
													{
														resultJson.Add(mapkey, array); //直接加Json陣列
													}
													else
													{
														resultJson.Add(mapkey, jsonValue?.Value);
													}
												}
												else
												{
													resultJson.Add(mapkey, jsonValue?.Value);
												}
											}
											else
											{
												resultJson.Add(mapkey, jsonValue?.Value);
											}
										}
									}
								}
							}
							else
							{
								//全欄位否則逐欄位讀取值
								for (var col = 0; col < dbr.FieldCount; col++)
								{
									mapkey = dbr.GetName(col);
									if (String.IsNullOrEmpty(nameStyle) == false)
									{
										//JSON欄位名稱大小寫
										mapkey = isUpperName ? mapkey.ToUpper() : mapkey.ToLower();
									}

									var jsonValue = CreateJsonValue(dbr, col, nullAsEmptyString);
									{
										if (jsonValue != null)
										{
											if (jsonValue.Value.DBType == QXDBType.Json ||
												jsonValue.Value.DBType == QXDBType.JsonB)
											{
												//PG的JSON或JSONB欄位轉換成Json物件，如果不是Json會是字串
												if (TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var obj))
												{
													resultJson.Add(mapkey, obj); //直接加Json物件
												}
												else if (TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var array))
												{
													resultJson.Add(mapkey, array); //直接加Json陣列
												}
												else
												{
													resultJson.Add(mapkey, jsonValue?.Value);
												}
											}
											else
											{
												resultJson.Add(mapkey, jsonValue?.Value);
											}
										}
										else
										{
											resultJson.Add(mapkey, jsonValue?.Value);
										}
									}
								}
							}
						}
					}
					// Close is called whether or not a row was read, but it is skipped when an
					// exception jumps to the catch.
					dbr.Close();
				}
			}
			catch (Exception ex)
			{
				await QXLog.AddErrLogAsync($"QXSQLToJson::GetJsonAsync() -->{ex.Message}");
			}

			// Errors never propagate from here: a failed query returns null or a partial object,
			// and a query with no rows returns null.
			return resultJson;
		}

		/// <summary>
		/// 將DbDataReader目前所在的一筆數據轉成Json
		/// </summary>
		/// <param name="dbr">DataReader</param>
		/// <param name="nameStyle">欄位名稱大小寫，預設lower。upper:全大寫; lower:全小寫; 空白則不變</param>
		/// <param name="mapColumns">指定要轉換的欄位名稱及要轉換的名稱，字典 SortedList(轉換欄位名稱, 顯示名稱)，因為字典會自動排序 SQL 的欄位順序就不重要了</param>
		/// <param name="nullAsEmptyString">文字欄位值為 NULL 時是否轉換成空字串</param>
		/// <returns></returns>
		public static JsonObject ReaderToJson(DbDataReader dbr, string nameStyle = "lower",
			SortedList<string, string> mapColumns = null, bool nullAsEmptyString = false)
		{
			// 呼叫非同步函式並同步等待完成
			Task<JsonObject> task = ReaderToJsonAsync(dbr, nameStyle, mapColumns, nullAsEmptyString);
			// Neither this method nor ReaderToJsonAsync calls Read, so the caller must already
			// have moved the reader onto a row.
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// 將DataReader目前所在的一筆數據轉成Json
		/// </summary>
		/// <param name="dbr">DataReader</param>
		/// <param name="nameStyle">欄位名稱大小寫，預設lower。upper:全大寫; lower:全小寫; 空白則不變</param>
		/// <param name="mapColumns">指定要轉換的欄位名稱及要轉換的名稱，字典 SortedList(轉換欄位名稱, 顯示名稱)，因為字典會自動排序 SQL 的欄位順序就不重要了</param>
		/// <param name="nullAsEmptyString">文字欄位值為 NULL 時是否轉換成空字串</param>
		/// <returns></returns>
		public static async Task<JsonObject> ReaderToJsonAsync(DbDataReader dbr, string nameStyle = "lower",
			SortedList<string, string> mapColumns = null, bool nullAsEmptyString = false)
		{
			// Unlike the query methods, this one neither opens nor closes anything; the caller
			// owns dbr and its position.
			JsonObject resultJson = null;

			if (dbr == null) return null;

			// An empty result or a reader with no columns returns null before any work. Without
			// this check, FieldCount 0 would give an empty object.
			if (!dbr.HasRows || dbr.FieldCount == 0) return null;

			string mapkey;
			// This ToLower runs after the null checks. A null nameStyle with a null reader
			// therefore returns null, but with a usable reader it throws to the caller.
			bool isUpperName = nameStyle.ToLower() != "lower";
			try
			{
				// The object is created before the columns are read, so an error on a later column
				// returns the columns added before it.
				resultJson = new JsonObject();

				if (mapColumns != null)
				{
					//如果有指定要轉換的欄位名稱與對應的Json欄位名稱
					foreach (var fieldName in mapColumns.Keys)
					{
						// Each map key is looked up on the current row only, using the same column
						// rules as GetJsonArrayAsync.
						var col = dbr.GetOrdinal(fieldName);
						if (col >= 0)
						{
							mapkey = mapColumns[fieldName];

							var jsonValue = CreateJsonValue(dbr, col, nullAsEmptyString);
							{
								if (jsonValue != null)
								{
									if (jsonValue.Value.DBType == QXDBType.Json ||
										jsonValue.Value.DBType == QXDBType.JsonB)
									{
										//PG的JSON或JSONB欄位轉換成Json物件，如果不是Json會是字串
										if (TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var obj))
										{
											resultJson.Add(mapkey, obj); //直接加Json物件
										}
										else if (TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var array))
										{
											resultJson.Add(mapkey, array); //直接加Json陣列
										}
										else
										{
											resultJson.Add(mapkey, jsonValue?.Value);
										}
									}
									else
									{
										resultJson.Add(mapkey, jsonValue?.Value);
									}
								}
								else
								{
									resultJson.Add(mapkey, jsonValue?.Value);
								}
							}
						}
					}
				}
				else
				{
					//全欄位否則逐欄位讀取值
					for (var col = 0; col < dbr.FieldCount; col++)
					{
						// All columns are taken in reader order, with names folded by nameStyle as
						// in GetJsonArrayAsync. Duplicate names that differ only in case stop the
						// loop in the same way.
						mapkey = dbr.GetName(col);
						if (String.IsNullOrEmpty(nameStyle) == false)
						{
							//JSON欄位名稱大小寫
							mapkey = isUpperName ? mapkey.ToUpper() : mapkey.ToLower();
						}

						var jsonValue = CreateJsonValue(dbr, col, nullAsEmptyString);
						{
							if (jsonValue != null)
							{
								if (jsonValue.Value.DBType == QXDBType.Json ||
									jsonValue.Value.DBType == QXDBType.JsonB)
								{
									//PG的JSON或JSONB欄位轉換成Json物件，如果不是Json會是字串
									if (TryConvertToJson<JsonObject>(jsonValue.Value.Value.GetValue<string>(), out var obj))
									{
										resultJson.Add(mapkey, obj); //直接加Json物件
									}
									else if (TryConvertToJson<JsonArray>(jsonValue.Value.Value.GetValue<string>(), out var array))
									{
										resultJson.Add(mapkey, array); //直接加Json陣列
									}
									else
									{
										resultJson.Add(mapkey, jsonValue?.Value);
									}
								}
								else
								{
									resultJson.Add(mapkey, jsonValue?.Value);
								}
							}
							else
							{
								resultJson.Add(mapkey, jsonValue?.Value);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The error is logged and the partly filled object is returned instead of an
				// exception.
				await QXLog.AddErrLogAsync($"QXSQLToJson::DataReaderToJsonAsync() -->{ex.Message}");
			}

			return resultJson;
		}

		#endregion

		/// <summary>
		/// 行複製成JsonObject，一般化處理，值為QXDBType型態  
		/// </summary>
		/// <param name="f">欄位序</param>
		/// <param name="dbr">DataReader</param>
		/// <param name="nullAsEmptyString">文字欄位值為NULL時是否轉換成空字串</param>
		/// <returns>(欄位型態, JSON型態值)，QXDBType抓DbDataReader Type Name，建立型態相應的Json值。</returns>
		public static (QXDBType DBType, JsonValue Value)? CreateJsonValue(DbDataReader dbr, int f, bool nullAsEmptyString = false)
		{
			// 使用 DbDataReader.GetDataTypeName() 原生方法
			QXDBType dbType = QXDBTypeConvert.GetDBType(dbr.GetDataTypeName(f));

			// The type is resolved before the NULL check because a NULL column still reports its
			// type. That type decides whether the result is an empty string, a null value inside
			// the tuple, or no tuple at all.
			if (dbr.IsDBNull(f))
			{
				// Only Text keeps a tuple on NULL: (Text, "") with nullAsEmptyString, otherwise
				// (Text, null). Every other type returns null, which the callers turn into a JSON
				// null property.
				return dbType switch
				{
					QXDBType.Text => (dbType, nullAsEmptyString ? JsonValue.Create("") : null), // 文字 null 視為 空字串
					_ => null,  // 數值與時間的 null 視為 null
				};
			}

			// Each typed getter must suit what the provider returns for that type name; otherwise
			// the getter throws and the calling method's catch ends the conversion. Date keeps
			// only the date part, so a 15:30 value becomes midnight of the same day. Json and
			// JsonB stay strings here and are parsed by the callers. Any other type keeps its own
			// QXDBType and is wrapped from GetValue without conversion.
			return dbType switch
			{
				QXDBType.Tinyint => (dbType, JsonValue.Create(dbr.GetByte(f))),
				QXDBType.Smallint => (dbType, JsonValue.Create(dbr.GetInt16(f))),
				QXDBType.Int => (dbType, JsonValue.Create(dbr.GetInt32(f))),
				QXDBType.BigInt => (dbType, JsonValue.Create(dbr.GetInt64(f))),
				QXDBType.Text => (dbType, JsonValue.Create(dbr.GetString(f))),
				QXDBType.DateTime => (dbType, JsonValue.Create(dbr.GetDateTime(f))),
				QXDBType.Date => (dbType, JsonValue.Create(dbr.GetDateTime(f).Date)),
				QXDBType.Numeric => (dbType, JsonValue.Create(dbr.GetDecimal(f))),
				QXDBType.Money => (dbType, JsonValue.Create(dbr.GetDecimal(f))),
				QXDBType.Uniqueidentifier => (dbType, JsonValue.Create(dbr.GetGuid(f))),
				QXDBType.Json => (dbType, JsonValue.Create(dbr.GetString(f))),
				QXDBType.JsonB => (dbType, JsonValue.Create(dbr.GetString(f))),
				var other => (other, JsonValue.Create(dbr.GetValue(f)))//預設值
			};
		}
	}
}
