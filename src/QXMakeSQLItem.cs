namespace NorveFen;

/// <summary>
/// One column of a QXMakeSQL statement: its name, value and type.
/// </summary>
public class QXMakeSQLItem
{
    public string Name { get; set; } = "";
    public object? Value { get; set; }
    public QXDBType Type { get; set; }
}
