using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Common;
using WelveMex.PausePlugin.Models;

namespace WelveMex.PausePlugin.ViewModels
{
    /// <summary>
    /// 一時停止DXの編集: the pause type picks the settings view model named by its PauseTypeObject attribute.
    /// </summary>
    public class EditViewModel : EditDialogBaseViewModel<PluginRecord>
    {
        public EditViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/PausePlugin";
        }

        /// <summary>
        /// 停止方法の一覧
        /// </summary>
        public Dictionary<string, PauseTypes> PauseTypeList { get; } = Enum.GetValues(typeof(PauseTypes)).OfType<PauseTypes>()
            .ToDictionary(t => t.GetEnumValueAttribute<PauseTypeObjectAttribute>().Label);

        private PauseTypes _selectedPauseType;
        public PauseTypes SelectedPauseType
        {
            get => _selectedPauseType;
            set => SetProperty(ref _selectedPauseType, value, () => RaisePropertyChanged(nameof(SelectedViewModel)));
        }

        /// <summary>
        /// 選択中の停止方法の設定
        /// </summary>
        public PauseTypeViewModelBase SelectedViewModel => PauseTypeViewModels != null ? PauseTypeViewModels[SelectedPauseType] : null;

        private Dictionary<PauseTypes, PauseTypeViewModelBase> PauseTypeViewModels { get; set; }

        private PluginRecord Record { get; set; }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            if (IsNew == false && Value == null)
            {
                throw new ArgumentNullException();
            }
            Record = IsNew ? new PluginRecord() : (PluginRecord)Value.Clone();
            PauseTypeViewModels = PauseTypeList.Values.ToDictionary(t => t,
                t => (PauseTypeViewModelBase)Activator.CreateInstance(t.GetEnumValueAttribute<PauseTypeObjectAttribute>().ViewModelType, Record));
            SelectedPauseType = Record.PauseType ?? PauseTypes.Fixed;
            RaisePropertyChanged(null);
        }

        protected override PluginRecord Apply()
        {
            foreach (var viewModel in PauseTypeViewModels.Values)
            {
                viewModel.Apply();
            }
            Record.PauseType = SelectedPauseType;
            return Record;
        }
    }
}
