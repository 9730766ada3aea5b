/*
 * Defines a text-conversion plugin. When a record runs, Plugin.Action expands placeholders in the
 * record's input, regex pattern and replacement, runs a regex replace, and stores the output in
 * the variable that the record names. PluginModule registers this assembly's view types for Prism
 * navigation, and EditControlName points the host at one of them. PluginRecord holds the settings
 * as data-contract members, which Action reads at run time, and builds the title shown in the
 * record list.
 */
using Prism.Ioc;
using Prism.Modularity;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ClickerAce.Plugin.ViewModels;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using RegexConverterPlugin.Commons;
using RegexConverterPlugin.Views;

namespace RegexConverterPlugin
{
	/// <summary>
	/// プラグインのメイン実装です。
	/// </summary>
	public class Plugin : PluginBase<PluginRecord>, IAddablePlugin, IEditablePlugin
	{
		/// <summary>
		/// タイトルを返します。
		/// </summary>
		public override string Title => "テキスト変換";

		/// <summary>
		/// カテゴリーを返します。
		/// </summary>
		public override PluginCategory Category => DefinedPluginCatetory.String;

        /// <summary>
        /// バージョンを返します。
        /// </summary>
        public override PluginVersion Version => new PluginVersion(1, 0, 0);

        /// <summary>
        /// 最低限対応している ClickerAce バージョンを返します。
        /// </summary>
        public override PluginVersion SupportedMinimumVersion => new PluginVersion(1, 0, 0);

        /// <summary>
        /// Created on first read and reused after that. The pack URI is built from the running
        /// assembly's name, so the resource path follows whatever that assembly is called.
        /// </summary>
        private ImageSource _smallIcon;

