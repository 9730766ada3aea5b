/*
 * Runs a SQL query on a connection stored in a scenario variable and writes the result set to an
 * Excel workbook or a CSV file. Action checks the record, the connection and the output path, then
 * blocks on Execute. Execute expands variables in the SQL text, sets the timeout, reads the rows
 * and passes them to the chosen writer. CSV values go through ToCsvField for quoting. The
 * connection must already be open when Action runs, because this plugin neither opens nor closes
 * it.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.DataBaseSelectPlugin.Constants;
using WelveMex.DataBaseSelectPlugin.Views;
using WelveMex.Logging;
using WelveMex.Validator;
using ClosedXML.Excel;

namespace WelveMex.DataBaseSelectPlugin
{
    /// <summary>
    /// プラグインクラス
    /// </summary>
    public class Plugin : PluginBase<PluginRecord>, IAddablePlugin, IEditablePlugin
    {
        #region Public Properties

        /// <summary>
        /// プラグインタイトル
        /// </summary>
        public override string Title { get; } = "データ出力";

        /// <summary>
        /// プラグインバージョン
        /// </summary>
        public override PluginVersion Version { get; } = new PluginVersion(1, 0, 0);

        /// <summary>
        /// 動作保証プラグインバージョン
        /// </summary>
        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(1, 0, 0);

        /// <summary>
        /// プラグインカテゴリー
        /// </summary>
        public override PluginCategory Category { get; } = new PluginCategory("データベース(ODBC)操作", 401);

        /// <summary>
        /// Each icon is created on first access and then cached. The pack URI names this assembly,
        /// so the PNG resolves from the assembly's own resources.
        /// </summary>
        private ImageSource _smallIcon;

        /// <summary>
        /// 小イメージアイコン
        /// </summary>
        public override ImageSource SmallIcon =>
            _smallIcon ?? (_smallIcon = new System.Windows.Media.Imaging.BitmapImage(new Uri(string.Format("pack://application:,,,/{0};component/Assets/DataBaseSelectIcon_x16.png", System.Reflection.Assembly.GetExecutingAssembly().GetName().Name)))
            );
        
        /// <summary>
        /// Uses the same lazy, cached pattern as the small icon, with the 32-pixel asset.
        /// </summary>
        private ImageSource _icon;

        /// <summary>
        /// 中イメージアイコン
        /// </summary>
        public override ImageSource Icon =>
            _icon ?? (_icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(string.Format("pack://application:,,,/{0};component/Assets/DataBaseSelectIcon_x32.png", System.Reflection.Assembly.GetExecutingAssembly().GetName().Name)))
            );

        /// <summary>
        /// Uses the same lazy, cached pattern, with the 48-pixel asset.
        /// </summary>
        private ImageSource _largeIcon;

        /// <summary>
        /// 大イメージアイコン
        /// </summary>
        public override ImageSource LargeIcon =>
            _largeIcon ?? (_largeIcon = new System.Windows.Media.Imaging.BitmapImage(new Uri(string.Format("pack://application:,,,/{0};component/Assets/DataBaseSelectIcon_x48.png", System.Reflection.Assembly.GetExecutingAssembly().GetName().Name)))
            );

        /// <summary>
        /// プロパティ設定UIの名前
        /// </summary>
        public string EditControlName => typeof(EditView).FullName;

        #endregion

        #region Public Method

        /// <summary>
        /// プラグイン操作内容
        /// </summary>
        /// <param name="parameter">シナリオ内操作情報</param>
        /// <returns>true:正常 false:異常</returns>
        public override bool Action(IOperateParameter parameter)
        {
            #region パラメータチェック

            // パラメータチェック
            if (!(parameter.Record is PluginRecord rec))
            {
                // The record must be this plugin's own PluginRecord, because every later step
                // reads its settings through rec.
                throw new ArgumentException("不明な操作内容が指定されました。");
            }

            // DB接続情報
            var dbDefinisionCconection = parameter.VariableParameters[rec.DbDefinision] as DbConnection;
            // A variable that holds anything other than a DbConnection becomes null through the as
            // cast and ends up here.
            if (dbDefinisionCconection == null)
            {
                throw new ArgumentException("変数名[" + rec.DbDefinision + "]でデータベース接続定義がされていません。");
            }
            // Only an Open connection is accepted. Closed, Connecting or Broken all throw before
            // any file is touched.
            if (dbDefinisionCconection.State != ConnectionState.Open)
            {
                throw new ArgumentException("データベース接続が開かれていません。");
            }

            // 出力パス
            var outputPath = rec.OutputFilePath.GetVarExpansionString(parameter.VariableParameters);
            // OutputFilePath may contain variable references, so this check runs on the expanded
            // text, not on the stored setting.
            if (string.IsNullOrEmpty(outputPath))
            {
                throw new ArgumentNullException("ファイルパスが存在しません。");
            }

            // ファイルパスの形式が正しくは無い場合の判定
            if (!Path.GetFullPath(outputPath).Equals(outputPath))
            {
                // Only a path that is absolute and already normalized passes. For example,
                // "out.csv" expands to a path under the current directory, and "C:\a\..\b.csv"
                // becomes "C:\b.csv". Both differ from the input and are rejected.
                throw new ArgumentException("ファイルパスの指定に誤りがあります。");
            }

            // ディレクトリが存在しない場合の判定
            var outputFile = new FileInfo(outputPath);
            // Directory is null when the path is a root. That is why the message shows the whole
            // path instead of a folder name.
            if (outputFile.Directory == null)
            {
                throw new ArgumentException("フォルダ(" + outputPath + ")が存在しません。");
            }
            // The folder must already exist. Neither writer creates it.
            if (!outputFile.Directory.Exists)
            {
                throw new ArgumentException("フォルダ(" + outputFile.DirectoryName + ")が存在しません。");
            }
            #endregion

            // Action is synchronous, so it waits on Execute through Result. Any exception thrown
            // inside, including cancellation, reaches the caller wrapped in an AggregateException.
            return Execute(dbDefinisionCconection, rec, parameter, outputPath).Result;
        }

        /// <summary>
        /// プラグインの実行部分
        /// </summary>
        private async Task<bool> Execute(
            DbConnection dbConnection,
            PluginRecord rec,
            IOperateParameter parameter,
            string outputPath
        )
        {
            // Only the command is disposed here. The connection stays open after the step.
            using (var command = dbConnection.CreateCommand())
            {
                // SQL文
                command.CommandText = rec.SqlText.GetVarExpansionString(parameter?.VariableParameters);

                // SQLタイムアウト
                if (rec.TimeoutUnlimited)
                {
                    // 「無制限」にチェックが入っている場合、タイムアウトを「無制限」に設定する
                    command.CommandTimeout = 0;
                }
                else
                {
                    // CommandTimeout is in seconds, so SqlTimeout is read as seconds. A value of 0
                    // also means no limit here.
                    command.CommandTimeout = rec.SqlTimeout;
                }

                try
                {
                    // The linked token lets cancelling the scenario abort the pending query. Only
                    // ExecuteReaderAsync observes it; reading the rows below never checks the
                    // token.
                    using (var cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(parameter.CancelToken))
                    using (var reader = await command.ExecuteReaderAsync(cancelTokenSource.Token))
                    {
                        // A format other than Excel or Csv matches no case. No file is written and
                        // Execute still returns true.
                        switch (rec.OutputFormat)
                        {
                            case Constants.OutputFormats.Excel:
                                // The workbook is built in memory and saved only after the last
                                // row is read. An exception while reading therefore never reaches
                                // SaveAs, and any file already at outputPath is left untouched.
                                using (var book = new XLWorkbook())
                                {
                                    var sheet = book.Worksheets.Add("Sheet1");
                                    // row holds the last worksheet row written. The pre-increment
                                    // makes the first write go to row 1: with a header, the names
                                    // are on row 1 and the first record is on row 2.
                                    var row = 0;

                                    // When there are no rows, the header is skipped too, and an
                                    // empty Sheet1 is saved.
                                    if (reader.Read())
                                    {
                                        //ヘッダーを出力
                                        if (rec.IsWriteHeader)
                                        {
                                            // InsertData takes one inner array per row. Wrapping
                                            // the names in an outer array writes them across a
                                            // single row, one column each, starting at column 1.
                                            sheet.Cell(++row, 1)
                                                       .InsertData(
                                                           new[]
                                                           {
                                                               Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray()
                                                           }
                                                       );
                                        }


                                        // A do-while is used because the Read in the if above has
                                        // already moved to the first row.
                                        do
                                        {
                                            var flds = new object[reader.FieldCount];
                                            // GetValues fills flds in column order, so index i
                                            // lands in column i + 1.
                                            reader.GetValues(flds);

                                            for (var i = 0; i < flds.Length; i++)
                                            {
                                                // DBNull is replaced by null, so the cell is written
                                                // from null rather than from a DBNull object.
                                                if (flds[i] == DBNull.Value)
                                                    flds[i] = null;
                                            }

                                            sheet.Cell(++row, 1)
                                                       .InsertData(
                                                           new[]
                                                           {
                                                               flds
                                                           }
                                                       );

                                        } while (reader.Read());
                                    }
                           
                                    book.SaveAs(outputPath);
                                }

                                break;
                            case Constants.OutputFormats.Csv:
                                var newLineCode = rec.NewLineCode ?? "\r\n";
                                // Without a code page, Encoding.Default is used. A stored code
                                // page is passed to GetEncoding, which throws for a code page the
                                // platform does not know.
                                var encoding = !rec.FileEncodingCodePage.HasValue
                                    ? Encoding.Default
                                    : Encoding.GetEncoding(rec.FileEncodingCodePage.GetValueOrDefault(-1));
                                // FileMode.Create creates or truncates the file before any row is
                                // read. A query with no rows or no columns therefore leaves an
                                // empty file.
                                using (var fs = new System.IO.FileStream(outputPath, FileMode.Create, FileAccess.Write))
                                using (var sw = new StreamWriter(fs, encoding))
                                {
                                    // The header is written only after a first row exists.
                                    // FieldCount > 0 protects the GetName(0) and GetValue(0)
                                    // calls.
                                    if (reader.Read() && reader.FieldCount > 0)
                                    {
                                        if (rec.IsWriteHeader)
                                        {
                                            // Column names are separated by commas and quoted
                                            // as the values are.
                                            sw.Write(ToCsvField(reader.GetName(0)));
                                            // Column 0 is written before the loop without a
                                            // leading comma, so the loop starts at 1. For example,
                                            // columns A, B and C give A,B,C.
                                            for (var i = 1; i < reader.FieldCount; i++)
                                            {
                                                sw.Write(",");
                                                sw.Write(ToCsvField(reader.GetName(i)));
                                            }
                                            // The header line ends with the same configured line
                                            // break as the data rows.
                                            sw.Write(newLineCode);
                                        }

                                        do
                                        {
                                            // Convert.ToString turns DBNull into an empty string,
                                            // so a null in column 0 also becomes an empty field.
                                            sw.Write(ToCsvField(reader.GetValue(0)));

                                            for (var i = 1; i < reader.FieldCount; i++)
                                            {
                                                sw.Write(",");
                                                // DBNull becomes an empty field; other values are
                                                // written as their text in the current culture.
                                                sw.Write(ToCsvField(reader[i] == DBNull.Value ? "" : reader.GetValue(i)));
                                            }
                                            // Every row, including the last, ends with
                                            // newLineCode, so a file with any rows ends with a
                                            // line break.
                                            sw.Write(newLineCode);

                                        } while (reader.Read());
                                    }
                                }
                                break;
                        }
                    }
                }
                catch(Exception ex)
                {
                    // The failure is logged as a warning and rethrown with throw;, which keeps its
                    // stack trace. Action's caller still receives it.
                    OsLogger.Warn(ex);
                    throw;
                }
                
            }
            // Execute never returns false: true is its only result, and every failure surfaces as
            // an exception.
            return true;
        }

        /// <summary>
        /// CSVの1項目 (カンマ・ダブルクォート・改行を含む値はダブルクォートで囲み、中のダブルクォートは二重にする)
        /// </summary>
        private static string ToCsvField(object value)
        {
            // Convert.ToString maps null to an empty string and formats other values with the
            // current culture. Numbers and dates therefore follow the machine's locale.
            var text = Convert.ToString(value);
            // Quoting is applied only when the text needs it. For example, a"b becomes "a""b", and
            // 1,5 becomes "1,5", while abc is written unchanged.
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        #endregion


    }
}
