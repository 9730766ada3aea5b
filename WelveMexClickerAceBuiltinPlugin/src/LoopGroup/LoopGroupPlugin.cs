using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Builtin.Plugin.Commons;
using WelveMex.ClickerAce.Builtin.Plugin.Exceptions;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup
{
    /// <summary>
    /// Loop group: repeats its children a number of times, once per line of a text file or once
    /// per file of a folder.
    /// </summary>
    public class LoopGroupPlugin : BuiltinGroupPlugin<LoopGroupRecord>, IAddablePlugin, IEditablePlugin
    {
        private ImageSource _smallIcon;
        private ImageSource _Icon;
        private ImageSource _largeIcon;

        public override string Title => "繰り返し";

        public override ImageSource SmallIcon =>
            _smallIcon ?? (_smallIcon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/LoopGroup/Assets/LoopGroupIcon_x16.png")));

        public override ImageSource Icon =>
            _Icon ?? (_Icon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/LoopGroup/Assets/LoopGroupIcon_x32.png")));

        public override ImageSource LargeIcon =>
            _largeIcon ?? (_largeIcon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/LoopGroup/Assets/LoopGroupIcon_x48.png")));

        public string EditControlName => "Builtin.LoopEditView";

        public override PluginCategory Category { get; } = DefinedPluginCatetory.Control;

        public override PluginVersion Version { get; } = new PluginVersion(CAPluginUtils.GetModuleVersion());

        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);

        /// <summary>
        /// Runs before each pass. The first pass gets the step's own parameter and builds the loop
        /// for the record's kind; the later passes get that loop back. Its CanNext false skips the
        /// children.
        /// </summary>
        public override IOperateParameter PrepareAction(IOperateParameter parameter)
        {
            if (!(parameter is ILoopParameter loop))
            {
                switch ((parameter.Record as LoopGroupRecord)?.LoopGroupType)
                {
                    case LoopGroupTypes.Count:
                        loop = new LoopCountOperater(parameter);
                        break;
                    case LoopGroupTypes.FileRow:
                        loop = new LoopFileRowOperater(parameter);
                        break;
                    case LoopGroupTypes.DirectoryFiles:
                        loop = new DirectoryFileRowOperater(parameter);
                        break;
                    default:
                        return parameter;
                }
            }

            loop.Prepare();
            return loop;
        }

        /// <summary>
        /// Runs after each pass: Reset plays the children again, anything else leaves the loop.
        /// </summary>
        public override OperationResult CleanupAction(IOperateParameter parameter)
        {
            if (!(parameter is ILoopParameter loop))
            {
                return OperationResult.Success;
            }

            var result = loop.Cleanup();
            if (result != OperationResult.Reset)
            {
                loop.Dispose();
            }

            return result;
        }

        public override bool Action(IOperateParameter parameter)
        {
            return true;
        }

        public override string GetErrorMessage(Exception e)
        {
            if (e is BuiltinPluginException ex)
            {
                switch ((OperateErrors)ex.ErrorCode)
                {
                    case OperateErrors.NumberFormatException:
                        return "繰り返し回数が数値として認識出来ませんでした。";

                    case OperateErrors.VariableNameWasNotFound:
                        return $"変数[{e.Message}]が設定されていません。";
                }
            }

            return base.GetErrorMessage(e);
        }
    }
}
