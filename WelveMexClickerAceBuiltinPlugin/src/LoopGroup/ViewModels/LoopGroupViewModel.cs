/*
 * Edits the count-loop settings by binding reactive properties two-way to LDModel's fields. Each
 * property has validators, and some of them depend on other properties. Subscriptions re-run those
 * validators when a dependency changes. A combined stream reduces all errors and required-field
 * checks to one flag passed to UpdateHasErrorValue.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.PubSubEvents;
using Prism.Events;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using System.Text.RegularExpressions;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.ViewModels
{
    public class LoopGroupViewModel : TabViewModel
    {
        /// <summary>
        /// Accepts an empty string or up to five digits, e.g. "12345" but not "123456".
        /// </summary>
        public Regex LoopCountLimitRegex { get; } = new Regex( "^\\d{0,5}$" );

        public LoopGroupViewModel( IEventAggregator eventAggregator ) : base( eventAggregator )
        {
            LoopType = LDModel
                .ToReactivePropertySlimAsSynchronized( m => m.SelectedLoopCountType )
                .AddTo( ReactiveDisposable );

            LoopCount = LDModel
                .ToReactivePropertyAsSynchronized( m => m.LoopCount )
                .SetValidateNotifyError( ValidateLoopCount )
                .AddTo( ReactiveDisposable );

            // Combines the VariableNameValidator attribute check with the type-dependent required
            // check.
            LoopVariable = LDModel
                .ToReactivePropertyAsSynchronized( m => m.LoopVariableName )
                .SetValidateAttribute( () => LoopVariable )
                .SetValidateNotifyError( ValidateLoopVariable )
                .AddTo( ReactiveDisposable );

            IsEnableLoopVariable = LDModel
                .ToReactivePropertySlimAsSynchronized( m => m.IsEnableLoopVariable )
                .AddTo( ReactiveDisposable );

            LoopCountVariableName = LDModel
                .ToReactivePropertyAsSynchronized( m => m.LoopCountVariableName )
                .SetValidateAttribute( () => LoopCountVariableName )
                .SetValidateNotifyError( ValidateLoopCountVariableName )
                .AddTo( ReactiveDisposable );

            VariableCandidateList = LDModel.VariableParameters
                .ToReadOnlyReactivePropertySlim()
                .AddTo( ReactiveDisposable );

            // ValidateLoopCount and ValidateLoopVariable read LoopType, so both must be re-checked
            // whenever the loop type changes.
            LoopType
                .Subscribe( _ =>
                {
                    LoopCount.ForceValidate();
                    LoopVariable.ForceValidate();
                } )
                .AddTo( ReactiveDisposable );

            // ValidateLoopCountVariableName depends on this flag, so it is re-checked on each
            // toggle.
            IsEnableLoopVariable
                .Subscribe( _ => LoopCountVariableName.ForceValidate() )
                .AddTo( ReactiveDisposable );

            // Three streams meaning "has a problem" are combined: two error flags and the inverted
            // "fields complete" check. CombineLatestValuesAreAllFalse is true only when none has a
            // problem, and the final Inverse turns that into a has-error flag. For example,
            // Constants with an empty count makes the flag true.
            new[] {
                LoopCount.ObserveHasErrors,
                LoopCountVariableName.ObserveHasErrors,
                new[]{
                        LoopType.ToUnit(),
                        LoopCount.ToUnit(),
                        LoopVariable.ToUnit()
                }.CombineLatest( _ =>
                    {
                        // Constants needs a valid, non-empty count. Variable needs a valid,
                        // non-empty variable name. Unlimited needs neither.
                        return LoopType.Value switch
                        {
                            LoopTypes.Constants => !LoopCount.HasErrors && !string.Empty.Equals( LoopCount.Value ),
                            LoopTypes.Variable  => !LoopVariable.HasErrors && !string.IsNullOrEmpty( LoopVariable.Value ),
                            _                   => true,
                        };
                    }
                ).Inverse()
            }
            .CombineLatestValuesAreAllFalse()
            .Inverse()
            .Subscribe( UpdateHasErrorValue )
            .AddTo( ReactiveDisposable );
        }

        protected override LoopGroupTypes UseType => LoopGroupTypes.Count;

        public ReactivePropertySlim<LoopTypes> LoopType { get; }
        public ReactiveProperty<string> LoopCount { get; }

        [VariableNameValidator]
        public ReactiveProperty<string> LoopVariable { get; }
        public ReactivePropertySlim<bool> IsEnableLoopVariable { get; }

        [VariableNameValidator]
        public ReactiveProperty<string> LoopCountVariableName { get; }

        public ReadOnlyReactivePropertySlim<IVariableParameter[]> VariableCandidateList { get; }

        /// <summary>
        /// An empty value is an error only for the Constants type. Any non-empty value must parse
        /// as an int, so "12a" is rejected.
        /// </summary>
        private string ValidateLoopCount( string value )
        {
            if( string.IsNullOrEmpty( value ) )
            {
                if( LoopType.Value == LoopTypes.Constants )
                {
                    return "必須入力";
                }
            }
            else if( !int.TryParse( value, out _ ) )
            {
                return "数値を入力して下さい。";
            }
            return null;
        }
        private string ValidateLoopVariable( string name )
        {
            if( LoopType.Value == LoopTypes.Variable && string.IsNullOrEmpty( name ) )
            {
                return "必須入力";
            }
            return null;
        }

        /// <summary>
        /// A counter variable name is required only while the counter option is enabled.
        /// </summary>
        private string ValidateLoopCountVariableName( string value )
        {
            if( IsEnableLoopVariable.Value && string.IsNullOrEmpty( value ) )
            {
                return "必須入力";
            }

            return null;
        }
    }
}
