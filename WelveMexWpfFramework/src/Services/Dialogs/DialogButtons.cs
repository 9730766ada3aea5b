/*
 * Button set for confirmation dialogs, stored as single-bit flags that combine with bitwise OR.
 * The common combinations carry a DefaultButton attribute naming the ButtonResult used as their
 * default.
 */
using WelveMex.Wpf.Framework.Extensions;
using Prism.Services.Dialogs;
using System;

namespace WelveMex.Wpf.Framework.Services.Dialogs
{
    /// <summary>
    /// 確認ダイアログで表示されるボタンの種類を表す定数を定義します。
    /// </summary>
    [Flags]
    public enum DialogButtons : uint
    {
        /// <summary>
        /// None is a real bit (1), not 0, so combining it with other buttons sets its own flag.
        /// </summary>
        None = 1u,
        OK = 2u,
        Cancel = 4u,
        Abort = 8u,
        Retry = 16u,
        Ignore = 32u,
        Yes = 64u,
        No = 128u,
        /// <summary>
        /// Close uses the highest bit of the uint, 1u shifted left by 31.
        /// </summary>
        Close = 2147483648u,
        [DefaultButton(ButtonResult.OK)]
        OKCancel = OK | Cancel,
        [DefaultButton(ButtonResult.Yes)]
        YesNo = Yes | No,
        [DefaultButton(ButtonResult.Yes)]
        YesNoCancel = YesNo | Cancel,
        [DefaultButton(ButtonResult.Abort)]
        AbortRetryIgnore = Abort | Retry | Ignore,
        [DefaultButton(ButtonResult.Retry)]
        RetryCancel = Retry | Cancel,
    }
}
