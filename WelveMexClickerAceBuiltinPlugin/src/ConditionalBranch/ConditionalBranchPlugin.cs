/*
 * Decides whether a conditional-branch step continues (Next) or takes its failure path (Failure),
 * based on a variable read from the operation parameters. Boolean variables are tested directly.
 * Bitmap variables are converted to grayscale and compared pixel by pixel against a second Bitmap
 * variable. Every other value is turned into a string and tested by IsConditionMatch, which
 * supports anchored regex and decimal comparison. Errors are raised as BuiltinPluginException with
 * an OperateError code, which GetErrorMessage turns into user-facing text.
 */
namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using WelveMex.ClickerAce.Builtin.Plugin.Commons;
    using WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums;
    using WelveMex.ClickerAce.Builtin.Plugin.Exceptions;
    using WelveMex.ClickerAce.Plugin;
    using WelveMex.ClickerAce.Plugin.Categories;
    using WelveMex.ClickerAce.Plugin.Commons;
    using WelveMex.ClickerAce.Plugin.Interfaces;
    using WelveMex.ClickerAce.Plugin.Operations;
    using WelveMex.Common;
    using WelveMex.Logging;

    public class ConditionalBranchPlugin : BuiltinGroupPlugin<ConditionalBranchRecord>, IAddablePlugin, IEditablePlugin
    {
        /// <summary>
        /// Icon caches: each getter builds its BitmapImage from a pack URI on first access and
        /// returns the same instance afterwards.
        /// </summary>
        private ImageSource _smallIcon;
        private ImageSource _Icon;
        private ImageSource _largeIcon;

        public override string Title
        {
            get
            {
                return "条件分岐";
            }
        }

        public override ImageSource SmallIcon
        {
            get
            {
                return _smallIcon ?? (_smallIcon = new BitmapImage(new Uri(@"pack://application:,,,/ClickerAce.Builtin.Plugin;component/ConditionalBranch/Assets/ConditionalBranchIcon_x16.png")));
            }
        }

        public override ImageSource Icon
        {
            get
            {
                return _Icon ?? (_Icon = new BitmapImage(new Uri(@"pack://application:,,,/ClickerAce.Builtin.Plugin;component/ConditionalBranch/Assets/ConditionalBranchIcon_x32.png")));
            }
        }

        public override ImageSource LargeIcon
        {
            get
            {
                return _largeIcon ?? (_largeIcon = new BitmapImage(new Uri(@"pack://application:,,,/ClickerAce.Builtin.Plugin;component/ConditionalBranch/Assets/ConditionalBranchIcon_x48.png")));
            }
        }

        public string EditControlName
        {
            get
            {
                return "Builtin.ConditionalBranchView";
            }
        }

        /// <inheritdoc/>
        public override PluginCategory Category { get; } = DefinedPluginCatetory.Control;

        /// <summary>
        /// The reported version is taken from the module's own version, read once when the plugin
        /// is constructed.
        /// </summary>
        public override PluginVersion Version { get; } = new PluginVersion(CAPluginUtils.GetModuleVersion());

        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);

        /// <summary>
        /// These are the codes stored in BuiltinPluginException.ErrorCode. The values are distinct
        /// bits, but each exception carries a single code, and GetErrorMessage switches on the
        /// exact value.
        /// </summary>
        public enum OperateError
        {
            RaiseException = 0b0001,

            VariableNameWasNotFound = 0b0010,

            RegexCompiledException = 0b0100,

            TargetBitmapWasNotFound = 0b1000,
        }

        /// <summary>
        /// The branch is decided here rather than in Action. Records of any other type pass through
        /// as Next.
        /// </summary>
        public override OperationResult CleanupAction(IOperateParameter parameter)
        {
            if (!(parameter.Record is ConditionalBranchRecord record))
            {
                return OperationResult.Next;
            }

            // A missing variable is treated as an error, not as a failed condition, so the run
            // stops with VariableNameWasNotFound instead of taking the failure path.
            if (!parameter.VariableParameters.ContainsKey(record.VarConditionValue.Name))
            {
                throw new BuiltinPluginException((int)OperateError.VariableNameWasNotFound, record.VarConditionValue.Name);
            }

            var val = parameter.VariableParameters[record.VarConditionValue.Name];
            switch (val)
            {
                case bool boolValue:
                {
                    var isNext = true;
                    // Only Match and NotMatch look at the bool. Any other condition type leaves
                    // isNext true, so for example Equal on a bool variable always continues.
                    switch (record.ConditionType)
                    {
                        case ConditionTypes.Match:
                            isNext = boolValue;
                            break;
                        case ConditionTypes.NotMatch:
                            isNext = !boolValue;
                            break;
                    }

                    return isNext ? OperationResult.Next : OperationResult.Failure;
                }

                case Bitmap sourceBitmap:
                {
                    // ConditionTargetValue is used here as the name of a second variable, without
                    // variable expansion. A missing name and a value that is not a Bitmap both end
                    // in TargetBitmapWasNotFound.
                    if (parameter.VariableParameters.ContainsKey(record.ConditionTargetValue))
                    {
                        if (parameter.VariableParameters[record.ConditionTargetValue] is Bitmap targetBitmap)
                        {
                            // An unset BitmapMatchRate becomes 0, so RateMatch passes whenever the
                            // computed rate is not negative.
                            if (CheckBitmapCondition(sourceBitmap, targetBitmap, record.ConditionType, record.BitmapMatchRate ?? 0))
                            {
                                return OperationResult.Next;
                            }
                            else
                            {
                                return OperationResult.Failure;
                            }
                        }
                    }

                    throw new BuiltinPluginException((int)OperateError.TargetBitmapWasNotFound, record.ConditionTargetValue);
                }
            }

            // Any other type falls through to string comparison. A null value stays null so
            // IsConditionMatch can handle it, while the target has its variables expanded and
            // falls back to an empty string.
            var stringValue = val != null ? val.ToString() : null;
            if (!this.IsConditionMatch(stringValue, record.ConditionTargetValue.GetVarExpansionString(parameter?.VariableParameters) ?? string.Empty, record.ConditionType, record.IsUseRegex))
            {
                return OperationResult.Failure;
            }

            return OperationResult.Next;
        }

        /// <summary>
        /// The step performs no work of its own; its outcome comes entirely from CleanupAction.
        /// </summary>
        public override bool Action(IOperateParameter parameter)
        {
            return true;
        }

        /// <summary>
        /// 値が条件に一致するか判定する
        /// </summary>
        /// <param name="value">値</param>
        /// <param name="targetValue">比較対象の値</param>
        /// <param name="condType">条件</param>
        /// <param name="isUseRegex">正規表現を利用する場合はtrue.</param>
        /// <returns>条件に一致する場合はtrue</returns>
        private bool IsConditionMatch(string value, string targetValue, ConditionTypes condType, bool isUseRegex)
        {
            // With regex on, a null value or target is simply no match, and no pattern is built.
            if (isUseRegex)
            {
                if (value == null || targetValue == null)
                {
                    return false;
                }
            }

            try
            {
                switch (condType)
                {
                    case ConditionTypes.Equal:
                        if (isUseRegex)
                        {
                            var pattern = this.GetRegexPattern(targetValue);
                            return pattern.IsMatch(value);
                        }

                        // Without regex this is plain string equality, and two nulls count as
                        // equal.
                        return value == targetValue;

                    case ConditionTypes.NotEqual:
                        // Negated forms call the positive form with the same regex flag and invert
                        // it, so a null input that makes the positive form false makes the negated
                        // form true.
                        return !this.IsConditionMatch(value, targetValue, ConditionTypes.Equal, isUseRegex);

                    default:
                        // From here on, null on either side gives false for the positive forms.
                        // The recursive Not forms therefore return true for null, whereas
                        // NotMatch, handled directly below, returns false.
                        if (value == null || targetValue == null)
                        {
                            return false;
                        }

                        switch (condType)
                        {
                            case ConditionTypes.Match:
                                // Match and NotMatch use targetValue only in the null check above.
                                // The result comes from OsUtils.IsTrue applied to the value.
                                return OsUtils.IsTrue(value);

                            case ConditionTypes.NotMatch:
                                return !OsUtils.IsTrue(value);

                            case ConditionTypes.StartsWith:
                                if (isUseRegex)
                                {
                                    // The wrapper keeps working after GetRegexPattern adds
                                    // anchors: target "ab" becomes "^ab.*$", which matches "abc"
                                    // but not "xab".
                                    var pattern = this.GetRegexPattern(targetValue + ".*");
                                    return pattern.IsMatch(value);
                                }

                                return value.StartsWith(targetValue);

                            case ConditionTypes.NotStartsWith:
                                return !this.IsConditionMatch(value, targetValue, ConditionTypes.StartsWith, isUseRegex);

                            case ConditionTypes.EndsWith:
                                if (isUseRegex)
                                {
                                    // For target "ab" the final pattern is "^.*ab$".
                                    var pattern = this.GetRegexPattern(".*" + targetValue);
                                    return pattern.IsMatch(value);
                                }

                                return value.EndsWith(targetValue);

                            case ConditionTypes.NotEndsWith:
                                return !this.IsConditionMatch(value, targetValue, ConditionTypes.EndsWith, isUseRegex);

                            case ConditionTypes.ContainsWith:
                                if (isUseRegex)
                                {
                                    // For target "ab" the final pattern is "^.*ab.*$", so the
                                    // value only has to contain a match anywhere.
                                    var pattern = this.GetRegexPattern(".*" + targetValue + ".*");
                                    return pattern.IsMatch(value);
                                }

                                return value.Contains(targetValue);

                            case ConditionTypes.NotContainsWith:
                                return !this.IsConditionMatch(value, targetValue, ConditionTypes.ContainsWith, isUseRegex);

                            default:
                                // The remaining condition types are numeric, and if either side
                                // fails decimal.TryParse the result is false. For example, "10"
                                // against "9.5" with GreaterThan is true, but "10px" against
                                // anything is false.
                                if (!decimal.TryParse(value, out var src) || !decimal.TryParse(targetValue, out var dst))
                                {
                                    return false;
                                }

                                switch (condType)
                                {
                                    case ConditionTypes.GreaterThanOrEqual:
                                        return src >= dst;

                                    case ConditionTypes.GreaterThan:
                                        return src > dst;

                                    case ConditionTypes.LessThanOrEqual:
                                        return src <= dst;

                                    case ConditionTypes.LessThan:
                                        return src < dst;
                                }

                                // Condition types not handled above, such as the bitmap ones, end
                                // here as no match.
                                return false;
                        }
                }
            }
            catch (BuiltinPluginException)
            {
                // Codes raised inside, such as RegexCompiledException, are rethrown unchanged so
                // they are not rewrapped as RaiseException.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with the RaiseException code, keeping the original
                // exception attached.
                throw new BuiltinPluginException((int)OperateError.RaiseException, ex);
            }
        }

        /// <summary>
        /// 検索用に正規表現Patternを返す
        /// </summary>
        /// <param name="value">パターン文字列</param>
        /// <returns>正規表現Pattern</returns>
        private Regex GetRegexPattern(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Anchors are added only when missing, so the whole value must match. For example,
            // "a.c" becomes "^a.c$", and a pattern already starting with "^" gets only the
            // trailing "$".
            if (!value.StartsWith("^"))
            {
                value = "^" + value;
            }

            if (!value.EndsWith("$"))
            {
                value += "$";
            }

            try
            {
                // A new compiled Regex is built on every call. Invalid syntax surfaces as
                // RegexCompiledException instead of RaiseException.
                return new Regex(value, RegexOptions.Compiled);
            }
            catch (Exception ex)
            {
                throw new BuiltinPluginException((int)OperateError.RegexCompiledException, ex);
            }
        }

        /// <summary>
        /// Turns the count of differing grayscale pixels into a condition result. Condition types
        /// that are not bitmap types give false.
        /// </summary>
        internal bool CheckBitmapCondition(Bitmap source, Bitmap target, ConditionTypes conditionType, int rate)
        {
            var diff = this.CalcBitmapDiff(source, target);
            switch (conditionType)
            {
                case ConditionTypes.SameMatch:
                    return diff == 0;
                case ConditionTypes.NotSameMatch:
                    return diff != 0;
                case ConditionTypes.RateMatch:
                    // The match rate is 100 minus the difference percentage rounded up. For
                    // example, 30 differing pixels out of 100 give 70, and 1 out of 300 gives 100
                    // - ceil(0.33) = 99, so any difference keeps the rate below 100.
                    var matchRate = 100 - Math.Ceiling((double)diff / (source.Size.Width * source.Size.Height) * 100);
                    return matchRate >= rate;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Counts pixels whose grayscale level differs between the two images over the source's
        /// size. Both grayscale copies are disposed when the using block ends.
        /// </summary>
        internal int CalcBitmapDiff(Bitmap source, Bitmap target)
        {
            var diff = 0;
            using (var sourceGray = this.BitmapToGrayScale(source))
            using (var targetGray = this.BitmapToGrayScale(target))
            {
                var rect = new Rectangle(Point.Empty, source.Size);
                var pixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                var bpp = Image.GetPixelFormatSize(pixelFormat) / 8;

                var sd = sourceGray.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, pixelFormat);
                var td = targetGray.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, pixelFormat);

                var sdBytes = new byte[sd.Stride * sourceGray.Height];
                var tdBytes = new byte[td.Stride * targetGray.Height];

                // Pixel data is copied into managed arrays so the bits can be unlocked before the
                // comparison loop runs.
                Marshal.Copy(sd.Scan0, sdBytes, 0, sdBytes.Length);
                Marshal.Copy(td.Scan0, tdBytes, 0, tdBytes.Length);

                sourceGray.UnlockBits(sd);
                targetGray.UnlockBits(td);

                for (var y = 0; y < sd.Height; y++)
                {
                    for (var x = 0; x < sd.Width; x++)
                    {
                        // At 24bpp there are 3 bytes per pixel and each row is padded to Stride
                        // bytes, so a pixel sits at x*3 + Stride*y.
                        var pos = (x * bpp) + (sd.Stride * y);

                        // After grayscale conversion all three channels hold the same level, so
                        // comparing one byte per pixel is enough.
                        var sc = sdBytes[pos + 2];
                        var tc = tdBytes[pos + 2];

                        diff += sc == tc ? 0 : 1;
                    }
                }

                // Copies of both input images are written into the plugin data folder, creating it
                // first. A failure here is only logged and does not change the returned count.
                try
                {
                    OsUtils.RepeatUntilSuccessful(() =>
                    {
                        Directory.CreateDirectory(CAPluginUtils.PluginData);
                    }, () => Directory.Exists(CAPluginUtils.PluginData));
                    source.Save(Path.Combine(CAPluginUtils.PluginData, "source.png"));
                    target.Save(Path.Combine(CAPluginUtils.PluginData, "target.png"));
                }
                catch (Exception ex)
                {
                    OsLogger.Warn(ex);
                }
            }

            return diff;
        }

        /// <summary>
        /// Returns a new 24bpp Bitmap that the caller must dispose; the source is only read.
        /// </summary>
        internal Bitmap BitmapToGrayScale(Bitmap source)
        {
            // The weights sum to 1023 and the result is shifted right by 10 (divided by 1024), so
            // the level stays within 0 to 254. For example, R=200, G=100, B=50 gives
            // 61200+60000+5850 = 127050, and 127050 >> 10 = 124.
            const int redFactor = 306;
            const int greenFactor = 600;
            const int blueFactor = 117;

            var rect = new Rectangle(Point.Empty, source.Size);
            var pixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            var bpp = Image.GetPixelFormatSize(pixelFormat) / 8;

            var data = source.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, pixelFormat);
            var bytes = new byte[data.Stride * source.Height];

            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            source.UnlockBits(data);

            for (var y = 0; y < data.Height; y++)
            {
                for (var x = 0; x < data.Width; x++)
                {
                    var pos = (x * bpp) + (data.Stride * y);
                    var b = bytes[pos];
                    var g = bytes[pos + 1];
                    // The red byte is read straight from the buffer before it is overwritten below.
                    var c = (byte)(((bytes[pos + 2] * redFactor) + (g * greenFactor) + (b * blueFactor)) >> 10);

                    bytes[pos + 2] = c;
                    bytes[pos + 1] = c;
                    bytes[pos] = c;
                }
            }

            // The converted bytes, including row padding, go into a fresh bitmap of the same size
            // and format, so the strides line up for the single copy.
            var ret = new Bitmap(source.Width, source.Height, pixelFormat);
            var rd = ret.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, pixelFormat);
            Marshal.Copy(bytes, 0, rd.Scan0, bytes.Length);
            ret.UnlockBits(rd);

            return ret;
        }

        /// <inheritdoc/>
        public override string GetErrorMessage(Exception e)
        {
            // Only BuiltinPluginException codes get specific text. For the two not-found codes,
            // e.Message is placed inside the brackets, and CleanupAction passes the variable name
            // when throwing them.
            if (e is BuiltinPluginException ex)
            {
                switch ((OperateError)ex.ErrorCode)
                {
                    case OperateError.RaiseException:
                        return $"実行時例外が発生しました。{e.Message}";

                    case OperateError.RegexCompiledException:
                        return $"正規表現パターンとして認識出来ませんでした。{e.Message}";

                    case OperateError.VariableNameWasNotFound:
                        return $"変数[{e.Message}]が設定されていません。";

                    case OperateError.TargetBitmapWasNotFound:
                        return $"比較対象の変数[{e.Message}]が設定されていません。";
                }
            }

            return base.GetErrorMessage(e);
        }
    }
}
