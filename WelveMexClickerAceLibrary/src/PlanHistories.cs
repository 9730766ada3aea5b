/*
 * Keeps one command history per OperationPlan in a static cache. An entry is created on the first
 * request and removed on dispose. Recording is off by default. TransactionCommand switches it on
 * for the span of one transaction and restores the previous setting when disposed, so edits are
 * meant to be wrapped in a using block.
 */
using WelveMex.Common.CommandHistories;
using WelveMex.ClickerAce.Library.Operations;
using System;
using System.Collections.Generic;

namespace WelveMex.ClickerAce.Library
{
    /// <summary>
    /// 操作したプランに基づいた履歴
    /// </summary>
    public class PlanHistories : CommandManager, IDisposable
    {
        private static Dictionary<OperationPlan, PlanHistories> CacheInstance { get; } = new();

        public static PlanHistories GetInstance(OperationPlan plan)
        {
            if (plan is null)
            {
                return null;
            }

            // Checks again inside the lock so two callers racing on the same plan add only one
            // entry.
            if (!CacheInstance.ContainsKey(plan))
            {
                lock (CacheInstance)
                {
                    if (!CacheInstance.ContainsKey(plan))
                    {
                        CacheInstance.Add(plan, new PlanHistories(plan));
                    }
                }
            }
            return CacheInstance[plan];
        }
        public override void Dispose()
        {
            lock (CacheInstance)
            {
                if (CacheInstance.ContainsKey(this.Plan))
                {
                    CacheInstance.Remove(this.Plan);
                }
            }
            base.Dispose();
        }
        private PlanHistories(OperationPlan plan)
        {
            // Stays off until a TransactionCommand turns it on.
            base.CanRecord = false;
            this.Plan = plan;
        }

        public OperationPlan Plan { get; }

        public TransactionCommand CreateTransaction => new TransactionCommand(this.Plan);
    }

    public class TransactionCommand : IDisposable
    {
        public TransactionCommand(OperationPlan plan)
        {
            this.Instance = PlanHistories.GetInstance(plan);
            // The prior value is kept so nesting unwinds correctly: an outer transaction saves
            // false, an inner one saves true, and only the outer Dispose switches recording off
            // again.
            this.CanRecord = this.Instance.CanRecord;
            this.Instance.CanRecord = true;
            this.Instance.BeginTransaction();
        }

        public void Dispose()
        {
            this.Instance.EndTransaction();
            this.Instance.CanRecord = this.CanRecord;
        }

        public PlanHistories Instance { get; }
        public bool CanRecord { get; }
    }
}
