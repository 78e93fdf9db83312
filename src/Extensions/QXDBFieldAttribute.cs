namespace NorveFen.Extensions;

/// <summary>
/// 屬性標記：用來在模型屬性上記錄資料庫欄位對應資訊
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class QXDBFieldAttribute : Attribute {
    /// <summary>資料庫欄位名稱 (CYTEVIO 用名稱，非實際 column 名稱)</summary>
    public string FieldName { get; }
    /// <summary>
    /// 是否在更新/新增時跳過該欄位
    /// </summary>
    public bool IsSkipSave { get; set; } = false;

    /// <summary>
    /// 特性初始化
    /// </summary>
    /// <param name="fieldName">資料庫欄位名稱</param>
    /// <param name="isSkipSave">true:略過新增/更新</param>
    public QXDBFieldAttribute(string fieldName, bool isSkipSave = false)
    {
        // FieldName is fixed at construction, while IsSkipSave may also be changed later through
        // its setter.
        this.FieldName = fieldName;
        this.IsSkipSave = isSkipSave;
    }
}
