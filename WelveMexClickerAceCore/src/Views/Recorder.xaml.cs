using System;
using System.Collections.Specialized;
using System.Windows.Controls;
using Prism.Common;

namespace WelveMex.ClickerAce.Core.Views
{
    /// <summary>
    /// Hosts the plan tabs (region "PlanRegion").
    /// </summary>
    public partial class Recorder : UserControl
    {
        public Recorder()
        {
            InitializeComponent();
            ((INotifyCollectionChanged)PlanTabs.Items).CollectionChanged += PlanTabs_CollectionChanged;
        }

        /// <summary>
        /// A closed plan's view and view model are disposed, which releases the plan and takes its
        /// commands out of the shared command hubs.
        /// </summary>
        private void PlanTabs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems == null)
                return;

            foreach (var view in e.OldItems)
                MvvmHelpers.ViewAndViewModelAction<IDisposable>(view, d => d.Dispose());
        }
    }
}
