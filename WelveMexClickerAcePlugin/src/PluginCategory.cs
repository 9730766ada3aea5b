namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// Steps are grouped by Name and sorted by Priority.
    /// </summary>
    public class PluginCategory
    {
        public PluginCategory(string name, int priority)
        {
            Name = name;
            Priority = priority;
        }

        /// <summary>
        /// A category in the parent's group, sorted after it by sub.
        /// </summary>
        public PluginCategory(PluginCategory parent, int sub) : this(parent.Name, parent.Priority + sub)
        {
        }

        public string Name { get; }
        public int Priority { get; }
    }
}
