/*
 * Attribute that pairs an enum value with a ButtonResult; CommonDialogViewModelBase reads it as a
 * fallback default button.
 */
using System;
using Prism.Services.Dialogs;

namespace WelveMex.Wpf.Framework.Services.Dialogs;

/// <summary>
/// Enum にデフォルトボタンをペアリングするときに使用する属性です。
/// </summary>
internal class DefaultButtonAttribute : Attribute
{
    public DefaultButtonAttribute(ButtonResult defButton)
    {
        DefaultButton = defButton;
    }

    /// <summary>
    /// デフォルトボタンを取得します。
    /// </summary>
    public ButtonResult DefaultButton { get; }
}
