using System;

namespace WelveMex.PausePlugin.Models
{
    /// <summary>
    /// 停止方法の表示名と設定用ビューモデル
    /// </summary>
    public class PauseTypeObjectAttribute : Attribute
    {
        public PauseTypeObjectAttribute(string label, Type viewModelType)
        {
            Label = label;
            ViewModelType = viewModelType;
        }

        public string Label { get; }

        public Type ViewModelType { get; }
    }
}
