/*
 * Packs tabular data into a byte stream and reads it back, fills such a pack from a database
 * query, and also holds a small wrapper over an immutable list and a cloneable column-value item.
 * A pack lives in a MemoryStream and starts with a header row of column names, each written as a
 * String marker, a 16-bit length and UTF-8 bytes, ended by CR LF. Each data row follows with a
 * marker byte for each written value plus its fixed-size or length-prefixed bytes, again ended by
 * CR LF. Writing goes AddColumn, WriteColumnName, then AddData or AddDataNull per value and
 * WriteEndOfLine per row; reading goes ParseColumn for the header, then repeated TryReadData calls
 * that each read one row from the buffer's current position. ObjectList is the state both sides
 * share: writing looks columns up in it by name, reading matches values to it by position.
 */
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Text;

namespace NorveFen.Extensions;

/// <summary>
/// Describes one column: its name, the pack type AddData writes for it, and Skip, which makes
/// AddData write nothing and TryReadData read but drop that column's values. Records are immutable,
/// so RenameColumn and SkipColumn swap in new instances.
/// </summary>
public record QXDataPackObjectItem(
    string Name,
    QXDataPackType Type,
    bool Skip = false
);

/// <summary>
/// One decoded value returned by TryReadData, carrying the column name, the marker type actually
/// read and the converted value; Data is null when the marker was Null.
/// </summary>
public class QXDataPackItem(string name, QXDataPackType type, System.Object data)
{
    public string Name { get; init; } = name;
    public QXDataPackType Type { get; init; } = type;
    public System.Object? Data { get; init; } = data;
}

/// <summary>
/// Holds a pack in Buffer together with the column list that interprets it; the same instance
/// serves writing and reading, and every read or write moves Buffer.Position, so calls must follow
/// the order the format needs.
/// </summary>
public class QXDataPack
{
    /// <summary>
    /// Row terminator for the header and for each data row; the parsers test for CR only on bytes
    /// they have not consumed as part of a value, so payload bytes with these values inside a value
    /// are not mistaken for a line end.
    /// </summary>
    private const string EndOfLine = "\r\n";
    public MemoryStream Buffer { get; set; } = new MemoryStream();
    /// <summary>
    /// Offset of the first data row, just past the header's CR LF; set by SaveDataPosition,
    /// SetDataPosition or ParseColumn. TryReadData only compares it with the length and reads from
    /// Buffer.Position.
    /// </summary>
    public long DataPosition { get; set; }
    /// <summary>
    /// Returns the same stream object as Buffer, not a copy.
    /// </summary>
    public MemoryStream GetMemoryStream => Buffer;
    /// <summary>
    /// Counts every entry in ObjectList, skipped columns included.
    /// </summary>
    public int ColumnCount
    {
        get
        {
            return ObjectList.Count;
        }
    }
    public List<QXDataPackObjectItem> ObjectList { get; set; } = new List<QXDataPackObjectItem>();

