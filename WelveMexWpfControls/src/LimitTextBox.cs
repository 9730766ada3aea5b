/*
 * Restricts what a text box accepts by testing each typed or pasted character against one regular
 * expression. Setting LimitChars or LimitRegex rebuilds that expression in OnLimitChanged, and
 * both the typing and the paste handler read the result. Until either property is set, input is
 * not restricted.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelveMex.Wpf.Controls;

/// <summary>
/// 文字入力を制限する機能を持った<see cref="TextBox"/>です。
/// </summary>
public class LimitTextBox : TextBox
{
	#region VisualElement

	/// <summary>
	/// <see cref="LimitRegex"/>プロパティに関連付ける<see cref="DependencyProperty"/>
	/// </summary>
	public static readonly DependencyProperty LimitRegexProperty =
		DependencyProperty.Register(nameof(LimitRegex), typeof(Regex), typeof(LimitTextBox),
			new FrameworkPropertyMetadata(null, (s, e) =>
			{
				if (s is LimitTextBox self)
					self.OnLimitChanged();
			}));

	/// <summary>
	/// <see cref="LimitChars"/>プロパティに関連付ける<see cref="DependencyProperty"/>
	/// </summary>
	public static readonly DependencyProperty LimitCharsProperty =
		DependencyProperty.Register(nameof(LimitChars), typeof(string), typeof(LimitTextBox),
			new FrameworkPropertyMetadata(null, (s, e) =>
			{
				if (s is LimitTextBox self)
					self.OnLimitChanged();
			}));

	#endregion

	#region プロパティ

	/// <summary>
	/// 入力許可とするRegexを取得または設定します。<br/>
	/// 一文字ごとにRegexチェックを行います。
	/// </summary>
	public Regex? LimitRegex
	{
		get => (Regex?)GetValue(LimitRegexProperty);
		set => SetValue(LimitRegexProperty, value);
	}

	/// <summary>
	/// 入力許可文字を取得または設定します。
	/// </summary>
	public string? LimitChars
	{
		get => (string?)GetValue(LimitCharsProperty);
		set => SetValue(LimitCharsProperty, value);
	}

	private Regex? RegexPattern { get; set; }

	#endregion

	public LimitTextBox()
	{
		this.PreviewTextInput += LimitTextBox_PreviewTextInput;
		// The paste is offered only while the box is editable, as the built-in one is.
		this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, LimitTextBox_ExecutePaste, (s, e) => e.CanExecute = !this.IsReadOnly));
	}

	private void OnLimitChanged()
	{
		// LimitChars wins over LimitRegex. Its text is wrapped into a character class where
		// brackets are missing, so "0-9" becomes "[0-9]" and "[a-f]" is used as it is.
		if (this.LimitChars != null)
		{
			var patternValue = new StringBuilder();
			if (!this.LimitChars.StartsWith("["))
				patternValue.Append("[");

			patternValue.Append(this.LimitChars);

			if (!this.LimitChars.EndsWith("]"))
				patternValue.Append("]");

			this.RegexPattern = new Regex(patternValue.ToString(), RegexOptions.Compiled);
		}
		else if (this.LimitRegex != null)
		{
			this.RegexPattern = this.LimitRegex;
		}
		else
		{
			this.RegexPattern = null;
		}
	}

	#region 入力時の制限処理

	private void LimitTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
	{
		if (this.RegexPattern == null)
			return;

		// Textはロケールによって「文字」を返すときと「文字列」を返すときがある。
		// そのため1文字ずつRegex判定をする。

		if (!e.Text.All(c => this.RegexPattern.IsMatch(c.ToString())))
			e.Handled = true;
	}

	private void LimitTextBox_ExecutePaste(object sender, ExecutedRoutedEventArgs e)
	{
		// 無条件にpaste変換を行う。
		char[] paste = Clipboard.GetText().Where(c => this.RegexPattern == null || this.RegexPattern.IsMatch(c.ToString())).ToArray();
		// Only clipboard characters that pass the pattern are kept. If none pass, or the selection
		// starts at or past MaxLength, the text stays as it was, but the event is still handled so
		// the built-in paste does not run.
		if (paste.Any())
		{
			if (this.MaxLength <= 0
				|| this.SelectionStart < this.MaxLength)
			{
				var oldBefore = this.Text.Substring(0, this.SelectionStart);
				var oldAfter = this.Text.Substring(this.SelectionStart + this.SelectionLength);
				var newText = new StringBuilder();
				newText.Append(oldBefore);
				int caretLocation = this.CaretIndex;
				if (this.MaxLength <= 0)
				{
					newText.Append(paste);
					caretLocation = newText.Length;
					newText.Append(oldAfter);
				}
				else
				{
					// The selection is replaced; the pasted text and then the rest are cut to fit
					// MaxLength, where 0 or less means no limit. With MaxLength 5, text "abcd",
					// caret at 2 and "xyz" pasted, all three characters fit, "cd" is dropped, the
					// text becomes "abxyz" and the caret ends at 5.
					newText.Append(paste, 0, Math.Min(paste.Length, this.MaxLength - newText.Length));
					caretLocation = newText.Length;
					newText.Append(oldAfter, 0, Math.Min(oldAfter.Length, this.MaxLength - newText.Length));
				}

				this.Text = newText.ToString();

				// カレット位置が｛貼り付け前＋貼り付け後｝の位置に設定
				this.CaretIndex = caretLocation;
			}
		}
		// ハンドル完了
		e.Handled = true;
	}

	#endregion
}
