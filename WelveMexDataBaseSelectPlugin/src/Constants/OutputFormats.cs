namespace WelveMex.DataBaseSelectPlugin.Constants
{
    /// <summary>
    /// Each value needs a FormatAttribute. The view model reads it without a null check when the
    /// format changes.
    /// </summary>
    public enum OutputFormats
    {
        /// <summary>
        /// エクセル形式
        /// </summary>
        [Format("Excelファイル", ".xlsx")]
        Excel = 1,
        /// <summary>
        /// CSV
        /// </summary>
        [Format("CSVファイル", ".csv")]
        Csv = 2,
        /// <summary>
        /// すべての形式
        /// </summary>
        [Format("すべてのファイル", ".*")]
        All = 99
    }
}
