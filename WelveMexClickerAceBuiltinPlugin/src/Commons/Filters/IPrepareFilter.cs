/*
 * Filter contract whose Prepare step may rewrite the value and returns a TimeSpan.
 */
using WelveMex.ClickerAce.Plugin.Commons.Filters;

using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.Commons.Filters
{
    public interface IPrepareFilter<P> : IFilter
    {
        TimeSpan Prepare(ref P value);
    }
}
