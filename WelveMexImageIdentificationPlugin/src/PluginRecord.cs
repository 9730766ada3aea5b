/*
 * Holds the settings of one image-recognition step: the image to find, the match rate for the
 * search, whether and how long to keep searching, the action, the target variable and an offset
 * added to the hit. It is serialized by data contract. The image itself is not a data member and
 * travels instead as a PNG-encoded Base64 string through a private property. Members marked
 * EmitDefaultValue false are left out of the output while they hold their default, such as a zero
 * wait limit or a null variable.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;

using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ImageIdentificationPlugin.Enums;

using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace WelveMex.ImageIdentificationPlugin
{
    [DataContract]
    public class PluginRecord : PluginRecordBase<Plugin>, IVariableParameterPluginRecord
    {
        private BitmapSource _searchImage;
        public BitmapSource SearchImage
        {
            get => _searchImage;
            set => SetProperty(ref _searchImage, value);
        }

        private double _matchRate;
        [DataMember(EmitDefaultValue = false)]
        public double MatchRate
        {
            get => _matchRate;
            set => SetProperty(ref _matchRate, value);
        }

        private bool _isSearchUnlimited;
        [DataMember(EmitDefaultValue = false)]
        public bool IsSearchUnlimited
        {
            get => _isSearchUnlimited;
            set => SetProperty(ref _isSearchUnlimited, value);
        }

        private TimeSpan _searchWaitLimit;
        [DataMember(EmitDefaultValue = false)]
        public TimeSpan SearchWaitLimit
        {
            get => _searchWaitLimit;
            set => SetProperty(ref _searchWaitLimit, value);
        }

        private ActionTypes _actionType;
        [DataMember(EmitDefaultValue = false)]
        public ActionTypes ActionType
        {
            get => _actionType;
            set => SetProperty(ref _actionType, value);
        }

        private VariableParameter _coordinate;
        [DataMember(EmitDefaultValue = false)]
        public VariableParameter Coordinate
        {
            get => _coordinate;
            set => SetProperty(ref _coordinate, value);
        }

        private Vector _absolutePoint;
        [DataMember(EmitDefaultValue = false)]
        public Vector AbsolutePoint
        {
            get => _absolutePoint;
            set => SetProperty(ref _absolutePoint, value);
        }

        [DataMember(EmitDefaultValue = false)]
        private string Base64SearchImage
        {
            get
            {
                if (SearchImage == null) return null;
                // The image is encoded as PNG, so it round-trips without loss. A null image yields
                // null, which with EmitDefaultValue false leaves the member out of the output.
                using var mat = BitmapSourceConverter.ToMat(SearchImage);
                return Convert.ToBase64String(mat.ToBytes(".png"));
            }
            [SuppressMessage("ReSharper", "StringLiteralTypo")]
            set
            {
                // 保存されているBase64文字列をImageSourceオブジェクトに変換
                using var img = Mat.FromImageData(Convert.FromBase64String(value), ImreadModes.Unchanged);
                var src = img.ToBitmapSource();
                // Unchanged decoding keeps any alpha channel from the PNG. Freezing makes the
                // bitmap read-only and usable from threads other than the one that decoded it.
                src.Freeze();
                SearchImage = src;
            }
        }
    }
}
