/*
 * Two abstract bases give each built-in plugin and group plugin a unique name of "Builtin." plus
 * its concrete runtime class name, and report them as not limited to licensed users.
 */
using WelveMex.ClickerAce.Builtin.Plugin.Commons.ViewModels;
using WelveMex.ClickerAce.Plugin;
using Unity;

namespace WelveMex.ClickerAce.Builtin.Plugin.Commons
{
    public abstract class BuiltinPlugin<T> : ClickerAce.Plugin.PluginBase<T>
        where T : IPluginRecord
    {
        protected BuiltinPlugin()
        {
        }

        /// <summary>
        /// GetType() returns the most derived class, so a subclass named Foo gets "Builtin.Foo".
        /// </summary>
        public override string UniqueName => "Builtin." + GetType().Name;

        public bool IsLicensedUserOnly => false;
    }

    public abstract class BuiltinGroupPlugin<T> : ClickerAce.Plugin.GroupPluginBase<T>
        where T : IGroupPluginRecord
    {
        protected BuiltinGroupPlugin()
        {
        }

        public override string UniqueName => "Builtin." + GetType().Name;

        public bool IsLicensedUserOnly => false;
    }
}
