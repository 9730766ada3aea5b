/*
 * Tracks which of two selection surfaces, a flow and a list, is active, and publishes the selected
 * operations of that surface as SelectedItems. A selected flow item is also forwarded to its
 * plan's manager. Every property and subscription goes into ReactiveDisposer, so Dispose tears
 * them all down together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.Common;
using Prism.Mvvm;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.ClickerAce.Core.Models.Operations
{
  public class OperationPlanState : BindableBase,IDisposable
  {
        public OperationPlanState()
        {
            ReactiveDisposer = new CompositeDisposable();
            IsFlowActive = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposer);
            IsListActive = new ReactivePropertySlim<bool>().AddTo(ReactiveDisposer);

            // Each flag clears the other when it turns true. Turning one false leaves the other
            // unchanged, so both can be false but never both true. Example: setting IsListActive
            // true gives IsFlowActive = !true && true = false.
            IsFlowActive.Subscribe(b => IsListActive.Value = !b && IsListActive.Value).AddTo(ReactiveDisposer);
            IsListActive.Subscribe(b => IsFlowActive.Value = !b && IsFlowActive.Value).AddTo(ReactiveDisposer);
            SelectedFlowItem = new ReactivePropertySlim<OperateInfo>().AddTo(ReactiveDisposer);
            SelectedFlowItems = new ReactivePropertySlim<ObservableCollection<object>>(new ObservableCollection<object>()).AddTo(ReactiveDisposer);
            SelectedListItems = new ReactivePropertySlim<ObservableCollection<object>>(new ObservableCollection<object>()).AddTo(ReactiveDisposer);

            SelectedFlowItem.Subscribe(s =>
            {
                // A null selection returns early, so clearing the flow selection never reaches the
                // plan manager.
                if (s == null)
                {
                    return;
                }
                PlanManagers.GetInstance(s.Plan, true).SelectedItem.Value = SelectedFlowItem.Value;
            }).AddTo(ReactiveDisposer);

            // Each stream fires when its flag or its collection changes. It yields null while its
            // surface is inactive, and otherwise the OperateInfo items, dropping other types. Only
            // the collections held at construction are watched; a collection assigned to Value
            // later is read but not observed.
            SelectedItems = new[]
                {
                    IsFlowActive
                        .ToUnit()
                        .Merge(SelectedFlowItems.Value.ToCollectionChanged().ToUnit())
                        .Select(_ =>
                        {
                            if (IsFlowActive.Value == false)
                            {
                                return null;
                            }
                            return SelectedFlowItems.Value.OfType<OperateInfo>().ToList();
                        }),
                    IsListActive
                        .ToUnit()
                        .Merge(SelectedListItems.Value.ToCollectionChanged().ToUnit())
                        .Select(_ =>
                        {
                            if (IsListActive.Value == false)
                            {
                                return null;
                            }
                            return SelectedListItems.Value.OfType<OperateInfo>().ToList();
                        }),
                }
                .CombineLatest(l => l.SingleOrDefault(a => a != null))
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);
        }

        /// <summary>
        /// Resolved through the singleton on every access rather than cached.
        /// </summary>
        private PlanManagers PlanManagers => OsSingleton<PlanManagers>.Instance;

        public CompositeDisposable ReactiveDisposer { get; }


        public ReactivePropertySlim<bool> IsFlowActive { get; private set; }

        public ReactivePropertySlim<bool> IsListActive { get; private set; }


        public ReactivePropertySlim<OperateInfo> SelectedFlowItem { get; private set; }

        public ReactivePropertySlim<ObservableCollection<object>> SelectedFlowItems { get; private set; }

        public ReactivePropertySlim<ObservableCollection<object>> SelectedListItems { get; private set; }

        public ReadOnlyReactivePropertySlim<List<OperateInfo>> SelectedItems { get; private set; }

        public void Dispose()
        {
          ReactiveDisposer?.Dispose();
        }
    }
}
