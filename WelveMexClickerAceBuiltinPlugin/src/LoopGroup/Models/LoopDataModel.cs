/*
 * Holds the editing state of a loop group as one shared, lazily created instance: the loop kind
 * (counted, file rows or directory files), the settings of each kind, an error flag per kind and
 * the encodings offered for reading files. Initialize loads a LoopGroupRecord into the properties,
 * the bound editor changes them, and CreateRecord builds a new record from them for the requested
 * kind. File and directory paths can be held relative to the plan file, and the static conversion
 * helpers are also used by the file-row loop at run time. Dispose releases the reactive members
 * and clears the shared instance, so the next access starts fresh.
 */
using Microsoft.Win32;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums;
using WelveMex.ClickerAce.Plugin;
using Prism.Mvvm;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;
using static WelveMex.Common.OsUtils;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models
{
    #region Instance

    internal class LoopDataModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Taken by both the Instance getter and Dispose, so creating and clearing _instance happen
        /// under the same lock.
        /// </summary>
        static object _lock = new object();

        static LoopDataModel _instance;

        /// <summary>
        /// Double-checked creation: the outer null test skips the lock once an instance exists, and
        /// the inner test stops two threads that both saw null from each creating a model.
        /// </summary>
        public static LoopDataModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LoopDataModel();
                        }
                    }
                }

                return _instance;
            }
        }

        #endregion Instance

        #region ReactiveDisposable
        /// <summary>
        /// Collects the reactive properties and the collection made in the constructor, so Dispose
        /// can release them all at once.
        /// </summary>
        CompositeDisposable ReactiveDisposable { get; } = new CompositeDisposable();
        #endregion ReactiveDisposable
        #region HasErrorValues

        /// <summary>
        /// Error flag per loop kind, filled by UpdateHasErrorValue; a kind with no entry counts as
        /// free of errors.
        /// </summary>
        public Dictionary<LoopGroupTypes, bool> HasErrorValues { get; } = new Dictionary<LoopGroupTypes, bool>();

        #endregion HasErrorValues
        #region SelectedLoopType

        private LoopGroupTypes _selectedLoopType;

        public LoopGroupTypes SelectedLoopType
        {
            get { return _selectedLoopType; }
            set
            {
                // HasErrors depends on the selected kind, so its change is announced whenever the
                // kind changes; SetProperty runs this callback only when the value actually
                // differs.
                SetProperty(ref _selectedLoopType, value, () =>
                {
                    RaisePropertyChanged(nameof(HasErrors));
                });
            }
        }

        #endregion SelectedLoopType
        #region IsNew

        private bool _isNew;

        public bool IsNew
        {
            get { return _isNew; }
            set { SetProperty(ref _isNew, value); }
        }

        #endregion IsNew
        #region HasErrors

        public bool HasErrors
        {
            get
            {
                // Reads only the flag of the selected kind; for example, an error recorded for
                // FileRow does not show while Count is selected.
                return HasErrorValues.ContainsKey(SelectedLoopType) ? HasErrorValues[SelectedLoopType] : false;
            }
        }

        #endregion HasErrors
        #region VariableParameters
        public ReactivePropertySlim<IVariableParameter[]> VariableParameters { get; }
        #endregion VariableParameters
        #region BasePlanDirectoryPath
        public ReactivePropertySlim<string> BasePlanDirectoryPath { get; }
        #endregion BasePlanDirectoryPath
        #region EncodingList
        public string AutoEncodingName { get; } = "<自動判定>";

        /// <summary>
        /// Maps each default encoding's code page to the encoding; the constructor replaces this
        /// initial empty dictionary.
        /// </summary>
        public Dictionary<int?, Encoding> DicEncoding = new Dictionary<int?, Encoding>();

        /// <summary>
        /// ToDictionary in the constructor throws on a repeated key, so every entry here needs its
        /// own code page.
        /// </summary>
        private static List<Encoding> DefaultEncodings { get; } = new List<Encoding>()
        {
            Encoding.GetEncoding("shift_jis"),
            Encoding.GetEncoding("euc-jp"),
            Encoding.GetEncoding("iso-2022-jp"),
            Encoding.Unicode,
            Encoding.BigEndianUnicode,
            Encoding.UTF8,
            Encoding.UTF7
        };

        /// <summary>
        /// Choices for the file encoding: the automatic entry with code page -1 first, then the
        /// defaults, plus any code page that a loaded record brings.
        /// </summary>
        public ReactiveCollection<EncodingHolder> EncodingList { get; }
        #endregion EncodingList

        #region SelectedLoopCountType

        private LoopTypes _selectedLoopCountType;

        public LoopTypes SelectedLoopCountType
        {
            get { return _selectedLoopCountType; }
            set { SetProperty(ref _selectedLoopCountType, value); }
        }

        #endregion SelectedLoopCountType
        #region LoopCount

        /// <summary>
        /// Kept as text so the bound input can hold anything; CreateRecord parses it and returns
        /// null when it is not an integer.
        /// </summary>
        private string _loopCount = "5";

        public string LoopCount
        {
            get { return _loopCount; }
            set { SetProperty(ref _loopCount, value); }
        }

        #endregion LoopCount
        #region LoopVariableName

        private string _loopVariableName;

        public string LoopVariableName
        {
            get { return _loopVariableName; }
            set { SetProperty(ref _loopVariableName, value); }
        }

        #endregion LoopVariableName
        #region IsEnableLoopVariable

        private bool _isEnableLoopVariable;

        public bool IsEnableLoopVariable
        {
            get { return _isEnableLoopVariable; }
            set { SetProperty(ref _isEnableLoopVariable, value); }
        }

        #endregion IsEnableLoopVariable
        #region LoopCountVariableName
        /// <summary>
        /// Default name, restored by Initialize on every call.
        /// </summary>
        private string _loopCountVariableName = "ループカウンタ";

        public string LoopCountVariableName
        {
            get { return _loopCountVariableName; }
            set { SetProperty(ref _loopCountVariableName, value); }
        }
        #endregion
        #region WaitTime

        private TimeSpan _waitTime;

        public TimeSpan WaitTime
        {
            get { return _waitTime; }
            set { SetProperty(ref _waitTime, value); }
        }

        #endregion WaitTime
        #region FilePath

        private string _filePath;
        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                // Rooted input is turned relative to the plan file while relative mode is on, and
                // a relative value is stored unchanged. DirectoryPath has no such step and is
                // converted only when the mode flag changes.
                if (UseRelativePath && System.IO.Path.IsPathRooted(value))
                {
                    value = GetRelativePath(value);
                }

                SetProperty(ref _filePath, value);
            }
        }

        #endregion FilePath

        #region UseRelativePath

        private bool _useRelativePath;

        public bool UseRelativePath
        {
            get { return _useRelativePath; }
            set
            {
                SetProperty(
                    ref _useRelativePath,
                    value,
                    () =>
                    {
                        // Runs only when the flag actually changes. Turning it on rewrites rooted
                        // paths relative to the plan file; turning it off resolves both paths
                        // against the plan file, and already absolute or empty paths are left as
                        // they are.
                        if (UseRelativePath)
                        {
                            if (System.IO.Path.IsPathRooted(FilePath))
                            {
                                FilePath = GetRelativePath(FilePath);
                            }
                            if (System.IO.Path.IsPathRooted(DirectoryPath))
                            {
                                DirectoryPath = GetRelativePath(DirectoryPath);
                            }
                        }
                        else
                        {
                            FilePath = GetAbsolutePath(FilePath);
                            DirectoryPath = GetAbsolutePath(DirectoryPath);
                        }
                    });
            }
        }

        #endregion UseRelativePath
        #region FileEncodingCodePage

        /// <summary>
        /// -1 stands for automatic detection and matches the first EncodingList entry; CreateRecord
        /// throws if this is null.
        /// </summary>
        private int? _fileEncodingCodePage = -1;

        public int? FileEncodingCodePage
        {
            get { return _fileEncodingCodePage; }
            set { SetProperty(ref _fileEncodingCodePage, value); }
        }

        #endregion FileEncodingCodePage
        #region IsIgnoreEmptyLine

        private bool _isIgnoreEmptyLine;

        public bool IsIgnoreEmptyLine
        {
            get { return _isIgnoreEmptyLine; }
            set { SetProperty(ref _isIgnoreEmptyLine, value); }
        }

        #endregion IsIgnoreEmptyLine

        #region RowDataVariableName

        private string _rowDataVariableName = "読み込み行";

        public string RowDataVariableName
        {
            get { return _rowDataVariableName; }
            set { SetProperty(ref _rowDataVariableName, value); }
        }

        #endregion RowDataVariableName
        #region DirectoryPath

        private string _directoryPath;

        public string DirectoryPath
        {
            get { return _directoryPath; }
            set { SetProperty(ref _directoryPath, value); }
        }

        #endregion DirectoryPath
        #region DirectoryDataVariableName

        private string _directoryDataVariableName = "読み込みファイル名";

        public string DirectoryDataVariableName
        {
            get { return _directoryDataVariableName; }
            set { SetProperty(ref _directoryDataVariableName, value); }
        }

        #endregion DirectoryDataVariableName

        #region Disposed
        public event EventHandler<EventArgs> Disposed;
        #endregion Disposed

        #region public void Dispose()

        /// <summary>
        /// Under the shared lock, this releases the reactive members, drops the shared instance so
        /// that Instance creates a new model on the next access, and then notifies subscribers.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                ReactiveDisposable.Dispose();
                _instance = null;
                Disposed?.Invoke(this, new EventArgs());
            }
        }

        #endregion public void Dispose()

        #region Constructor

        /// <summary>
        /// Private so that models come only from Instance. Every reactive member is added to
        /// ReactiveDisposable, so they are all released together in Dispose.
        /// </summary>
        private LoopDataModel()
        {
            VariableParameters = new ReactivePropertySlim<IVariableParameter[]>().AddTo(ReactiveDisposable);
            BasePlanDirectoryPath = new ReactivePropertySlim<string>().AddTo(ReactiveDisposable);

            DicEncoding = DefaultEncodings.ToDictionary(e => (int?)e.CodePage);
            EncodingList = new ReactiveCollection<EncodingHolder>().AddTo(ReactiveDisposable);
            // The automatic entry is added first, so it comes first in EncodingList; its code page
            // -1 is the value stored for automatic detection.
            EncodingList.Add(new EncodingHolder(AutoEncodingName, -1));
            DefaultEncodings.ForEach(e => EncodingList.Add(new EncodingHolder(e.EncodingName, e.CodePage)));
        }

        #endregion Constructor

        #region Define Method

        #region Initialize

        /// <summary>
        /// Loads a record into the properties for editing. editingPlanFilePath becomes the base for
        /// all relative-path conversions, so it is set before any path. For a new group only the
        /// kind is set, to Count, and other properties keep what the shared instance last held. For
        /// an existing record only the settings of its own kind are copied, and an unknown kind
        /// throws NotSupportedException.
        /// </summary>
        public void Initialize(LoopGroupRecord record, string editingPlanFilePath)
        {
            BasePlanDirectoryPath.Value = editingPlanFilePath;

            // Reset first, so a record without a counter variable falls back to the default name.
            LoopCountVariableName = "ループカウンタ";
            if (IsNew)
            {
                SelectedLoopType = LoopGroupTypes.Count;
            }
            else
            {
                SelectedLoopType = record.LoopGroupType;
                WaitTime = record.WaitTime;

                switch (SelectedLoopType)
                {
                    case LoopGroupTypes.Count:
                        SelectedLoopCountType = record.VarLoopCount.LoopType;
                        switch (SelectedLoopCountType)
                        {
                            case LoopTypes.Constants:
                                LoopCount = ConvertNull(record.VarLoopCount?.Value ?? 0);
                                break;
                            case LoopTypes.Variable:
                                LoopVariableName = record.VarLoopCount.Name;
                                break;
                        }
                        // The counter variable counts as enabled only when the record names it;
                        // for example, a null or empty name leaves it off.
                        IsEnableLoopVariable = !string.IsNullOrEmpty(record.GetLoopCountVariable?.Name) ? true : false;
                        LoopCountVariableName = record.GetLoopCountVariable?.Name ?? "ループカウンタ";
                        break;

                    case LoopGroupTypes.FileRow:
                        // The path is set before the flag: if the flag then changes, its callback
                        // converts the loaded path to the form the flag calls for.
                        FilePath = record.FilePath;
                        UseRelativePath = record.UseRelativePath;
                        IsIgnoreEmptyLine = record.IsIgnoreEmptyLine;
                        try
                        {
                            // A code page not already listed is added so that the record's choice
                            // can be shown; -1 is the automatic entry and is always present. If
                            // GetEncoding rejects the code page, the error is ignored and the
                            // value is still selected below.
                            if (record.FileEncodingCodePage != -1 && !EncodingList.Any(e => e.CodePage == record.FileEncodingCodePage))
                            {
                                var enc = Encoding.GetEncoding(record.FileEncodingCodePage);
                                EncodingList.Add(new EncodingHolder(enc.EncodingName, enc.CodePage));
                            }
                        }
                        catch
                        {

                        }
                        FileEncodingCodePage = record.FileEncodingCodePage;
                        RowDataVariableName = record.RowDataVariable?.Name;
                        break;

                    case LoopGroupTypes.DirectoryFiles:
                        DirectoryPath = record.DirectoryPath;
                        UseRelativePath = record.UseRelativePath;
                        DirectoryDataVariableName = record.DirectoryDataVariable?.Name;
                        break;

                    default:
                        throw new NotSupportedException($"{record.LoopGroupType}");
                }
            }
        }

        #endregion Initialize

        #region CreateRecord

        /// <summary>
        /// Builds a record from the current properties for the given kind. The wait time is copied
        /// for every kind, and otherwise only that kind's own settings. Returns null when a
        /// constant loop count is not an integer: "5" gives a count of 5, while "5a" gives null.
        /// Throws when the file encoding is null or the kind is unsupported.
        /// </summary>
        public LoopGroupRecord CreateRecord(LoopGroupTypes loopGroupType)
        {
            var record = new LoopGroupRecord() { LoopGroupType = loopGroupType, WaitTime = WaitTime };

            switch (loopGroupType)
            {
                case LoopGroupTypes.Count:
                    switch (SelectedLoopCountType)
                    {
                        case LoopTypes.Constants:
                            if (int.TryParse(LoopCount, out var val))
                            {
                                record.VarLoopCount = new LoopCountParameter(val);
                            }
                            else
                            {
                                return null;
                            }
                            break;

                        case LoopTypes.Variable:
                            record.VarLoopCount = new LoopCountParameter(LoopVariableName);
                            break;
                    }
                    record.VarLoopCount.LoopType = SelectedLoopCountType;
                    // The counter variable is written only when it is enabled; otherwise the
                    // record carries null.
                    record.GetLoopCountVariable = IsEnableLoopVariable ? new VariableParameter(LoopCountVariableName) : null;
                    break;

                case LoopGroupTypes.FileRow:
                    {
                        record.FilePath = FilePath;
                        record.UseRelativePath = UseRelativePath;
                        record.IsIgnoreEmptyLine = IsIgnoreEmptyLine;
                        record.FileEncodingCodePage = FileEncodingCodePage ?? throw new Exception();
                        record.RowDataVariable = new VariableParameter(RowDataVariableName);
                    }
                    break;

                case LoopGroupTypes.DirectoryFiles:
                    record.DirectoryPath = DirectoryPath;
                    record.UseRelativePath = UseRelativePath;
                    record.DirectoryDataVariable = new VariableParameter(DirectoryDataVariableName);
                    break;

                default:
                    throw new NotSupportedException($"{loopGroupType.GetType().Name}");
            }

            return record;
        }

        #endregion CreateRecord

        #region UpdateHasErrorValue

        /// <summary>
        /// Stores the flag for one kind and always announces HasErrors, because the flag may belong
        /// to the selected kind.
        /// </summary>
        public void UpdateHasErrorValue(LoopGroupTypes loopType, bool hasError)
        {
            HasErrorValues[loopType] = hasError;
            RaisePropertyChanged(nameof(HasErrors));
        }

        #endregion UpdateHasErrorValue

        #region static Method

        #region 相対パス<=>絶対パス変換
        /// <summary>
        /// The instance wrappers use the current mode flag and the plan path as the base.
        /// </summary>
        private string GetRelativePath(string value)
        {
            return GetRelativePath(value, UseRelativePath, BasePlanDirectoryPath.Value);
        }

        private string GetAbsolutePath(string value)
        {
            return GetAbsolutePath(value, BasePlanDirectoryPath.Value);
        }

        /// <summary>
        /// Returns value unchanged when it is null or relative mode is off. Otherwise value and
        /// base must both be absolute paths, because the Uri constructor throws on anything else.
        /// The relative URI starts from the base file's directory: base C:\plans\a.plan and value
        /// C:\plans\data\x.txt give data/x.txt, which is returned as data\x.txt.
        /// </summary>
        internal static string GetRelativePath(string value, bool useRelativePath, string basePalnDirectoryPath)
        {
            if (value == null || !useRelativePath)
            {
                return value;
            }

            var fileUri = new Uri(value);
            var basePathUri = new Uri(basePalnDirectoryPath);
            // Unescaping restores characters such as spaces that the URI form encoded as %20. A file
            // on another host (a network share) has no relative form and is kept as given.
            var relativeUri = basePathUri.MakeRelativeUri(fileUri);
            return relativeUri.IsAbsoluteUri ? value : Uri.UnescapeDataString(relativeUri.ToString().Replace('/', '\\'));
        }

        /// <summary>
        /// Resolves a relative value against the directory of the base file: value data\x.txt with
        /// base C:\plans\a.plan gives C:\plans\data\x.txt, and values that step up with ..\ resolve
        /// the same way.
        /// </summary>
        internal static string GetAbsolutePath(string value, string basePalnDirectoryPath)
        {
            // Without a base the path cannot be resolved, so it is returned as is; an empty path
            // also stays, as against the base it would name the plan file itself.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(basePalnDirectoryPath))
            {
                return value;
            }
            // A value that already parses as an absolute URI, such as a rooted drive path, needs
            // no resolving.
            if (Uri.TryCreate(value, UriKind.Absolute, out _))
            {
                return value;
            }

            var fileUri = new Uri(new Uri(basePalnDirectoryPath), value);
            return fileUri.LocalPath;
        }

        #endregion

        #endregion static Method

        #endregion Define Method
    }
}
