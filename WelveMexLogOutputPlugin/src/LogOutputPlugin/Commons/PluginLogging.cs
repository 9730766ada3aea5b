using WelveMex.ClickerAce.Builtin.Plugin;
using WelveMex.ClickerAce.Builtin.Plugin.PlanInclude;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Common;
using WelveMex.Logging;

using Prism.Mvvm;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelveMex.LogOutputPlugin.Commons
{
	/// <summary>
	/// 文字コードをプロパティに保持する
	/// </summary>
	public class EncodingHolder : BindableBase
	{
		/// <summary>
		/// コンストラクト
		/// </summary>
		/// <param name="name"></param>
		/// <param name="codePage"></param>
		public EncodingHolder(string name, int? codePage)
		{
			EncodeName = name;
			CodePage = codePage;
		}

		/// <summary>
		/// 文字コード名称
		/// </summary>
		private string _encodeName;
		public string EncodeName
		{
			get { return _encodeName; }
			private set { SetProperty(ref _encodeName, value); }
		}

		/// <summary>
		/// コードページ
		/// </summary>
		private int? _codePage;
		public int? CodePage 
		{ 
			get => _codePage;
			private set => SetProperty(ref _codePage, value);
		}
	}

	/// <summary>
	/// ログレベル定義
	/// </summary>
	public enum LogLevel
	{
		[LogLevel("DEBUG")]
		Debug,
		[LogLevel("INFO")]
		Info,
		[LogLevel("WARN")]
		Warn,
		[LogLevel("ERROR")]
		Error,
		[LogLevel("FATAL")]
		Fatal
	}

	/// <summary>
	/// ログレベル記号属性
	/// </summary>
	public class LogLevelAttribute : Attribute
	{
		/// <summary>
		/// 表示用ログレベル
		/// </summary>
		public string Title { get; }

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="title">表示用ログレベル</param>
		public LogLevelAttribute(string title)
		{
			Title = title;
		}
	}

	/// <summary>
	/// ログパターン
	/// </summary>
	public enum PatternColumns
    {
		[LogPattern("日付", isTarget: true)]
		Date,
		[LogPattern("ログレベル")]
		Level,
		[LogPattern("ログタイトル")]
		Title,
		[LogPattern("ログメッセージ", isTarget: true)]
		Message
	}

	/// <summary>
	/// ログパターン属性
	/// </summary>
	public class LogPatternAttribute : Attribute
	{
		/// <summary>
		/// 表示用タイトル
		/// </summary>
		public string Title { get; }
		/// <summary>
		/// ログパターンパラメータとして使用するか
		/// </summary>
		public bool IsTarget { get; }

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="title">表示用タイトル</param>
		/// <param name="isTarget">ログパターンとして使用するならば true</param>
		public LogPatternAttribute(string title, bool isTarget = false)
		{
			Title = title;
			IsTarget = isTarget;
		}
	}


	/// <summary>
	/// プラグイン固有のログ出力
	/// </summary>
	public class PluginLogging
	{
		/// <summary>
		/// 排他制御用オブジェクト
		/// </summary>
		private object LockObject { get; } = new object();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="rec"></param>
		public PluginLogging(LogSettingRecord rec)
		{
			Settings = rec;
		}


		/// <summary>
		/// ログ設定情報
		/// </summary>
		public LogSettingRecord Settings { get; }

		/// <summary>
		/// ログ出力
		/// </summary>
		/// <param name="record"></param>
		/// <param name="variableParameters"></param>
		public void Log(LogOutputRecord record, IDictionary<string, object> variableParameters)
		{
			var filePath = CAPluginUtils.GetVarExpansionString(Settings.LogFilePath, variableParameters);

			// The loop repeats only when a plain IOException is caught, such as a file locked by
			// another process: it is logged and the whole line is rebuilt and retried with no
			// limit. A bad setting, such as a missing folder or a bad encoding code page, fails
			// the step.
			for (;;)
			{
				try
				{
					var items = new List<string>();

					// Entries whose level is below the configured output level are dropped; enum
					// order Debug < Info < Warn < Error < Fatal defines severity.
					if (Settings.OutputLogLevel > record.LogLevel)
					{
						break;
					}

					foreach (var column in Settings.LogPatterns)
					{
						switch (column)
						{
							case PatternColumns.Date:
								if (string.IsNullOrWhiteSpace(Settings.LogDateFormat))
								{
									items.Add(DateTime.Now.ToString());
								}
								else
								{
									items.Add(DateTime.Now.ToString(Settings.LogDateFormat));
								}
								break;
							case PatternColumns.Level:
								// Padding to five characters aligns the column, so "INFO" becomes
								// "INFO " while "DEBUG" stays unchanged.
								items.Add(record.LogLevel.GetEnumValueAttribute<LogLevelAttribute>(true).Title.PadRight(5));
								break;
							case PatternColumns.Title:
								items.Add(Settings.LogTitle);
								break;
							case PatternColumns.Message:
								items.Add(CAPluginUtils.GetVarExpansionString(record.LogMessage, variableParameters));
								break;
						}
					}

					// An empty pattern list writes nothing, not even a row delimiter.
					if (items.Any())
					{
						lock (LockObject)
						{
							// Append mode creates the file if absent; the lock serialises writes
							// only within this instance, so other instances writing the same path
							// rely on FileShare.Write.
							using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Write))
							{
								// A null encoding setting falls back to the system default code
								// page.
								using (var writer = new System.IO.StreamWriter(stream, Encoding.GetEncoding(Settings.LogEncoding ?? Encoding.Default.CodePage)))
								{
									// Fields are joined in the configured pattern order; for items
									// "a", "b", "c" and delimiter "," the line is "a,b,c".
									writer.Write(items.Aggregate((s1, s2) => s1 + (Settings.ColumnDelimiter ?? string.Empty) + s2));
									// Without a configured row delimiter each entry ends with CR
									// LF.
									writer.Write(Settings.RowDelimiter ?? "\r\n");
								}
							}
						}
					}
				}
				catch (System.IO.IOException ex) when (ex.GetType() == typeof(System.IO.IOException))
				{
					OsLogger.Warn(ex);
					continue;
				}
				break;
			}
		}
	}
}
