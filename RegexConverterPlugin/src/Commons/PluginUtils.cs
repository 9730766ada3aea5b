using System;
using System.Text.RegularExpressions;

namespace RegexConverterPlugin.Commons
{
	class PluginUtils
	{
		/// <summary>
		/// 文字列置換。
		/// </summary>
		/// <param name="value">変換する文字列。</param>
		/// <param name="pattern">正規表現パターン。</param>
		/// <param name="replacement">置換する文字列。</param>
		/// <returns>変換されたオブジェクトの文字列。</returns>
		public static string RegexReplace(string value, string pattern, string replacement)
		{
			// Builds a new Regex on each call without options; an invalid pattern throws
			// ArgumentException.
			return RegexReplace(value, new Regex(pattern), replacement);
		}

		/// <summary>
		/// 文字列置換。
		/// </summary>
		/// <param name="value">変換する文字列。</param>
		/// <param name="pattern">コンパイル済み正規表現パターン</param>
		/// <param name="replacement">置換する文字列。</param>
		/// <returns>変換されたオブジェクトの文字列。</returns>
		public static string RegexReplace(string value, Regex pattern, string replacement)
		{
			// Replaces every match; a null value or replacement throws ArgumentNullException.
			return pattern.Replace(value, replacement);
		}
	}
}
