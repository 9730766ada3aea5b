/*
 * Runs one SQL statement against a database connection that is already open and stored in a named
 * variable, as a plugin step whose settings come from PluginRecord. Action finds the connection by
 * the record's variable name and rejects it unless it is open. It then expands variables in the
 * SQL text, sets the timeout and blocks until the asynchronous non-query finishes, returning true
 * when it succeeds. The three icons are built lazily from resources inside this assembly and
 * cached in their fields.
 */
using System;
using System.Data.Common;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Reactive.Bindings;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Logging;

namespace WelveMex.DataBaseAccessPlugin
{
    public class Plugin : PluginBase<PluginRecord>, IAddablePlugin, IEditablePlugin
    {
        public override string Title => "クエリ実行";

        public override PluginVersion Version => new PluginVersion(1, 0, 0);

        public override PluginVersion SupportedMinimumVersion => new PluginVersion(1, 0, 0);

        public override PluginCategory Category { get; } = new PluginCategory("データベース(ODBC)操作", 402);

        private ImageSource _smallIcon;
        /// <summary>
        /// The image is created on first access and kept in _smallIcon, and the pack URI names the
        /// executing assembly, so the PNG must be compiled into this assembly under Assets.
        /// </summary>
        public override ImageSource SmallIcon => _smallIcon ??= new BitmapImage(new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/DataBaseAccessIcon_x16.png"));

        private ImageSource _icon;
        public override ImageSource Icon => _icon ??= new BitmapImage(new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/DataBaseAccessIcon_x32.png"));

        private ImageSource _largeIcon;
        public override ImageSource LargeIcon => _largeIcon ??= new BitmapImage(new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/DataBaseAccessIcon_x48.png"));

        /// <summary>
        /// Returns the full type name of Views.EditView, not an instance.
        /// </summary>
        public string EditControlName => typeof(Views.EditView).FullName;

        public override bool Action(IOperateParameter parameter)
        {

            switch (parameter.Record)
            {
                case PluginRecord record:
                {
                    // The type pattern fails when the variable holds null as well as when it holds
                    // a non-DbConnection value, so both cases raise this ArgumentException.
                    if (!(parameter.VariableParameters[record.DbDefinision] is DbConnection dbConnection))
                        throw new ArgumentException($"変数名[{record.DbDefinision}]でデータベース接続定義がされていません。");

                    // The connection is never opened or closed here, and any state other than Open
                    // is rejected.
                    if (dbConnection.State != System.Data.ConnectionState.Open)
                        throw new ArgumentException($@"データベース接続が開かれていません。");

                    // The command is disposed when this case block ends, which is after GetResult
                    // below has returned, so it stays alive for the whole asynchronous execution.
                    using var command = dbConnection.CreateCommand();
                    command.CommandText = CAPluginUtils.GetVarExpansionString(record.SqlText, parameter?.VariableParameters);

                    if (record.TimeoutUnlimited)
                    {
                        // In ADO.NET a CommandTimeout of 0 means no time limit.
                        command.CommandTimeout = 0;
                    }
                    else
                    {
                        command.CommandTimeout = record.SqlTimeout;
                    }

                    // 非同期にしないと、「TimeoutUnlimited（無制限）」の場合、スレッドが固まってしまう。
                    // ただし、スレッドなしでは、途中でキャンセルできないので注意。

                    return Task.Run(async () =>
                    {
                        try
                        {
                            // The affected-row count is discarded, so success means only that no
                            // exception was thrown.
                            await command.ExecuteNonQueryAsync();
                            return true;
                        }
                        catch (Exception e)
                        {
                            // Rethrowing keeps the original stack, and GetAwaiter().GetResult()
                            // passes the original exception to the caller rather than an
                            // AggregateException.
                            OsLogger.Warn(e);
                            throw;
                        }
                    })
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
                }

                // Any record that is not a PluginRecord, including null, ends up here.
                default:
                    throw new ArgumentException("不明な操作内容が指定されました。");
            }
        }
    }
}
