/*
 * Defines a converter plugin that evaluates an arithmetic formula and stores the result in a
 * variable. Plugin supplies the title, category, versions, lazily loaded icons and the edit view's
 * name. At run time its Action method expands variable references in the record's formula,
 * evaluates the text with NCalc and writes the result under the record's variable name.
 * PluginRecord is the data-contract record that carries the formula and the target variable, and
 * EditViewModel.Apply is what produces it.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Logging;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalcConverterPlugin
{
    public class Plugin : PluginBase<PluginRecord>, IAddablePlugin, IEditablePlugin
    {
        public override string Title => "計算";

        public override PluginCategory Category
            => DefinedPluginCatetory.Converter;

        public override PluginVersion Version => new PluginVersion(1, 0, 0);

        public override PluginVersion SupportedMinimumVersion => new PluginVersion(1, 0, 0);

        private ImageSource _smallIcon;
        /// <summary>
        /// Each icon is created on first access and then cached in its backing field. The pack URI
        /// points at the Assets folder compiled into this assembly, so renaming the assembly or
        /// moving the PNG files breaks icon loading.
        /// </summary>
        public override ImageSource SmallIcon
            => _smallIcon ?? (_smallIcon
                    = new BitmapImage(new System.Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};"
                                                   + $"component/Assets/CalcConverterIcon_x16.png")));

        private ImageSource _icon;
        public override ImageSource Icon
            => _icon ?? (_icon
                    = new BitmapImage(new System.Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};"
                                                   + $"component/Assets/CalcConverterIcon_x32.png")));

        private ImageSource _largeIcon;
        public override ImageSource LargeIcon
            => _largeIcon ?? (_largeIcon
                    = new BitmapImage(new System.Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};"
                                                   + $"component/Assets/CalcConverterIcon_x48.png")));

        /// <summary>
        /// This is the same string PluginModule passes as the navigation name when it registers
        /// EditView, namely the type's FullName.
        /// </summary>
        public string EditControlName => typeof(Views.EditView).FullName;

        public override bool Action(IOperateParameter parameter)
        {
            if (parameter.Record is PluginRecord record)
            {
                var formula = string.Empty;
                try
                {
                        // Variable references are expanded from the current variable values before
                        // NCalc sees the text. If this call throws, formula keeps its empty
                        // initial value.
                        formula = CAPluginUtils.GetVarExpansionString(record.Formula, parameter?.VariableParameters);
                    var exp = new NCalc.Expression(formula);

                    var value = exp.Evaluate();

                    // NaN and infinite double or float results are turned into an exception here.
                    // They then reach the catch below and are never written to the variable.
                    switch (value)
                    {
                        case double d when double.IsNaN(d) || double.IsInfinity(d):
                        case float v when float.IsNaN(v) || float.IsInfinity(v):
                            throw new System.Exception();
                    }

                    // The evaluated object is stored under the record's variable name.
                    parameter.VariableParameters[record.Variable.Name] = value;
                }
                catch (System.Exception ex)
                {
                    // The original exception is only logged. The caller gets a generic message,
                    // and the expanded formula is appended only when expansion succeeded and
                    // produced non-blank text.
                    OsLogger.Warn(ex);

                    if (string.IsNullOrWhiteSpace(formula))
                    {
                        throw new System.Exception("計算が正しく行えませんでした。");
                    }
                    throw new System.Exception("計算が正しく行えませんでした。"
                                               + $"\n計算式：[{formula}]");
                }
            }

            // Returns true whenever no exception escapes, including when the record is not a
            // PluginRecord and nothing is evaluated.
            return true;
        }
    }

    /// <summary>
    /// Both properties are data members so they are serialised with the record, and their setters
    /// go through SetProperty from the record base.
    /// </summary>
    [DataContract]
    public class PluginRecord : PluginRecordBase<Plugin>, IVariableParameterPluginRecord
    {
        private string _formula;
        [DataMember]
        public string Formula
        {
            get => this._formula;
            set => this.SetProperty(ref _formula, value);
        }

        private VariableParameter _variable;
        [DataMember]
        public VariableParameter Variable
        {
            get => this._variable;
            set => this.SetProperty(ref this._variable, value);
        }
    }
}
