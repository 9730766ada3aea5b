using System;

namespace WelveMex.ClickerAce.Library.Operations
{
    /// <summary>
    /// An object that tracks whether its ChangeTarget properties changed since Save.
    /// </summary>
    public interface IOperationStateChange
    {
        bool HasChanged { get; }
        void Save();
    }

    /// <summary>
    /// Marks a property whose change counts as a change of the plan.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class ChangeTargetAttribute : Attribute
    {
    }
}
