using System.Dynamic;
using System.Reflection;

namespace NorveFen.Extensions;

/// <summary>
/// 一個對應 C# 物件屬性與 DB 欄位資訊的項目
/// </summary>
public record QXDBModelItem
{
    /// <summary>C# 屬性名稱 (PropertyInfo.Name)</summary>
    public string? Name { get; set; }
    /// <summary>DB 欄位名稱 (可能來自屬性上的 [QXDBField]，亦或預設採用 Name)</summary>
    public string? QXFieldName { get; set; }
    /// <summary>
    /// 是否略過欄位更新
    /// </summary>
    public bool IsSkipSave { get; set; }
    /// <summary>屬性型別</summary>
    public Type? Type { get; set; }
    /// <summary>屬性對應的 PropertyInfo</summary>
    public PropertyInfo? PropertyInfo { get; set; }
}