        /// <summary>
        /// 16x16アイコン。
        /// </summary>
        public override ImageSource SmallIcon => _smallIcon ?? (_smallIcon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/RegexConverterIcon_x16.png")));

        /// <summary>
        /// Same lazy caching as the small icon, for the 32x32 image.
        /// </summary>
        private ImageSource _icon;

        /// <summary>
        /// 32x32アイコン。
        /// </summary>
        public override ImageSource Icon => _icon ?? (_icon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/RegexConverterIcon_x32.png")));

        /// <summary>
        /// Same lazy caching as the small icon, for the 48x48 image.
        /// </summary>
        private ImageSource _largeIcon;

        /// <summary>
        /// 48x48アイコン。
        /// </summary>
        public override ImageSource LargeIcon => _largeIcon ?? (_largeIcon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/RegexConverterIcon_x48.png")));

        /// <summary>
        /// 編集ビューのフルネームを返します。<br/>
        /// 自動的にビューにインジェクションされます。
        /// インジェクションには Prism の機能が使われます。<br/>
        /// 編集ビューのデータコンテキストは <see cref="PluginRecord"/> が注入されます。<br/>
        /// </summary>
        public string EditControlName => typeof(EditView).FullName;

		/// <summary>
		/// レコードを実行した時に呼ばれます。
		/// </summary>
		/// <param name="parameter">
		/// 実行時のパラメータ。<br/>
		/// </param>
		/// <returns>
		/// true : 正常終了。
		/// false : 失敗。停止しなければならない。
		/// </returns>
		/// <exception cref="PluginRuntimeException">
		/// ユーザーフレンドリーなメッセージとして処理される例外。
		/// </exception>
		public override bool Action(IOperateParameter parameter)
		{
			// A record of any other type is skipped and reported as success, so the run continues
			// instead of stopping.
			if(parameter.Record is not PluginRecord record) {
                return true;
            }
			// プレースホルダを展開してから文字列置換
			var inputValue = CAPluginUtils.GetVarExpansionString(record.InputValue, parameter?.VariableParameters) ?? string.Empty;
			// The pattern is expanded before it is compiled, so variable values become part of the
			// regex. A null result becomes empty, and an empty pattern matches at every position:
			// with replacement "-", the input "ab" becomes "-a-b-".
			var regexPattern = CAPluginUtils.GetVarExpansionString((record.RegexPattern), parameter?.VariableParameters) ?? string.Empty;
			// A null ReplacePattern is treated as empty, so each match is deleted. For example,
			// pattern \d on "a1b2" gives "ab".
			var replacePattern = CAPluginUtils.GetVarExpansionString((record.ReplacePattern ?? string.Empty), parameter?.VariableParameters) ??  string.Empty;

			// A new Regex is built from the expanded pattern on every run. An invalid pattern
			// throws from the Regex constructor, and this method does not catch it. The result is
			// assigned under the record's variable name.
			parameter.VariableParameters[record.Variable.Name] = PluginUtils.RegexReplace(inputValue, regexPattern, replacePattern);
			
			// The method reaches this point only after the replacement succeeds, so failures show
			// up only as exceptions.
			return true;
		}
	}

	/// <summary>
	/// プラグインモジュール。
	/// 依存関係の初期化をここでおこないます。
	/// </summary>
	public class PluginModule : IModule
	{
		/// <summary>
		/// 初期化シーケンス終端フック。
		/// </summary>
		/// <param name="containerProvider">
		/// プラグインローダーのコンテナプロバイダーです。
		/// <see cref="RegisterTypes(IContainerRegistry)"/> 内でインスタンスを取ると動作不正になるのでここで取得してください。
		/// </param>
		public void OnInitialized(IContainerProvider containerProvider) { }


		/// <summary>
		/// 依存関係の初期化。
		/// </summary>
		/// <param name="containerRegistry">
		/// プラグインローダーのコンテナレジストリです。
		/// </param>
		public void RegisterTypes(IContainerRegistry containerRegistry)
		{
			// 名前空間が .Views で終わるものを自動でプラグイン用ビューとして登録します。
			var pattern = new Regex($@"{GetType().Namespace}(\..+)*\.Views(\..*)?", RegexOptions.Compiled);
			// Looks at every type in this assembly that has a namespace. The pattern is not
			// anchored, so both "RegexConverterPlugin.Views" and
			// "RegexConverterPlugin.Sub.Views.Parts" match.
			foreach(var type in GetType().GetTypeInfo().Assembly.DefinedTypes
				.Where(t => t.Namespace != null)
				.Where(t => pattern.IsMatch(t.Namespace))) {
				// Each view is registered under its full type name, which is the same string
				// EditControlName returns, so the host can resolve EditView by that name.
				containerRegistry.RegisterForNavigation(type.AsType(), type.FullName);
			}
		}
	}

	/// <summary>
	/// 正規表現変換。
	/// </summary>
	[DataContract]
	public class PluginRecord : PluginRecordBase<Plugin>, IVariableParameterPluginRecord
	{
		private string _inputValue;
		private string _regexPattern;
		private string _replacePattern;
		private string _checkText;
		private VariableParameter _variable;
		/// <summary>
		/// 入力値。
		/// </summary>
		[DataMember]
		public string InputValue { get => _inputValue; set => SetProperty(ref _inputValue, value); }

		/// <summary>
		/// 正規表現パターン
		/// </summary>
		[DataMember]
		public string RegexPattern { get => _regexPattern; set => SetProperty(ref _regexPattern, value); }

		/// <summary>
		/// 置換パターン
		/// </summary>
		[DataMember]
		public string ReplacePattern { get => _replacePattern; set => SetProperty(ref _replacePattern, value); }

		/// <summary>
		/// 確認用文字列
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string CheckText { get => _checkText; set => SetProperty(ref _checkText, value); }

		/// <summary>
		/// 生成された値を格納する変数。
		/// </summary>
		[DataMember]
		public VariableParameter Variable { get => _variable; set => SetProperty(ref _variable, value); }

		/// <summary>
		/// レコードリストに表示する値
		/// </summary>
		public override string ListTitle
		{
			// The title is rebuilt from InputValue and Variable on every read, so this getter
			// ignores any value stored through the setter.
			get => GetListTitle();
			protected set => base.ListTitle = value;
		}

		private string GetListTitle()
		{
			var sb = new StringBuilder("(");
			// An input longer than 10 characters is cut to its first 7 plus "...", which keeps it
			// to 10 characters. For example, "abcdefghijk" (11 characters) shows as "abcdefg...".
			// Both InputValue and Variable must be non-null here.
			if(InputValue.Length > 10) {
				sb.Append(InputValue.Substring(0, 7)).Append("...");
			}
			else {
				sb.Append(InputValue);
			}
			sb.Append(") => (" + Variable.Name + ")");
			// For input "abc" and variable "out", the result is "[テキスト変換] (abc) => (out)".
			return "[" + Plugin.Title + "] " + sb.ToString();
		}
	}
}
