using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorveFen.Extensions;

/// <summary>
/// 擴展 QXJsonNode，提供 Json 節點值轉換為常用資料型態的輔助方法。
/// </summary>
/// <param>C# 7.0(含)以上因為擴充方法不得定義 ref / out 参數的限制</param>
/// <param>若要使用 ref / out ，請改用 Json Node 物件</param>
public class QXJsonNode
{
    /// <summary>
    /// 將 JsonNode 轉換為 DateTime? 型態 ( C# 7.0(含) 以上專用 )。
    /// </summary>
    /// <param name="jnode">Json 節點物件 (可為 null)</param>
    /// <returns>正確 DateTime / 轉換失敗或節點為 null 則為 null</returns>
    public static DateTime? ToDate(JsonNode? jnode)
    {
        if (jnode == null)
        {
            return null;
        }
        else
        {
            try
            {
                // Native DateTime values and ISO 8601 strings are handled here; anything else
                // falls to the string path.
                return jnode.GetValue<DateTime?>();
            }
            catch
            {
                // 轉換出現異常則嘗試使用 string 型態轉換
                string? value = jnode.GetValue<string>();
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }
                // TryParse uses the current culture, so accepted formats vary with the machine
                // settings.
                if (DateTime.TryParse(value, out DateTime xDate))
                {
                    return xDate;
                }
                // A string that fails both parses gives null.
                if (DateTime.TryParseExact(value, "yyyy-MM-dd\\THH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime value2) && !value2.Equals(DateTime.MinValue))
                {
                    return value2;
                }
            }
            return null;
        }
    }
    /// <summary>
    /// 將 JsonNode 轉換為 DateOnly? 型態 ( C# 7.0(含) 以上專用 )。
    /// </summary>
    /// <param name="jnode">Json 節點物件 (可為 null)</param>
    /// <returns>正確 DateTime / 轉換失敗或節點為 null 則為 null</returns>
    public static DateOnly? ToDateOnly(JsonNode? jnode)
    {
        if (jnode == null)
        {
            return null;
        }
        else
        {
            try
            {
                // Strings in a form DateOnly conversion rejects fall to the string path.
                return jnode.GetValue<DateOnly?>();
            }
            catch
            {
                // 轉換出現異常則嘗試使用 string 型態轉換
                string? value = jnode.GetValue<string>();
                if(string.IsNullOrEmpty(value))
                {
                    return null;
                }
                if (DateOnly.TryParse(value, out DateOnly xDate)) {
                    return xDate;
                }
                // As with ToDate, a string that fails both parses gives null.
                if (DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly value2) && !value2.Equals(DateOnly.MinValue))
                {
                    return value2;
                }
            }
            return null;
        }
    }
    /// <summary>
    /// 將 JsonNode 轉換為 int? 型態 ( C# 7.0(含) 以上專用 )。
    /// </summary>
    /// <param name="jnode">Json 節點物件 (可為 null)</param>
    /// <returns>正確 int / 轉換失敗或節點為 null 則為 null</returns>
    public static int? ToInt(JsonNode? jnode)
    {
        if (jnode == null) {
            return null;
        }
        // Numeric strings such as "42" are parsed; other strings, fractions, booleans and objects
        // give null.
        if (jnode.GetValueKind() == JsonValueKind.String) {
            string? value = jnode.GetValue<string>();
            if (int.TryParse(value, out int result)) {
                return result;
            }
            return null;
        }
        return jnode is JsonValue jvalue ? QXJsonValue.ToInt(jvalue) : null;
    }
    /// <summary>
    /// 將 JsonNode 轉換為 int? 型態 (泛型)( C# 7.0(含) 以上專用 )。
    /// </summary>
    /// <typeparam name="T">要回傳的型態，若為 null 則會自動採用 default(T)</typeparam>
    /// <param name="jnode">Json 節點物件 (可為 null)</param>
    /// <returns>if type = null then T default(T) else if 轉換後的值 else default(T)</returns>
    public static T? ToInt<T>(JsonNode? jnode)
    {
        if (jnode == null) {
            return default(T);
        }
        if (jnode.GetValueKind() == JsonValueKind.String)
        {
            string? value = jnode.GetValue<string>();
            if (int.TryParse(value, out int result))
            {
                // The boxed int cast only succeeds when T is int or int?; other T throw
                // InvalidCastException.
                return (T?)(object?)result;
            }
            return default(T);
        }
        return jnode is JsonValue jvalue && jvalue.TryGetValue(out T? converted) ? converted : default(T);
    }
    /// <summary>
    /// 將 JsonNode 轉換為 long? 型態 ( C# 7.0(含) 以上專用 )。
    /// </summary>
    /// <param name="jnode">Json 節點物件 (可為 null)</param>
    /// <returns>正確 int64 / 轉換失敗或節點為 null 則為 null</returns>
    public static long? ToInt64(JsonNode? jnode)
    {
        if (jnode == null)
        {
            return null;
        }
        if (jnode.GetValueKind() == JsonValueKind.String)
        {
            string? value = jnode.GetValue<string>();
            if (long.TryParse(value, out long result))
            {
                return result;
            }
            return null;
        }
        return jnode is JsonValue jvalue ? QXJsonValue.ToInt64(jvalue) : null;
    }
    /// <summary>
    /// 將 JsonNode 轉換為 decimal? 型態 ( C# 7.0(含) 以上專用 )。
    /// </summary>
    /// <param name="jnode">Json 節點物件 (可為 null)</param>
    /// <returns>正確 decimal / 轉換失敗或節點為 null 則為 null</returns>
    public static decimal? ToDecimal(JsonNode? jnode)
    {
        if (jnode == null)
        {
            return null;
        }
        if (jnode.GetValueKind() == JsonValueKind.String)
        {
            string? value = jnode.GetValue<string>();
            // Parsing uses the current culture, so "1.5" may fail where the decimal separator is a
            // comma.
            if (decimal.TryParse(value, out decimal result))
            {
                return result;
            }
            return null;
        }
        return jnode is JsonValue jvalue ? QXJsonValue.ToDecimal(jvalue) : null;
    }
    /// <summary>
    /// 將 Json 值轉換為 string ( C# 7.0(含) 以上專用 )
    /// </summary>
    /// <param name="jnode">Json 節點物件 (可為 null)</param>
    /// <returns>正確 string / 轉換失敗或節點為 null 則為 null</returns>
    public static string? ToString(JsonNode? jnode)
    {
        // Only string nodes convert; numbers or booleans give null.
        return jnode is JsonValue jvalue ? QXJsonValue.ToString(jvalue) : null;
    }
    /// <summary>
    /// 將 Json 型態轉換為 bool ( C# 7.0(含) 以上專用 )
    /// </summary>
    /// <param name="jnode">Json 節點物件 (可為 null)</param>
    /// <returns>正確 bool / 轉換失敗或節點為 null 則為 null</returns>
    public static bool? ToBool(JsonNode? jnode)
    {
        if (jnode == null)
        {
            return null;
        }
        if (jnode.GetValueKind() == JsonValueKind.String)
        {
            string? value = jnode.GetValue<string>();
            // Only "true" or "false" in any case parse; "1" or "yes" give null.
            if (bool.TryParse(value, out bool result))
            {
                return result;
            }
            return null;
        }
        return jnode is JsonValue jvalue ? QXJsonValue.ToBool(jvalue) : null;
    }
}