    public QXDataPack() { }
    /// <summary>
    /// Empties the buffer when the pack is collected; the stream itself is not disposed here.
    /// </summary>
    ~QXDataPack()
    {
        if (Buffer != null && Buffer.Length > 0)
            Buffer.SetLength(0);
    }
    /// <summary>
    /// Moves to the start of the header, not to DataPosition; use SetDataPosition(DataPosition) to
    /// return to the first data row before calling TryReadData.
    /// </summary>
    public void ResetPosition()
    {
        if (Buffer == null)
            return;
        Buffer.Seek(0, SeekOrigin.Begin);
    }
    /// <summary>
    /// Names must be unique because AddData, AddDataNull and SkipColumn look a column up by name
    /// and take the first match; a repeated name throws. The order of calls fixes the column order
    /// of the header and of every row.
    /// </summary>
    public void AddColumn(string name, QXDataPackType type)
    {
        QXDataPackObjectItem? existingItem = ObjectList.Find(item => item.Name == name);
        if (existingItem != null)
        {
            throw new Exception($"Duplicate column name detected: {name}");
        }
        ObjectList.Add(new QXDataPackObjectItem(name, type));
    }
    /// <summary>
    /// Writes one header entry per column in ObjectList order. The closing CR LF is written only
    /// when there is at least one column, so an empty list writes nothing at all.
    /// </summary>
    public async void WriteColumnName()
    {
        foreach (var item in ObjectList)
        {
            string col = item.Name;
            byte[] colNameBytes = Encoding.UTF8.GetBytes(col);
            Buffer.WriteByte((byte)QXDataPackType.String);
            // The count is UTF-8 bytes, not characters; for example "Id" takes 1 + 2 + 2 = 5 bytes
            // in all. Convert.ToInt16 limits a name to 32767 bytes and throws OverflowException
            // for a longer one.
            await Buffer.WriteAsync(BitConverter.GetBytes(Convert.ToInt16(colNameBytes.Length)));
            await Buffer.WriteAsync(colNameBytes, 0, colNameBytes.Length);
        }
        if (ObjectList.Count > 0)
            WriteEndOfLine();
    }
    /// <summary>
    /// Call right after the header is written so DataPosition marks the first data row;
    /// QXSQLToDataPack does this right after PrepareColumn.
    /// </summary>
    public void SaveDataPosition()
    {
        DataPosition = Buffer.Position;
    }
    /// <summary>
    /// Accepts 0 through Buffer.Length inclusive; the end itself is allowed and leaves nothing to
    /// read. Both DataPosition and Buffer.Position move, so the next TryReadData starts here.
    /// </summary>
    public void SetDataPosition(long position)
    {
        if (position < 0 || position > Buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(position), "Position is out of range of the buffer.");
        DataPosition = position;
        Buffer.Seek(DataPosition, SeekOrigin.Begin);
    }
    /// <summary>
    /// Writes a Null marker for a known column and ignores an unknown name. Skip is not checked
    /// here, so a skipped column still gets a Null marker, which TryReadData reads and drops.
    /// </summary>
    public void AddDataNull(string colName)
    {
        var col = ObjectList.Find(item => item.Name == colName);
        if (col == null)
            return;
        Buffer.WriteByte((byte)QXDataPackType.Null);
    }
    /// <summary>
    /// Picks the encoding from the column's declared Type rather than from T, so the value passes
    /// through the matching Convert method. An unknown name or a skipped column writes nothing, and
    /// a column whose Type matches no branch, such as None from ParseColumn, writes nothing for a
    /// non-null value. Numbers go through BitConverter, so they come out in the machine's byte
    /// order.
    /// </summary>
    public void AddData<T>(string colName, T data)
    {
        var column = ObjectList.Find(item => item.Name == colName);
        if (column == null)
            return;
        if (column.Skip)
        {
            Console.WriteLine($"{nameof(AddData)}() Column {colName} is marked to skip.");
            return;
        }
        // Null is tested before the type branches, so a null in any column still takes one marker
        // byte and no payload.
        if (data == null)
        {
            Buffer.WriteByte((byte)QXDataPackType.Null);
            return;
        }
        else if (column.Type == QXDataPackType.Boolean)
        {
            Buffer.WriteByte((byte)QXDataPackType.Boolean);
            // BitConverter gives one byte for a bool, matching the single byte TryReadData reads
            // back.
            Buffer.Write(BitConverter.GetBytes(Convert.ToBoolean(data)));
        }
        else if (column.Type == QXDataPackType.Int16)
        {
            Buffer.WriteByte((byte)QXDataPackType.Int16);
            // Convert.ToInt16 throws OverflowException outside -32768 to 32767, for example for
            // 40000 coming from an Int32 source.
            Buffer.Write(BitConverter.GetBytes(Convert.ToInt16(data)));
        }
        else if (column.Type == QXDataPackType.Int32)
        {
            Buffer.WriteByte((byte)QXDataPackType.Int32);
            Buffer.Write(BitConverter.GetBytes(Convert.ToInt32(data)));
        }
        else if (column.Type == QXDataPackType.Int64)
        {
            Buffer.WriteByte((byte)QXDataPackType.Int64);
            Buffer.Write(BitConverter.GetBytes(Convert.ToInt64(data)));
        }
        else if (column.Type == QXDataPackType.Float)
        {
            Buffer.WriteByte((byte)QXDataPackType.Float);
            // Narrowing to float can round: a double 0.1 is stored as the nearest float, about
            // 0.100000001.
            Buffer.Write(BitConverter.GetBytes(Convert.ToSingle(data)));
        }
        else if (column.Type == QXDataPackType.Double)
        {
            Buffer.WriteByte((byte)QXDataPackType.Double);
            Buffer.Write(BitConverter.GetBytes(Convert.ToDouble(data)));
        }
        else if (column.Type == QXDataPackType.DateTime)
        {
            Buffer.WriteByte((byte)QXDataPackType.DateTime);
            // Only the 64-bit tick count is stored, so DateTimeKind is lost and TryReadData
            // rebuilds an Unspecified DateTime.
            Buffer.Write(BitConverter.GetBytes(Convert.ToDateTime(data).Ticks));
        }
        else if (column.Type == QXDataPackType.Date)
        {
            Buffer.WriteByte((byte)QXDataPackType.Date);
            // A DateOnly is used as is; anything else goes through Convert.ToDateTime and keeps
            // only its date part, so 2 p.m. on a day becomes midnight of that day.
            DateOnly dt = data is DateOnly date ? date : DateOnly.FromDateTime(Convert.ToDateTime(data));
            // Stored as the ticks of midnight on that date, the same 8-byte layout as DateTime, so
            // the reader hands back a DateTime, not a DateOnly.
            Buffer.Write(BitConverter.GetBytes(dt.ToDateTime(default).Ticks));
        }
        else if (column.Type == QXDataPackType.String)
        {
            Buffer.WriteByte((byte)QXDataPackType.String);
            // Convert.ToString turns a Guid or JSON value into text here. The length prefix is a
            // signed 16-bit count of UTF-8 bytes, so a value over 32767 bytes makes
            // Convert.ToInt16 throw an OverflowException to the caller.
            byte[] colBytes = Encoding.UTF8.GetBytes(Convert.ToString(data) ?? string.Empty);
            Buffer.Write(BitConverter.GetBytes(Convert.ToInt16(colBytes.Length)));
            Buffer.Write(colBytes, 0, colBytes.Length);
        }
    }
    /// <summary>
    /// Must follow the last value of every row, because TryReadData stops only at this pair.
    /// </summary>
    public void WriteEndOfLine()
    {
        byte[] eol = Encoding.UTF8.GetBytes(EndOfLine);
        Buffer.Write(eol, 0, eol.Length);
    }
    /// <summary>
    /// Writes a Null marker without looking up any column; the caller must keep the number of
    /// values per row right.
    /// </summary>
    public void WriteNull()
    {
        Buffer.WriteByte((byte)QXDataPackType.Null);
    }
    /// <summary>
    /// Writes the whole buffer from its start, header included, whatever the current position is;
    /// ToArray copies the contents first.
    /// </summary>
    public async Task WriteFileAsync(String filename)
    {
        await File.WriteAllBytesAsync(filename, Buffer.ToArray());
    }
    /// <summary>
    /// Copies everything from the start of the buffer and blocks until the copy finishes;
    /// afterwards Buffer.Position is at the end, so reading this pack again needs a seek. An empty
    /// buffer copies nothing and keeps its position.
    /// </summary>
    public void WriteToStream(ref Stream stream)
    {
        if (Buffer.Length > 0)
        {
            Buffer.Seek(0, SeekOrigin.Begin);
            Buffer.CopyToAsync(stream).Wait();
        }
    }
    /// <summary>
    /// Replaces the buffer contents with the whole of the source stream. The source is rewound
    /// first, so a stream that cannot seek throws, and its own position ends at its end. ObjectList
    /// and DataPosition keep their old values; call ParseColumn next to rebuild them from the new
    /// header.
    /// </summary>
    public async Task ReadFromStreamAsync(Stream stream)
    {
        if (stream == null || !stream.CanRead)
        {
            throw new ArgumentException("Stream is null or not readable.");
        }
        stream.Seek(0, SeekOrigin.Begin);
        Buffer.SetLength(0);
        await stream.CopyToAsync(Buffer);
    }
    /// <summary>
    /// Empties the bytes only; ObjectList and DataPosition keep their values.
    /// </summary>
    public void Clear()
    {
        Buffer.SetLength(0);
    }
    /// <summary>
    /// Rebuilds ObjectList from the header at the start of the buffer and leaves DataPosition and
    /// Buffer.Position at the first data row. Columns read this way get Type None, so they can
    /// drive TryReadData by position, but AddData writes nothing for non-null values in them. An
    /// empty buffer changes nothing; errors go to the console and the columns read so far remain.
    /// </summary>
    public void ParseColumn()
    {
        if (Buffer.Length == 0)
            return;
        long originalPosition = Buffer.Position;
        try
        {
            Buffer.Seek(0, SeekOrigin.Begin);
            // Cleared before reading so a second call does not append duplicates.
            ObjectList.Clear();
            byte[] eolSequence = Encoding.UTF8.GetBytes(EndOfLine);
            bool endOfColumnsFound = false;
            int activeIndex = -1;
            while (Buffer.Position < Buffer.Length && !endOfColumnsFound)
            {
                byte currentByte = (byte)Buffer.ReadByte();
                if (IsTypeMarker(currentByte))
                {
                    // A marker other than String still advances activeIndex but adds no column.
                    if (TryGetMessagePackType(currentByte, out QXDataPackType type))
                    {
                        activeIndex++;
                        if (type == QXDataPackType.String)
                        {
                            int lengthBytesCount = 2;
                            // A length or a name that runs past the buffer end is left unread, and
                            // the loop carries on byte by byte.
                            if (Buffer.Position + lengthBytesCount <= Buffer.Length)
                            {
                                byte[] lengthBytes = new byte[lengthBytesCount];
                                Buffer.Read(lengthBytes, 0, lengthBytesCount);
                                // Reads the two bytes in the machine's byte order, the same order
                                // WriteColumnName used.
                                short stringLength = BitConverter.ToInt16(lengthBytes, 0);
                                if (Buffer.Position + stringLength <= Buffer.Length)
                                {
                                    byte[] stringBytes = new byte[stringLength];
                                    Buffer.Read(stringBytes, 0, stringLength);
                                    string columnName = Encoding.UTF8.GetString(stringBytes);
                                    ObjectList.Add(new QXDataPackObjectItem(columnName, QXDataPackType.None));
                                }
                            }
                        }
                    }
                }
                else if (currentByte == 0x0D)
                {
                    // A CR as the very last byte ends the loop without finding the header end,
                    // leaving DataPosition as it was. Otherwise the following byte is always
                    // consumed, even when it is not LF.
                    if (Buffer.Position + 1 <= Buffer.Length)
                    {
                        byte[] potentialSequence = new byte[eolSequence.Length];
                        byte nextByte = (byte)Buffer.ReadByte();
                        potentialSequence[0] = currentByte;
                        potentialSequence[1] = nextByte;
                        if (potentialSequence.AsSpan().SequenceEqual(eolSequence.AsSpan()))
                        {
                            endOfColumnsFound = true;
                            // Position is now just past the LF, on the first marker of the first
                            // data row.
                            DataPosition = Buffer.Position;
                            break;
                        }
                    }
                } //End of sequence detection
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error parsing column names: {ex.Message}");
        }
    }
    /// <summary>
    /// Reads one row starting at Buffer.Position, not at DataPosition, and stops after its CR LF,
    /// so repeated calls walk the rows in order. Values are matched to ObjectList by position
    /// through activeIndex, and each is decoded by the marker actually read, not by the column's
    /// declared Type. Returns true when at least one value was collected.
    /// </summary>
    public bool TryReadData(out List<QXDataPackItem> dataItems)
    {
        dataItems = new List<QXDataPackItem>();
        // DataPosition at or past the end means no data rows: a pack holding only a header, or
        // nothing, gives false without touching the stream.
        if (Buffer.Length == 0 || DataPosition >= Buffer.Length)
            return false;
        try
        {
            byte[] eolSequence = Encoding.UTF8.GetBytes(EndOfLine);
            bool endOfPackFound = false;

            int activeIndex = -1;

            while (Buffer.Position < Buffer.Length && !endOfPackFound)
            {
                byte currentByte = (byte)Buffer.ReadByte();

                if (IsTypeMarker(currentByte))
                {
                    if (TryGetMessagePackType(currentByte, out QXDataPackType messagePackType))
                    {
                        activeIndex++;
                        // The indexer throws once activeIndex reaches ObjectList.Count, for
                        // example at once when ObjectList is empty because ParseColumn was not
                        // called; the catch below logs it and the values read so far are returned.
                        QXDataPackObjectItem? item = ObjectList[activeIndex];
                        if (item != null)
                        {
                            bool isString = false;
                            // Set per branch to the payload size: 1 for Boolean, 2 for Int16 and
                            // for the string length prefix, 4 for Int32 and Float, 8 for Int64,
                            // Double, DateTime and Date.
                            int lengthBytesCount = 2;
                            if (messagePackType == QXDataPackType.Null)
                            {
                                // A Null marker has no payload bytes; the null value is added
                                // unless the column is skipped.
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(ObjectList[activeIndex].Name, messagePackType, null));
                            }
                            else if (messagePackType == QXDataPackType.String)
                            {
                                // Only flags the string; its length prefix and bytes are read
                                // after the branch chain, below.
                                lengthBytesCount = 2;
                                isString = true;
                            }
                            else if (messagePackType == QXDataPackType.Int16)
                            {
                                lengthBytesCount = 2;
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                // The bytes are consumed before the Skip check so a skipped column
                                // still moves the position past its value and the next marker
                                // lines up.
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(item.Name, messagePackType, BitConverter.ToInt16(valueBytes, 0)));
                            }
                            else if (messagePackType == QXDataPackType.Int32)
                            {
                                lengthBytesCount = 4;
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(item.Name, messagePackType, BitConverter.ToInt32(valueBytes, 0)));
                            }
                            else if (messagePackType == QXDataPackType.Int64)
                            {
                                lengthBytesCount = 8;
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(item.Name, messagePackType, BitConverter.ToInt64(valueBytes, 0)));
                            }
                            else if (messagePackType == QXDataPackType.Boolean)
                            {
                                lengthBytesCount = 1;
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(item.Name, messagePackType, BitConverter.ToBoolean(valueBytes, 0)));
                            }
                            else if (messagePackType == QXDataPackType.Float)
                            {
                                lengthBytesCount = 4;
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(item.Name, messagePackType, BitConverter.ToSingle(valueBytes, 0)));
                            }
                            else if (messagePackType == QXDataPackType.Double)
                            {
                                lengthBytesCount = 8;
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(item.Name, messagePackType, BitConverter.ToDouble(valueBytes, 0)));
                            }
                            else if (messagePackType == QXDataPackType.DateTime)
                            {
                                lengthBytesCount = 8;
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(item.Name, messagePackType, new DateTime(BitConverter.ToInt64(valueBytes, 0))));
                            }
                            else if (messagePackType == QXDataPackType.Date)
                            {
                                lengthBytesCount = 8;
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                if (item.Skip == false)
                                    dataItems.Add(new QXDataPackItem(item.Name, messagePackType, new DateTime(BitConverter.ToInt64(valueBytes, 0))));
                            }
                            // A string is a 2-byte length then that many UTF-8 bytes; if either
                            // runs past the end, those bytes are left and scanning carries on.
                            if (isString && (Buffer.Position + lengthBytesCount) <= Buffer.Length)
                            {
                                byte[] valueBytes = new byte[lengthBytesCount];
                                Buffer.Read(valueBytes, 0, lengthBytesCount);
                                short stringLength = BitConverter.ToInt16(valueBytes, 0);
                                if (Buffer.Position + stringLength <= Buffer.Length)
                                {
                                    byte[] stringBytes = new byte[stringLength];
                                    Buffer.Read(stringBytes, 0, stringLength);
                                    string stringValue = Encoding.UTF8.GetString(stringBytes);
                                    if (item.Skip == false)
                                        dataItems.Add(new QXDataPackItem(item.Name, messagePackType, stringValue));
                                }
                            }
                            // Once as many values as columns have been collected, the index goes
                            // back to -1 so any further marker maps to the first column again;
                            // with 3 columns and none skipped, the index resets after the third
                            // value. Values of skipped columns are not counted in dataItems.
                            if (dataItems.Count >= ObjectList.Count)
                                activeIndex = -1;
                        }
                    }
                }
                else if (currentByte == 0x0D)
                {
                    // A CR not followed by LF is consumed together with its next byte and scanning
                    // goes on.
                    if (Buffer.Position + 1 <= Buffer.Length)
                    {
                        byte[] potentialSequence = new byte[eolSequence.Length];
                        byte nextByte = (byte)Buffer.ReadByte();
                        potentialSequence[0] = currentByte;
                        potentialSequence[1] = nextByte;
                        if (potentialSequence.AsSpan().SequenceEqual(eolSequence.AsSpan()))
                        {
                            // Buffer.Position now sits on the next row's first marker, ready for
                            // the next call.
                            endOfPackFound = true;
                            break;
                        }
                    }
                } //End of sequence detection
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error reading data: {ex.Message}");
        }
        // A row cut off by the end of the buffer still returns true if any value was read.
        return dataItems.Count > 0;
    }
    /// <summary>
    /// Prints the column names with 1-based numbers; their types are not shown.
    /// </summary>
    public void LogColumn()
    {
        Console.WriteLine("=== MessagePack ObjectList ===");
        if (ObjectList.Count == 0)
        {
            Console.WriteLine("ObjectList is empty.");
            return;
        }
        Console.WriteLine($"Total items: {ObjectList.Count}");
        Console.WriteLine("Columns:");
        for (int i = 0; i < ObjectList.Count; i++)
        {
            var item = ObjectList[i];
            Console.WriteLine($"  [{i + 1}] Name: '{item.Name}'");
        }
        Console.WriteLine("==============================");
    }
    /// <summary>
    /// Groups the items into rows of ObjectList.Count values; integer division drops a trailing
    /// partial row, so 5 items with 2 columns prints 4. With no columns known it prints every item
    /// numbered from 1. The list is only read.
    /// </summary>
    public void LogData(ref List<QXDataPackItem> dataList)
    {
        if (dataList.Count == 0)
            return;
        Console.WriteLine("=== MessagePack DataList ===");
        Console.WriteLine($"Total data items: {dataList.Count}");
        int objectCount = this.ObjectList.Count;
        if (objectCount > 0)
        {
            int rowCount = dataList.Count / objectCount;
            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 0; col < objectCount; col++)
                {
                    if ((row * objectCount + col) < dataList.Count)
                    {
                        var dataItem = dataList[row * objectCount + col];
                        string displayValue = dataItem.Data?.ToString() ?? "NULL";
                        Console.WriteLine($"    {dataItem.Name}: {displayValue} ({dataItem.Type})");
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < dataList.Count; i++)
            {
                var dataItem = dataList[i];
                string displayValue = dataItem.Data?.ToString() ?? "NULL";
                Console.WriteLine($"  [{i + 1}] {dataItem.Name}: {displayValue} ({dataItem.Type})");
            }
        }
        Console.WriteLine("============================");
    }
    /// <summary>
    /// Accepts exactly the ten markers that TryGetMessagePackType maps; any other byte is ignored
    /// by the parsers, apart from CR starting a line end.
    /// </summary>
    public static bool IsTypeMarker(byte byteValue)
    {
        return byteValue == (byte)QXDataPackType.String ||
                byteValue == (byte)QXDataPackType.Int16 ||
                byteValue == (byte)QXDataPackType.Int32 ||
                byteValue == (byte)QXDataPackType.Int64 ||
                byteValue == (byte)QXDataPackType.Float ||
                byteValue == (byte)QXDataPackType.Double ||
                byteValue == (byte)QXDataPackType.Boolean ||
                byteValue == (byte)QXDataPackType.DateTime ||
                byteValue == (byte)QXDataPackType.Date ||
                byteValue == (byte)QXDataPackType.Null;
    }
    /// <summary>
    /// Maps a marker byte back to its enum value; an unknown byte gives None and false.
    /// </summary>
    public static bool TryGetMessagePackType(byte byteValue, out QXDataPackType messagePackType)
    {
        switch (byteValue)
        {
            case (byte)QXDataPackType.String:
                messagePackType = QXDataPackType.String;
                return true;
            case (byte)QXDataPackType.Int16:
                messagePackType = QXDataPackType.Int16;
                return true;
            case (byte)QXDataPackType.Int32:
                messagePackType = QXDataPackType.Int32;
                return true;
            case (byte)QXDataPackType.Int64:
                messagePackType = QXDataPackType.Int64;
                return true;
            case (byte)QXDataPackType.Float:
                messagePackType = QXDataPackType.Float;
                return true;
            case (byte)QXDataPackType.Double:
                messagePackType = QXDataPackType.Double;
                return true;
            case (byte)QXDataPackType.Boolean:
                messagePackType = QXDataPackType.Boolean;
                return true;
            case (byte)QXDataPackType.Null:
                messagePackType = QXDataPackType.Null;
                return true;
            case (byte)QXDataPackType.DateTime:
                messagePackType = QXDataPackType.DateTime;
                return true;
            case (byte)QXDataPackType.Date:
                messagePackType = QXDataPackType.Date;
                return true;
            default:
                messagePackType = QXDataPackType.None;
                return false;
        }
    }
    /// <summary>
    /// The entry is replaced at the same index with a new record built without the Skip flag, so a
    /// skipped column is no longer skipped after a rename. Unlike AddColumn, newName is not checked
    /// against other columns. An unknown oldName does nothing.
    /// </summary>
    public void RenameColumn(string oldName, string newName)
    {
        var col = ObjectList.Find(item => item.Name == oldName);
        if (col == null)
            return;
        int i = ObjectList.IndexOf(col);
        ObjectList[i] = new QXDataPackObjectItem(newName, col.Type);
    }
    /// <summary>
    /// Replaces the entry with one whose Skip is true: AddData then writes nothing for it and
    /// TryReadData reads its values but leaves them out. Other columns keep their positions.
    /// </summary>
    public void SkipColumn(string colName)
    {
        var col = ObjectList.Find(item => item.Name == colName);
        if (col == null)
            return;
        int i = ObjectList.IndexOf(col);
        ObjectList[i] = new QXDataPackObjectItem(col.Name, col.Type, true);
    }
}

