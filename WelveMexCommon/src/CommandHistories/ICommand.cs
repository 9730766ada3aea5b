using System.Collections.Generic;
using System.Linq;

namespace WelveMex.Common.CommandHistories
{
    /// <summary>
    /// An undoable action recorded by CommandManager.
    /// </summary>
    public interface ICommand
    {
        void Do();
        void Undo();
    }

    /// <summary>
    /// Commands recorded in one transaction: done in order, undone in reverse order.
    /// </summary>
    public class CommandGroup : ICommand
    {
        private readonly List<ICommand> commands = new List<ICommand>();

        public IEnumerable<ICommand> Commands => commands;

        public void AddCommand(ICommand command) => commands.Add(command);

        public void Do() => commands.ForEach(c => c.Do());

        public void Undo() => Enumerable.Reverse(commands).ToList().ForEach(c => c.Undo());
    }
}
