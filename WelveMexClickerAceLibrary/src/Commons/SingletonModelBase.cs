namespace WelveMex.ClickerAce.Library.Commons
{
    /// <summary>
    /// A ModelBase with one process-wide instance, the same one OsSingleton&lt;T&gt;.Instance gives.
    /// </summary>
    public abstract class SingletonModelBase<T> : ModelBase where T : class
    {
        public static T Instance => WelveMex.Common.OsSingleton<T>.Instance;
    }
}