/// <summary>
/// Runs one SQL query and writes its result set into a new QXDataPack, header first and then one
/// row per reader row.
/// </summary>
public class QXSQLToDataPack
{
    /// <summary>
    /// Empty means QXVar.SQLConnectionString is used; TryGetDataPack stores that fallback back here
    /// on first use.
    /// </summary>
    public string ConnectionString { get; set; } = "";
    /// <summary>
    /// Default is swapped for QXVar.DefaultDBServer in the same way and kept.
    /// </summary>
    public QXDBServer DBServer { get; set; }
    public QXSQLToDataPack() { }

    /// <summary>
    /// Maps each reader column to a pack type and writes the header. Database types with no mapping
    /// are packed as String, the text that AddData writes through Convert.ToString. A column with an empty
    /// name is left out of the header, but TryGetDataPack still writes a value for it by name, and
    /// AddData ignores that name since it cannot be found.
    /// </summary>
    private int PrepareColumn(ref QXDataPack dataPack, ref DbDataReader dbr)
    {
        if (dbr == null || dbr.FieldCount == 0)
            return 0;
        for (int i = 0; i < dbr.FieldCount; i++)
        {
            string colTypeDb = dbr.GetDataTypeName(i);
            QXDBType type = QXDBTypeConvert.GetDBType(colTypeDb);
            string colName = dbr.GetName(i);
            if (!string.IsNullOrEmpty(colName))
            {
                #region
                QXDataPackType colType = QXDataPackType.String;
                switch (type)
                {
                    // Tinyint and Smallint both become Int16, so AddData's Convert.ToInt16 handles
                    // either.
                    case QXDBType.Tinyint:
                        colType = QXDataPackType.Int16;
                        break;
                    case QXDBType.Smallint:
                        colType = QXDataPackType.Int16;
                        break;
                    case QXDBType.Int:
                        colType = QXDataPackType.Int32;
                        break;
                    case QXDBType.BigInt:
                        colType = QXDataPackType.Int64;
                        break;
                    case QXDBType.Text:
                        colType = QXDataPackType.String;
                        break;
                    case QXDBType.DateTime:
                        colType = QXDataPackType.DateTime;
                        break;
                    case QXDBType.Date:
                        colType = QXDataPackType.Date;
                        break;
                    case QXDBType.Numeric:
                        colType = QXDataPackType.Double;
                        break;
                    case QXDBType.Money:
                        colType = QXDataPackType.Double;
                        break;
                    case QXDBType.Uniqueidentifier:
                        colType = QXDataPackType.String;
                        break;
                    case QXDBType.Json:
                        colType = QXDataPackType.String;
                        break;
                    case QXDBType.JsonB:
                        colType = QXDataPackType.String;
                        break;
                    default:
                        break;
                }
                dataPack.AddColumn(colName, colType);
                #endregion
            }
        }
        // The header is written only when at least one column was added.
        if (dataPack.ObjectList.Count > 0)
        {
            dataPack.WriteColumnName();
        }
        // Counts every column in the pack, including any added before this call, since ObjectList
        // is not cleared here.
        return dataPack.ObjectList.Count;
    }
    /// <summary>
    /// Returns true when the query ran, even with no rows; then the pack holds no header and
    /// rowsCount is 0. Returns false with dataPack null when option is null or sets no SQL, and
    /// false with a partly filled pack when anything throws, including a repeated column name
    /// rejected by AddColumn.
    /// </summary>
    public bool TryGetDataPack(Action<QXSQLWithParameterOptions> option, out QXDataPack dataPack, out int rowsCount)
    {
        dataPack = null;
        rowsCount = 0;
        if (option == null)
            return false;
        QXSQLWithParameterOptions? so = new QXSQLWithParameterOptions();
        // The callback fills a fresh options object; SQL and Parameters are then read from it.
        option.Invoke(so);
        if (string.IsNullOrEmpty(so.SQL))
            return false;
        dataPack = new QXDataPack();
        try
        {
            if (string.IsNullOrEmpty(ConnectionString))
                ConnectionString = QXVar.SQLConnectionString;
            if (DBServer == QXDBServer.Default)
                DBServer = QXVar.DefaultDBServer;
            using (QXDB qxdb = new QXDB(ConnectionString, DBServer))
            {
                DbDataReader? dbr = qxdb.GetDataReader(so.SQL, so.Parameters);
                if (dbr != null)
                {
                    if (dbr.HasRows)
                    {
                        bool isFirstRow = true;
                        while (dbr.Read())
                        {
                            // The header is built inside the loop, after the first Read succeeds,
                            // so an empty result writes no header at all.
                            if (isFirstRow)
                            {
                                this.PrepareColumn(ref dataPack, ref dbr);
                                isFirstRow = false;
                                // Marks the end of the header so the seek after the loop can
                                // return here.
                                dataPack.SaveDataPosition();
                            }
                            for (int i = 0; i < dbr.FieldCount; i++)
                            {
                                // Fields are written in reader order and looked up by name only to
                                // pick their type; a name missing from ObjectList, such as an
                                // empty one, writes nothing.
                                String colName = dbr.GetName(i);
                                if (dbr.IsDBNull(i))
                                {
                                    dataPack.AddDataNull(colName);
                                }
                                else
                                {
                                    Object obj = dbr.GetValue(i);
                                    // A value AddData cannot pack, such as text over 32767 bytes,
                                    // throws to the catch below.
                                    dataPack.AddData(colName, obj);
                                }
                            }
                            // Every row gets its CR LF, which TryReadData needs in order to stop.
                            dataPack.WriteEndOfLine();
                            rowsCount++;
                        }
                    }
                    dbr.Close();
                    // Seeks back to the first data row so the caller can call TryReadData at once;
                    // ObjectList already holds the columns, so ParseColumn is not needed. With no
                    // rows DataPosition is 0, the start of the empty buffer.
                    dataPack.SetDataPosition(dataPack.DataPosition);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{nameof(QXSQLToDataPack)}::{nameof(this.TryGetDataPack)}() Error initializing QXDataPack: {ex.Message}");
        }
        return false;
    }
}

/// <summary>
/// The QXImmutableList<T> uses the following concepts:
/// Constructor	- initializes the list with an empty ImmutableList object
/// Clear method - reassigns the values list to the returned object from the Clear method (immutable clear returns a new object with nothing in it hence the reassignment)
/// Add method - reassigns the values list to the returned object from the Add method. (immutable Add returns a new object with the combined contents hence the reassignment)
/// 
/// list.Add(item) - to add an item to a list
/// 
/// list.AddOrUpdate(item => item.Id == id, new Service() { Id = id, Title = title }
///  </summary>
/// <typeparam name="T"></typeparam>
public class QXImmutableList<T>
{
    /// <summary>
    /// Each change replaces this with a new list; a reference taken earlier keeps the old contents.
    /// </summary>
    public ImmutableList<T> Values { get; private set; }
    public int Count
    {
        get { return Values.Count; }
    }
    public QXImmutableList()
    {
        Values = ImmutableList<T>.Empty;
    }
    /// <summary>
    /// Clears the current ImmutableList
    /// </summary>
    public void Clear()
    {
        this.Values = this.Values.Clear();
    }
    /// <summary>
    /// add to list can only be done with an IMMUTABLE list!
    /// </summary>
    /// <param name="itemToAdd"></param>
    public void Add(T itemToAdd)
    {
        Values = Values.Add(itemToAdd);
    }
    /// <summary>
    /// Replaces the first item matching key and returns false, or appends and returns true when
    /// none matches. The key runs twice over the items up to the match, once in Any and once in
    /// FirstOrDefault. If the matched item is itself null, nothing is replaced and the new item is
    /// appended.
    /// </summary>
    public bool AddOrUpdate(Predicate<T> key, T itemToAdd)
    {
        if (this.Values.Any(item => key(item)))
        {
            var foundItem = this.Values.FirstOrDefault(item => key(item));
            if (foundItem != null)
            {
                Values = Values.Replace(foundItem, itemToAdd);
                return false;
            }
        }
        this.Values = Values.Add(itemToAdd);
        return true;
    }
    /// <summary>
    /// Removes the first item equal to the argument; an absent item leaves the list unchanged.
    /// </summary>
    public void Remove(T itemToAdd)
    {
        Values = Values.Remove(itemToAdd);
    }
    /// <summary>
    /// Removes every item the predicate matches.
    /// </summary>
    public void RemoveAll(Predicate<T> key)
    {
        Values = this.Values.RemoveAll(key);
    }
    /// <summary>
    /// position may run from 0 to Count; ImmutableList throws ArgumentOutOfRangeException outside
    /// that range.
    /// </summary>
    public void Insert(T itemToAdd, int position)
    {
        Values = Values.Insert(position, itemToAdd);
    }
    /// <summary>
    /// Swaps the first item equal to existItem; ImmutableList.Replace throws ArgumentException when
    /// no item is equal.
    /// </summary>
    public void Replace(T existItem, T itemToAdd)
    {
        Values = Values.Replace(existItem, itemToAdd);
    }
}

/// <summary>
/// Holds a column name, a QXDBType that defaults to Text, a value and an IsParameter flag.
/// </summary>
public class QXJsonToTableItem
{
    public String ColName { get; set; } = "";
    public QXDBType ColType { get; set; } = QXDBType.Text;
    public object? ColValue { get; set; }
    public bool IsParameter { get; set; }
    /// <summary>
    /// Shallow copy: the clone shares the same ColValue object, so changes inside a mutable value
    /// show in both.
    /// </summary>
    public QXJsonToTableItem Clone()
    {
        return (QXJsonToTableItem)this.MemberwiseClone();
    }
}
