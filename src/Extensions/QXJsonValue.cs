using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorveFen.Extensions;
/// <summary>
/// 擴展 <see cref="JsonValue"/>。
/// <param>C# 7.0(含)以上因為擴充方法不得定義 ref / out 参數的限制</param>
/// <param>若要使用 ref / out ，請改用 Json Node 物件</param>
/// </summary>
public class QXJsonValue
{
    /// <summary>
    /// 將 Json 型態轉換為 DateTime
    /// </summary>
    /// <param name="jvalue">指定 Json 的欄位值</param>
    /// <returns>正確 DateTime / 若轉換有錯則為 null</returns>
    public static DateTime? ToDate(JsonValue jvalue)
    {
        // TryGetValue only succeeds when the underlying value is already a DateTime or convertible
        // to one; strings in other formats give null.
        bool isDate = jvalue.TryGetValue<DateTime?>(out DateTime? value);
        if (!isDate)
        {
            return null;
        }
        return value;
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 將 Json 型態轉為 int
    /// </summary>
    /// <param name="jvalue">指定 Json 的欄位值</param>
    /// <returns>正確 int / 若轉換有錯則為 null</returns>
    public static int? ToInt(JsonValue jvalue)
    {
        // Fractional or out-of-range numbers fail the conversion and yield null instead of
        // throwing.
        bool isInt = jvalue.TryGetValue<int?>(out int? value);

        if (!isInt)
        {
            return null;
        }
        return value;
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 將 json 值轉換為 long
    /// </summary>
    /// <param name="jvalue">指定 Json 的欄位值</param>
    /// <returns>正確 int64 / 若轉換有錯則為 null</returns>
    public static long? ToInt64(JsonValue jvalue)
    {
        bool isLong = jvalue.TryGetValue<long?>(out long? value);
        if (!isLong)
        {
            return null;
        }
        return value;
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 將 Json 值轉換為 decimal
    /// </summary>
    /// <param name="jvalue">指定 Json 的欄位值</param>
    /// <returns>正確 decimal / 若轉換有錯則為 null</returns>
    public static decimal? ToDecimal(JsonValue jvalue)
    {
        bool isDecimal = jvalue.TryGetValue<decimal?>(out decimal? value);
        if (!isDecimal)
        {
            return null;
        }
        return value;
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 將 Json 值轉換為 string ( C# 7.0(含) 以上專用 )
    /// </summary>
    /// <param name="jvalue">指定 Json 的欄位值</param>
    /// <returns>正確 string / 若轉換有錯則為 null</returns>
    public static string? ToString(JsonValue jvalue)
    {
        // A non-string value such as a number returns null rather than its text.
        bool isOk = jvalue.TryGetValue<string?>(out string? value);
        if (!isOk)
        {
            return null;
        }
        return value;
    }
    // +++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
    /// <summary>
    /// 將 Json 型態轉換為 bool ( C# 7.0(含) 以上專用 )
    /// </summary>
    /// <param name="jvalue">指定 Json 的欄位值</param>
    /// <returns>正確 bool / 若轉換有錯則為 null</returns>
    public static bool? ToBool(JsonValue jvalue)
    {
        bool isOk = jvalue.TryGetValue<bool?>(out bool? value);
        if (!isOk)
        {
            return null;
        }
        return value;
    }
}
