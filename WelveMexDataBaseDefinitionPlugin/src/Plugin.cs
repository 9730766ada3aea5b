using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Logging;

namespace WelveMex.DataBaseDefinitionPlugin
{
    /// <summary>
    /// The ODBC connection group: its steps (クエリ実行, データ出力) use the connection it keeps in its variable.
    /// </summary>
    public class Plugin : GroupPluginBase<PluginRecord>, IAddablePlugin, IEditablePlugin
    {
        public override string Title => "ODBC接続設定";

        public override PluginVersion Version => new PluginVersion(1, 0, 0);

        public override PluginVersion SupportedMinimumVersion => new PluginVersion(1, 0, 0);

        public override PluginCategory Category { get; } = new PluginCategory("データベース(ODBC)操作", 400);

        private ImageSource _smallIcon;
        public override ImageSource SmallIcon => _smallIcon ??= new BitmapImage(new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/DataBaseDefinitionIcon_x16.png"));

        private ImageSource _icon;
        public override ImageSource Icon => _icon ??= new BitmapImage(new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/DataBaseDefinitionIcon_x32.png"));

        private ImageSource _largeIcon;
        public override ImageSource LargeIcon => _largeIcon ??= new BitmapImage(new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/DataBaseDefinitionIcon_x48.png"));

        public string EditControlName => typeof(Views.EditView).FullName;

        /// <summary>
        /// Before the steps: opens the connection and stores it in the variable.
        /// </summary>
        public override IOperateParameter PrepareAction(IOperateParameter parameter)
        {
            if (!(parameter.Record is PluginRecord record))
                throw new ArgumentException("不明な操作内容が指定されました。");

            DbConnection dbConnection = new OdbcConnection(PluginRecord.GetConnectionString(record.DataSourceName, record.UserName, record.Password, record.Parameters.ToArray(), false));
            try
            {
                dbConnection.Open();
            }
            catch (Exception e)
            {
                OsLogger.Warn(e);
                dbConnection.Dispose();
                throw;
            }

            parameter.VariableParameters[record.VariableName.Name] = dbConnection;
            return parameter;
        }

        /// <summary>
        /// After the steps: closes the connection.
        /// </summary>
        public override OperationResult CleanupAction(IOperateParameter parameter)
        {
            if (parameter.Record is PluginRecord record && parameter.VariableParameters.TryGetValue(record.VariableName.Name, out var value))
                (value as DbConnection)?.Dispose();

            return base.CleanupAction(parameter);
        }

        /// <summary>
        /// A group's work is done in PrepareAction and CleanupAction.
        /// </summary>
        public override bool Action(IOperateParameter parameter) => true;
    }
}
