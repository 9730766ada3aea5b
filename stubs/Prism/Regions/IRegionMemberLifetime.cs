// Stand-in for Prism's IRegionMemberLifetime, written for this project from its callers.
namespace Prism.Regions
{
    /// <summary>KeepAlive false removes the view from its region when it is deactivated.</summary>
    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }
}
