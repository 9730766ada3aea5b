/*
 * Backs the editor tab for a loop that reads a text file row by row. Each input is a reactive
 * property bound two-way to the shared LoopDataModel taken from the base class. Two validation
 * hooks run on entry: the file path is checked for invalid characters, and the encoding text must
 * resolve to a known encoding. The encoding is stored as a nullable code page, where -1 means
 * automatic detection, and is shown to the user by name, so it is converted in both directions.
 * The error states of the path and the variable name are merged and reported to the model for this
 * loop type.
 */
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Validator;
using WelveMex.Wpf.Framework.Services.Settings;
using Prism.Events;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;

using System.Text;

using Reactive.Bindings;
using Reactive.Bindings.Extensions;

using WpfUI = System.Windows;
using UICommands = Prism.Commands;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.ViewModels
{
  public class FileRowLoopGroupViewModel : TabViewModel
  {

    public FileRowLoopGroupViewModel(IEventAggregator eventAggregator)
      : base(eventAggregator)
    {
      this.UseRelativePath = this.LDModel.ToReactivePropertySlimAsSynchronized(m => m.UseRelativePath).AddTo(ReactiveDisposable);

      // IgnoreInitialValidationError keeps an empty path from showing an error as soon as the tab
      // opens. Emptiness is left to the RequiredValidator attribute, so the custom check below
      // returns null for it.
      this.FilePath = this.LDModel.ToReactivePropertyAsSynchronized(m => m.FilePath, mode: ReactivePropertyMode.Default | ReactivePropertyMode.IgnoreInitialValidationError).SetValidateAttribute(() => FilePath).SetValidateNotifyError((v) =>
      {
        if (string.IsNullOrEmpty(v))
          return null;

        var index = this.FilePath.Value.IndexOfAny(Path.GetInvalidPathChars());
        // The message names only the first invalid character found, taken with Substring(index,
        // 1).
        if (index != -1)
          return $"ファイル名に使用できない文字 [{this.FilePath.Value.Substring(index, 1)}] が含まれています。";

        return null;
      }).AddTo(ReactiveDisposable);

      this.FileEncoding = this.LDModel.ToReactivePropertySlimAsSynchronized(m => m.FileEncodingCodePage).AddTo(ReactiveDisposable);
      // Model to view goes through GetEncodingName, and view to model goes through
      // GetEncoding(string). The final true makes text that fails validation stay out of
      // FileEncoding, so a typo never overwrites the stored code page.
      this.SelectedFileEncoding = this.FileEncoding.ToReactivePropertyAsSynchronized(p => p.Value, e => GetEncodingName(e), s => GetEncoding(s), ReactivePropertyMode.Default | ReactivePropertyMode.IgnoreInitialValidationError, true).SetValidateNotifyError(s =>
      {
        // This check calls GetEncoding(string), so validating can also add a newly resolved
        // encoding to EncodingList. Empty text resolves to null and is reported as not found.
        return (GetEncoding(s) != null) ? null : "指定した文字コードが見つかりません。";
      }).AddTo(ReactiveDisposable);
      // Relative paths can be chosen only when a base plan directory is set and the path does not
      // start with '%'. A null path counts as allowed, because p?.StartsWith yields null, which is
      // not true.
      this.EnableUseRelativePath = new IObservable<bool>[]
      {
        this.LDModel.BasePlanDirectoryPath.Select(p => !string.IsNullOrEmpty(p)),
        this.LDModel.ObserveProperty(m => m.FilePath).Select(p => p?.StartsWith("%") != true),
      }.CombineLatestValuesAreAllTrue().ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);


      this.IsIgnoreEmptyLine = this.LDModel.ToReactivePropertySlimAsSynchronized(m => m.IsIgnoreEmptyLine).AddTo(ReactiveDisposable);

      this.FileSelectCommand = new ReactiveCommand().WithSubscribe(FileSelectEvent).AddTo(ReactiveDisposable);

      // Unlike FilePath, this property does not ignore the initial validation error, so an empty
      // name is flagged right away.
      this.LoopVariableName = this.LDModel.ToReactivePropertyAsSynchronized(m => m.RowDataVariableName)
        .SetValidateAttribute(() => LoopVariableName).AddTo(ReactiveDisposable);

      this.EncodingList = this.LDModel.EncodingList.ToReadOnlyReactiveCollection().AddTo(ReactiveDisposable);

      // AllFalse followed by Inverse yields true as soon as either property has errors.
      new IObservable<bool>[]
      {
        FilePath.ObserveHasErrors,
        LoopVariableName.ObserveHasErrors,
      }.CombineLatestValuesAreAllFalse().Inverse().Subscribe(UpdateHasErrorValue).AddTo(ReactiveDisposable);
    }

    protected override LoopGroupTypes UseType => LoopGroupTypes.FileRow;

    [RequiredValidator(ErrorMessage = "必須入力")]
    public ReactiveProperty<string> FilePath { get; }

    public ReactivePropertySlim<bool> UseRelativePath { get; }

    public ReactivePropertySlim<bool> IsIgnoreEmptyLine { get; }

    private ReactivePropertySlim<int?> FileEncoding { get; }

    public ReactiveProperty<string> SelectedFileEncoding { get; }

    [RequiredValidator(ErrorMessage = "必須入力")]
    [VariableNameValidator]
    public ReactiveProperty<string> LoopVariableName { get; }


    public ReadOnlyReactivePropertySlim<bool> EnableUseRelativePath { get; }


    public ReactiveCommand FileSelectCommand { get; }

    public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

    public ReadOnlyReactivePropertySlim<bool> HasVariableCandidate { get; }

    public ReadOnlyReactiveCollection<EncodingHolder> EncodingList { get; }

    private void FileSelectEvent()
    {
      var settings = new OpenFileDialogSettings
      {
        Title = "ファイル選択 - ClickerAce",
        FileName = FilePath.Value,
        Filter = "テキストファイル|*.txt|すべてのファイル|*.*",
        FilterIndex = 1
      };

      // In relative mode the dialog starts in the base plan directory. The name the dialog returns
      // is stored as it is.
      if (UseRelativePath.Value)
      {
        settings.InitialDirectory = LDModel.BasePlanDirectoryPath.Value;
      }


      if (CommonDialogService.ShowDialog(settings))
      {
        this.FilePath.Value = settings.FileName;
      }
    }

    private Encoding GetEncoding(int codePage)
    {
      // -1 stands for automatic detection, which has no single Encoding.
      if (codePage == -1)
        return null;

      // The model's dictionary is checked before the framework lookup. An unknown or unsupported
      // code page throws inside Encoding.GetEncoding and is turned into null.
      if (LDModel.DicEncoding.ContainsKey(codePage))
        return LDModel.DicEncoding[codePage];

      try
      {
        return Encoding.GetEncoding(codePage);
      }
      catch
      {
        return null;
      }
    }

    private string GetEncodingName(int? codePage)
    {
      if (!codePage.HasValue)
        return null;

      // Shows the automatic option under the model's display name, and gives null for a code page
      // that cannot be resolved.
      if (codePage == -1)
        return LDModel.AutoEncodingName;

      return GetEncoding(codePage.Value)?.EncodingName;
    }

    /// <summary>
    /// Tries, in order: the automatic name, which gives -1; an exact name match in EncodingList;
    /// the text parsed as a code page number; and finally the text as an encoding name. Text that
    /// matches nothing makes Encoding.GetEncoding throw, and the method returns null.
    /// </summary>
    private int? GetEncoding(string text)
    {
      if (string.IsNullOrEmpty(text))
        return null;

      if (LDModel.AutoEncodingName.Equals(text))
        return -1;

      var holder = LDModel.EncodingList.FirstOrDefault(e => e.EncodeName.Equals(text));
      // With no matching holder, the code page falls back to -1, which gives null, so the number
      // and name lookups below are tried next.
      var result = GetEncoding(holder?.CodePage ?? -1);

      try
      {
        if (result == null)
        {
          if (int.TryParse(text, out var cp))
          {
            result = Encoding.GetEncoding(cp);
          }
          else
          {
            result = Encoding.GetEncoding(text);
          }
        }

        return result?.CodePage;
      }
      catch
      {
        return null;
      }
      finally
      {
        // The finally block runs after the return value is computed, so an encoding entered by
        // number or name joins the selectable list for later use.
        if (result != null)
        {
          // 該当なしの場合は一覧に追加する
          var hasEncoding = LDModel.EncodingList.Any(e => (e.CodePage ?? -1) == result.CodePage);
          if (!hasEncoding)
          {
            LDModel.EncodingList.Add(new EncodingHolder(result.EncodingName, result.CodePage));
          }
        }
      }
    }
  }
}
