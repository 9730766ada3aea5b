using Prism.Mvvm;

namespace WelveMex.PausePlugin.ViewModels
{
    /// <summary>
    /// 停止方法ごとの設定ビューモデルの基底クラス
    /// The settings are edited on the record being edited; Apply writes what the view does not bind directly.
    /// </summary>
    public abstract class PauseTypeViewModelBase : BindableBase
    {
        protected PauseTypeViewModelBase(PluginRecord record)
        {
            Record = record;
        }

        public PluginRecord Record { get; }

        public virtual void Apply()
        {
        }
    }
}
