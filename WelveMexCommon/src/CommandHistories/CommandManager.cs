/*
 * Keeps an undo and redo history for the commands run through it. Record runs a command and pushes
 * it on the undo stack. Undo and Redo move the top command between the two stacks while running
 * its Undo or Do. CanUndo and CanRedo follow the stacks through their CollectionChanged events.
 * BeginTransaction and EndTransaction nest CommandGroup instances on a separate stack, so commands
 * recorded in between collect into the innermost open group, and all these calls share one lock
 * object.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using WelveMex.Common.Collections;

namespace WelveMex.Common.CommandHistories
{
  public class CommandManager : OsBindableBase, IDisposable
  {
    #region Private Properteis
    private ObservableStack<ICommand> UndoCommands { get; } = new ObservableStack<ICommand>();
    private ObservableStack<ICommand> RedoCommands { get; } = new ObservableStack<ICommand>();
    /// <summary>
    /// Record, Undo, Redo and both transaction methods take this lock, so on one instance these
    /// calls run one at a time.
    /// </summary>
    private object LockCommand { get; } = new object();
    #endregion
    #region Construction
    public CommandManager()
    {
      #region Static Initialize
      // Both stacks are empty here, so both flags start false. They are set before the handlers
      // are attached, and after that they change only through those handlers.
      CanUndo = UndoCommands.Any();
      CanRedo = RedoCommands.Any();
      #endregion
      #region Events
      UndoCommands.CollectionChanged += UndoCommands_CollectionChanged;
      RedoCommands.CollectionChanged += RedoCommands_CollectionChanged;
      #endregion
    }

    public virtual void Dispose()
    {
      RedoCommands.CollectionChanged -= RedoCommands_CollectionChanged;
      // Commands still held are disposed when the manager is disposed, or from the finalizer
      // when it never was.
      RedoCommands.OfType<IDisposable>().ToList().ForEach(c => c.Dispose());
      UndoCommands.CollectionChanged -= UndoCommands_CollectionChanged;
      UndoCommands.OfType<IDisposable>().ToList().ForEach(c => c.Dispose());
      GC.SuppressFinalize(this);
    }

    ~CommandManager()
    {
      Dispose();
    }
    #endregion
    #region Public Property
    /// <summary>
    /// When false, Record still runs the command but keeps nothing, leaves the redo stack alone and
    /// returns false.
    /// </summary>
    private bool _canRecord = true;
    /// <summary>
    /// コマンドの記録可能フラグ
    /// </summary>
    public bool CanRecord
    {
      get { return _canRecord; }
      set { SetProperty(ref _canRecord, value); }
    }
    
    private bool _canUndo;
    /// <summary>
    /// Undoコマンドの実行可能フラグ
    /// </summary>
    public bool CanUndo
    {
      get { return _canUndo; }
      private set { SetProperty(ref _canUndo, value); }
    }
    
    private bool _canRedo;
    /// <summary>
    /// Redoコマンドの実行可能フラグ
    /// </summary>
    public bool CanRedo
    {
      get { return _canRedo; }
      private set { SetProperty(ref _canRedo, value); }
    }
    #endregion
    #region Private Methods
    /// <summary>
    /// Undoコマンド内要素の有無状態の変更イベント
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void UndoCommands_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      CanUndo = UndoCommands.Any();
    }
    /// <summary>
    /// Redoコマンド内要素の有無状態の変更イベント
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void RedoCommands_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      CanRedo = RedoCommands.Any();
    }
    #endregion
    #region Public Methods
    /// <summary>
    /// コマンドを匿名で記録する
    /// </summary>
    /// <param name="doAction">実行する処理内容</param>
    /// <param name="undoAction">取消する処理内容</param>
    /// <returns></returns>
    public bool Record(Action doAction, Action undoAction)
    {
      // Wraps the two delegates in a private command. A null delegate throws ArgumentNullException
      // before anything runs.
      return Record(new AnonymousCommand(doAction, undoAction));
    }
    private class AnonymousCommand : ICommand
    {
      public AnonymousCommand(Action doAction, Action undoAction)
      {
        _Do = doAction ?? throw new ArgumentNullException();
        _Undo = undoAction ?? throw new ArgumentNullException();
      }
      private Action _Do { get; }
      private Action _Undo { get; }

      public void Do()
      {
        _Do();
      }

      public void Undo()
      {
        _Undo();
      }

    }
    /// <summary>
    /// コマンドを指定して記録する
    /// </summary>
    /// <param name="command">IFCommand Interface</param>
    /// <returns></returns>
    public bool Record(ICommand command)
    {
      if (command == null)
        throw new ArgumentNullException();
      lock (LockCommand)
      {
        // The command runs before the CanRecord check, so it executes even when recording is off.
        // If Do throws, nothing is stored and the redo stack is left as it was.
        command.Do();
        if (CanRecord)
        {
          // Outside a transaction the command becomes its own undo entry. Inside one it joins the
          // innermost open group and reaches the undo stack only when that group and its outer
          // groups are ended.
          if (!TransactionCommandStack.Any())
          {
            UndoCommands.Push(command);
          }
          else
          {
            TransactionCommandStack.Peek().AddCommand(command);
          }
          // Each recorded command ends the redo history, even inside a transaction. Entries that
          // implement IDisposable are disposed, then the stack is cleared.
          RedoCommands.OfType<IDisposable>().ToList().ForEach(c => c.Dispose());
          RedoCommands.Clear();
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// 取消（Undoコマンド）を実行する
    /// </summary>
    /// <returns></returns>
    public bool Undo()
    {
      lock (LockCommand)
      {
        if (CanUndo)
        {
          // Pop takes the newest entry. The finally block moves it to the redo stack even when its
          // Undo throws, and in that case the exception propagates instead of returning true.
          var command = UndoCommands.Pop();
          try
          {
            command.Undo();
          }
          finally
          {
            RedoCommands.Push(command);
          }
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// 再実行（Redoコマンド）を実行する
    /// </summary>
    /// <returns></returns>
    public bool Redo()
    {
      lock (LockCommand)
      {
        if (CanRedo)
        {
          // Mirror of Undo: the command is run again with Do and goes back on the undo stack even
          // if Do throws. The redo stack is not cleared here.
          var command = RedoCommands.Pop();
          try
          {
            command.Do();
          }
          finally
          {
            UndoCommands.Push(command);
          }
          return true;
        }
      }
      return false;
    }
    #endregion

    #region Transaction
    private System.Collections.Generic.Stack<CommandGroup> TransactionCommandStack { get; } = new System.Collections.Generic.Stack<CommandGroup>();
    /// <summary>
    /// Transactionを開始する
    /// </summary>
    /// <remarks>必ずEndTransactionを呼び出す</remarks>
    public CommandGroup BeginTransaction()
    {
      lock (LockCommand)
      {
        // Transactions nest: each call pushes a new group, and each needs its own EndTransaction,
        // closed in reverse order.
        var group = new CommandGroup();
        // 最新をにコマンドグループを挿入
        TransactionCommandStack.Push(group);
        return group;
      }
    }

    /// <summary>
    /// Transactionの終了を通知する
    /// </summary>
    public bool EndTransaction()
    {
      lock (LockCommand)
      {
        // Closes the innermost group; with no open transaction, Stack.Pop throws
        // InvalidOperationException. A group with no commands is dropped and false is returned.
        // Otherwise the group goes to the undo stack if it was the outermost, or into its parent
        // group.
        var group = TransactionCommandStack.Pop();
        if (group.Commands.Any())
        {
          if(!TransactionCommandStack.Any())
          {
            UndoCommands.Push(group);
          }
          else
          {
            TransactionCommandStack.Peek().AddCommand(group);
          }
          return true;
        }

      }
      return false;
    }
    #endregion
  }
}
