/*
 * Describes one connection between two operations and the side of each where its connector
 * attaches. Source, Target, Type, FailureLevel and ViewDistance can be set and raise change
 * notification through SetProperty. The two orientations have private setters and are written only
 * by the callback on Type, so choosing a connection type is how a caller sets where the line
 * leaves the source and enters the target.
 */
using WelveMex.ClickerAce.Library.Commons;
using System;

namespace WelveMex.ClickerAce.Library.Operations
{
    public class ConnectionData : ModelBase
    {
        /// <summary>
        /// Instances are built only inside this assembly. Type goes through its property setter, so
        /// the orientations are derived from it here rather than passed in.
        /// </summary>
        internal ConnectionData(OperateInfo source, OperateInfo target, ConnectionType type)
        {
            Source = source;
            Target = target;
            Type = type;
        }

        #region Source

        private OperateInfo _source;

        public OperateInfo Source
        {
            get { return _source; }
            set { SetProperty(ref _source, value); }
        }

        #endregion // Source

        #region Target

        private OperateInfo _target;

        public OperateInfo Target
        {
            get { return _target; }
            set { SetProperty(ref _target, value); }
        }

        #endregion // Target

        #region SourceOrientation

        private ConnectorOrientation _sourceOrientation;

        public ConnectorOrientation SourceOrientation
        {
            get { return _sourceOrientation; }
            private set { SetProperty(ref _sourceOrientation, value); }
        }

        #endregion // SourceOrientation

        #region TargetOrientation

        private ConnectorOrientation _targetOrientation;

        public ConnectorOrientation TargetOrientation
        {
            get { return _targetOrientation; }
            private set { SetProperty(ref _targetOrientation, value); }
        }

        #endregion // TargetOrientation

        #region Type

        private ConnectionType _type;

        public ConnectionType Type
        {
            get { return _type; }
            set
            {
                // The callback switches on the field _type, not on value, so it relies on
                // SetProperty having stored the new type before invoking it.
                SetProperty(ref _type, value, () =>
                {
                    switch (_type)
                    {
                        // Success and SuccessGroup run downward, out of the source's bottom and
                        // into the target's top; SuccessReverse swaps the two sides.
                        case ConnectionType.Success:
                        case ConnectionType.SuccessGroup:
                            SourceOrientation = ConnectorOrientation.Bottom;
                            TargetOrientation = ConnectorOrientation.Top;
                            break;
                        case ConnectionType.SuccessReverse:
                            SourceOrientation = ConnectorOrientation.Top;
                            TargetOrientation = ConnectorOrientation.Bottom;
                            break;
                        // Failure leaves from the source's right side and enters the target's top;
                        // FailureReverse mirrors this, from top to right.
                        case ConnectionType.Failure:
                            SourceOrientation = ConnectorOrientation.Right;
                            TargetOrientation = ConnectorOrientation.Top;
                            break;
                        case ConnectionType.FailureReverse:
                            SourceOrientation = ConnectorOrientation.Top;
                            TargetOrientation = ConnectorOrientation.Right;
                            break;
                        // Self puts both ends on the left side.
                        case ConnectionType.Self:
                            SourceOrientation = ConnectorOrientation.Left;
                            TargetOrientation = ConnectorOrientation.Left;
                            break;
                        // Any other type value, including one outside the named members, leaves
                        // both ends at None.
                        default:
                            SourceOrientation = ConnectorOrientation.None;
                            TargetOrientation = ConnectorOrientation.None;
                            break;
                    }
                });
            }
        }

        #endregion // Type

        #region FailureLevel

        /// <summary>
        /// Stored and change-notified only; this class applies no range check, and null is allowed.
        /// </summary>
        private int? _failureLevel;

        public int? FailureLevel
        {
            get { return _failureLevel; }
            set { SetProperty(ref _failureLevel, value); }
        }

        #endregion // FailureLevel

        #region ViewDistance

        private double? _viewDistance;

        public double? ViewDistance
        {
            get { return _viewDistance; }
            set { SetProperty(ref _viewDistance, value); }
        }

        #endregion // ViewDistance
    }
}
