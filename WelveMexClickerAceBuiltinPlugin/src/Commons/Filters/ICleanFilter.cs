/*
 * Filter contract whose Clean step may rewrite the caller's value in place.
 */
using WelveMex.ClickerAce.Plugin.Commons.Filters;


namespace WelveMex.ClickerAce.Builtin.Plugin.Commons.Filters
{
    public interface ICleanFilter<P> : IFilter
    {
        void Clean(ref P value);
    }
}
