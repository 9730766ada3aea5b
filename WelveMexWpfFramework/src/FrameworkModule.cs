/*
 * Prism module whose initialization hook does nothing when the module is loaded.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace WelveMex.Wpf.Framework;

public partial class FrameworkModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {

    }
}
