/*
 * Runs a loop a fixed or unlimited number of times. The count is taken from a constant or from a
 * named variable when the operator is built. Prepare keeps an optional 1-based pass counter in a
 * variable. Cleanup decrements the remaining count and chooses between another pass (GotoReport)
 * and moving on (NextStep).
 */
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums;
using WelveMex.ClickerAce.Builtin.Plugin.Exceptions;
using WelveMex.ClickerAce.Plugin;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models
{
    internal class LoopCountOperater : AbstractLoopParameter
    {
        public LoopCountOperater( IOperateParameter baseParameter ) : base( baseParameter )
        {
            // Stays null for the default case and for variables holding null, so the parse below
            // rejects both.
            string sLoopCount = null;
            switch( LoopRecord.VarLoopCount.LoopType )
            {
                case LoopTypes.Constants:
                    sLoopCount = LoopRecord.VarLoopCount.Value?.ToString();
                    break;
                case LoopTypes.Variable:
                    if( baseParameter.VariableParameters.ContainsKey( LoopRecord.VarLoopCount.Name ) )
                    {
                        sLoopCount = baseParameter.VariableParameters[ LoopRecord.VarLoopCount.Name ]?.ToString();
                    }
                    else
                    {
                        // A variable-based count must name an existing variable.
                        throw new BuiltinPluginException( (int)OperateErrors.VariableNameWasNotFound, LoopRecord.VarLoopCount.Name );
                    }
                    break;
                case LoopTypes.Unlimited:
                    IsUnlimited = true;
                    break;
                default:
                    break;
            }

            if( !IsUnlimited )
            {
                // Parsing also rejects non-integers and values outside int range, e.g. "3.5".
                if( !int.TryParse( sLoopCount, out int loopCount ) )
                {
                    throw new BuiltinPluginException( (int)OperateErrors.NumberFormatException );
                }
                LoopCount = loopCount;
            }
        }

        public override void Prepare()
        {
            // The counter starts at 1 when its variable is absent and increments on each later
            // pass. A non-numeric existing value aborts the loop.
            if( !string.IsNullOrEmpty( LoopRecord.GetLoopCountVariable?.Name ) )
            {
                if( !VariableParameters.ContainsKey( LoopRecord.GetLoopCountVariable.Name ) )
                {
                    VariableParameters[ LoopRecord.GetLoopCountVariable.Name ] = 1;
                }
                else
                {
                    if( !int.TryParse( VariableParameters[ LoopRecord.GetLoopCountVariable.Name ]?.ToString(), out int count ) )
                    {
                        throw new System.Exception( "ループ回数に数値以外が登録されています" );
                    }

                    VariableParameters[ LoopRecord.GetLoopCountVariable.Name ] = ++count;
                }
            }
        }

        /// <summary>
        /// With LoopCount 3, successive Cleanups leave 2 and 1 (GotoReport) and then 0 (NextStep),
        /// giving three passes. A count of 0 or below also ends after the first Cleanup.
        /// </summary>
        public override OperationResult Cleanup()
        {
            if( !IsUnlimited )
            {
                LoopCount--;
            }

            if( CanNext )
            {
                return OperationResult.GotoReport;
            }

            return OperationResult.NextStep;
        }

        public override bool CanNext => IsUnlimited || LoopCount > 0;
        public int LoopCount { get;  set; } = 0;
        public bool IsUnlimited { get;  set; } = false;
    }
}
