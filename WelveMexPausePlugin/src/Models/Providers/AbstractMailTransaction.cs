using System;

namespace WelveMex.PausePlugin.Models.Providers
{
    /// <summary>
    /// 接続・認証トランザクション基底クラス
    /// </summary>
    abstract class AbstractMailTransaction : IDisposable
    {
        protected AbstractMailTransaction(AbstractMailProvider provider)
        {
            Provider = provider;
        }

        protected AbstractMailProvider Provider { get; }

        public virtual void Dispose() { }
    }
}
