using System.Collections.Generic;

namespace NorveFen.Extensions
{
	/// <summary>
	/// QXSQLToJson選項共用設定
	/// </summary>
	public record QXJsonOption
	{
		/// <summary>
		/// SQL指令
		/// </summary>
		public string SQL { get; set; } = "";
		/// <summary>
		/// SQL指令參數數組(key, value)
		/// </summary>
		public List<(string, object)> SqlParameters { get; set; }
		/// <summary>
		/// Json欄位名稱大小寫
		/// </summary>
		public string NameStyle { get; set; } = "lower";
		/// <summary>
		/// 指定欄位對照表
		/// <para>欄位對照表(SQL欄位名稱 -> Json欄位名稱)</para>
		/// <para>SortedList(sqlField, jsonField)，未指定時找到的任何欄位都會轉成Json欄位</para>
		/// <para>未指定時Json欄位名稱依NameStyle，指定時使用自訂欄位名稱</para>
		/// </summary>
		public SortedList<string, string> MapColumns { get; set; }
		/// <summary>
		/// 文字欄位值為NULL時是否轉換成空字串
		/// </summary>
		public bool NullAsEmptyString { get; set; } = false;
		/// <summary>
		/// Json欄位名稱是否大寫
		/// </summary>
		public bool IsUpperName => NameStyle.ToLower() != "lower";
	}
}
