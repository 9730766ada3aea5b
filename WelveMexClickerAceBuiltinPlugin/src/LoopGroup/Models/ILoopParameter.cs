/*
 * Internal contract adding a Prepare step, a Cleanup that returns an OperationResult, and disposal
 * to operate parameters.
 */
using WelveMex.ClickerAce.Plugin;
using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models
{
    interface ILoopParameter : IOperateParameter, IDisposable
    {
        void Prepare();
        OperationResult Cleanup();
    }
}
