/*
 * Header and footer entries that stand for a group in the flow without being operations of their
 * own. They pass Plugin, RecordData and IsDisabled through to the owning group, report CanPlay and
 * HasChanged as false, and build their title by formatting the owner's title. Each listens to the
 * owner's PropertyChanged and re-raises FlowTitle or IsDisabled, so views bound to the section
 * update when the owner changes.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using Prism.Services.Dialogs;
using System;


namespace WelveMex.ClickerAce.Library.Operations
{
    public abstract class OperateGroupSectionInfo : OperateInfo
    {
        protected abstract string TitleFormat { get; }
        protected abstract string TitleFormatPropertyName { get; }

        /// <summary>
        /// owner?.Plan lets a null owner get past the base call and into the body, where it is
        /// rejected with ArgumentNullException.
        /// </summary>
        protected OperateGroupSectionInfo(OperateGroupInfo owner) : base(owner?.Plan, owner, null)
        {
            Owner = owner ?? throw new ArgumentNullException();
            Owner.PropertyChanged += Owner_PropertyChanged;
        }

        /// <summary>
        /// For example, a format "{0} start" with owner title "Login" gives "Login start".
        /// </summary>
        public override string FlowTitle { get { return string.Format(TitleFormat, Owner.FlowTitle); } }

        public override bool HasChanged => false;

        private void Owner_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(FlowTitle)) || e.PropertyName.Equals(TitleFormatPropertyName))
            {
                RaisePropertyChanged(nameof(FlowTitle));
            }
            else if(e.PropertyName.Equals(nameof(IsDisabled)))
            {
                RaisePropertyChanged(nameof(IsDisabled));
            }
        }

        public override IPlugin Plugin { get { return Owner?.Plugin; } }

        public override IPluginRecord RecordData { get { return Owner?.RecordData; } internal set { if (Owner != null) Owner.RecordData = value; } }

        public override bool CanPlay => false;

        public override bool IsDisabled 
        {
            get { return Owner?.IsDisabled ?? false; } 
            set { if (Owner != null) Owner.IsDisabled = value; } 
        }
    }

    public class OperateGroupHeaderInfo : OperateGroupSectionInfo
    {
        internal OperateGroupHeaderInfo(OperateGroupInfo owner) : base(owner) { }

        protected override string TitleFormat => Owner.StartTitleFormat;

        protected override string TitleFormatPropertyName => nameof(OperateGroupInfo.StartTitleFormat);

        public override int Order => Owner.Order;
    }

    public class OperateGroupFooterInfo : OperateGroupSectionInfo
    {
        internal OperateGroupFooterInfo(OperateGroupInfo owner) : base(owner) { }

        protected override string TitleFormat => Owner.EndTitleFormat;

        protected override string TitleFormatPropertyName => nameof(OperateGroupInfo.EndTitleFormat);

        /// <summary>
        /// The footer sorts one place after the group's last child: owner Order 10 and last child
        /// Order 14 give 15, and a group with no children gives 11.
        /// </summary>
        public override int Order => (Owner.LastChild?.Order ?? Owner.Order) + 1;
    }
}
