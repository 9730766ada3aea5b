/*
 * Lazy per-type singleton base. Instance builds T on first access through Activator, which accepts
 * a non-public parameterless constructor. The disposable variant clears the cached instance on
 * Dispose, so the next access builds a new one.
 */
using System;

namespace WelveMex.Common
{
    public abstract class OsSingleton<T> where T : class
    {
        private static readonly object lockObject = new object();

        private static T _instance = default(T);

        public static T Instance
        {
            get
            {
                if (_instance is null)
                {
                    // The null test is repeated inside the lock, so two threads that both pass the
                    // outer check still create only one instance.
                    lock (lockObject) _instance = _instance ?? (T)Activator.CreateInstance(typeof(T), true);
                }

                return _instance;
            }
        }

        internal static void ReleaseInstance() => _instance = default(T);
    }

    public abstract class OsDisposableSingleton<T> : OsSingleton<T>, IDisposable where T : class
    {
        public virtual void Dispose() => ReleaseInstance();
    }
}
