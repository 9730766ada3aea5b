/*
 * Adds a container-registry extension method that forwards straight to Prism's RegisterDialog for
 * T.
 */
using Prism.Ioc;

namespace WelveMex.Wpf.Framework;

public static class MyDynamicIocExtension
{
    public static void RegisterDynamicDialog<T>(this IContainerRegistry registry)
    {
        registry.RegisterDialog<T>();
    }
}
