/*
 * Tab view model for the directory-files loop kind. It binds the model's directory path,
 * relative-path flag and loop variable name as reactive properties, validates them, and combines
 * their error states into one error value. Relative paths are enabled only while the plan has a
 * base directory and the path does not start with '%'. A command opens a folder browser at the
 * current path and writes the chosen folder back. Every subscription is added to
 * ReactiveDisposable.
 */
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Validator;
using WelveMex.Wpf.Framework.Services.Settings;
using Prism.Events;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System.Linq;
using System.Reactive.Linq;
using System.IO;
using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.ViewModels
{
  public class DirectoryFilesLoopGroupViewModel : TabViewModel
  {
    public DirectoryFilesLoopGroupViewModel(IEventAggregator eventAggregator) : base(eventAggregator)
    {
      UseRelativePath = LDModel.ToReactivePropertySlimAsSynchronized(m => m.UseRelativePath)
        .AddTo(ReactiveDisposable);

      // Repeated equal values are not pushed, and the error on the initial value is ignored, so an
      // empty field is not flagged as soon as the tab opens.
      DirectoryPath = LDModel.ToReactivePropertyAsSynchronized(m => m.DirectoryPath,
          mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe | ReactivePropertyMode.IgnoreInitialValidationError)
        .SetValidateAttribute(() => DirectoryPath)
        .SetValidateNotifyError(v => string.IsNullOrEmpty(v)?
            null : (DirectoryPath.Value.IndexOfAny(Path.GetInvalidPathChars()) is int i && i != -1)?
            "ファイル名に使用できない文字 [" + DirectoryPath.Value.Substring(i, 1) + "] が含まれています。"
          : null)
        .AddTo(ReactiveDisposable);

      EnableUseRelativePath = new IObservable<bool>[] {
          LDModel.BasePlanDirectoryPath.Select(p => !string.IsNullOrEmpty(p)),
          LDModel.ObserveProperty(m => m.DirectoryPath, true).Select(p => p?.StartsWith("%") != true)
        }
        .CombineLatestValuesAreAllTrue()
        .ToReadOnlyReactivePropertySlim()
        .AddTo(ReactiveDisposable);

      FileSelectCommand = new ReactiveCommand()
        .WithSubscribe(FileSelectEvent)
        .AddTo(ReactiveDisposable);

      LoopVariableName = LDModel.ToReactivePropertyAsSynchronized(m => m.DirectoryDataVariableName)
        .SetValidateAttribute(() => LoopVariableName)
        .AddTo(ReactiveDisposable);

      // Only when both error streams are false does the combined value become false; an error on
      // either property makes HasErrors true.
      new IObservable<bool>[] { DirectoryPath.ObserveHasErrors, LoopVariableName.ObserveHasErrors }
        .CombineLatestValuesAreAllFalse()
        .Inverse()
        .Subscribe(UpdateHasErrorValue)
        .AddTo(ReactiveDisposable);
    }

    protected override LoopGroupTypes UseType => LoopGroupTypes.DirectoryFiles;

    [RequiredValidator(ErrorMessage = "必須入力")]
    public ReactiveProperty<string> DirectoryPath { get; }

    public ReactivePropertySlim<bool> UseRelativePath { get; }

    [RequiredValidator(ErrorMessage = "必須入力")]
    [VariableNameValidator]
    public ReactiveProperty<string> LoopVariableName { get; }

    /// <summary>
    /// 基準パスから相対パスで指定できるか
    /// </summary>
    public ReadOnlyReactivePropertySlim<bool> EnableUseRelativePath { get; }

    /// <summary>
    /// ファイル選択ボタンのコマンド
    /// </summary>
    public ReactiveCommand FileSelectCommand { get; }

    public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

    public ReadOnlyReactivePropertySlim<bool> HasVariableCandidate { get; }

    /// <summary>
    /// ファイル選択コマンドの発火
    /// </summary>
    private void FileSelectEvent()
    {
      var path = DirectoryPath.Value;
      if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) {
        // 空だったり存在しないパスだと、ダイアログはデフォルトのパスに開く
        path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      }
      var folderBrowserDialogSettings = new FolderBrowserDialogSettings() {
        Title = "フォルダ選択 - ClickerAce",
        SelectedPath = path,
        ShowNewFolderButton = true
      };
      // The path changes only when the dialog reports success, so cancelling keeps the current
      // value.
      if (CommonDialogService.ShowDialog(folderBrowserDialogSettings)) {
        DirectoryPath.Value = folderBrowserDialogSettings.SelectedPath;
      }
    }
  }
}
