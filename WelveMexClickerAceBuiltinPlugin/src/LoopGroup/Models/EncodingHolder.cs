/*
 * Holds a named encoding and its optional code page for binding. Both values are fixed at
 * construction.
 */
using Prism.Mvvm;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models
{
    public class EncodingHolder : BindableBase
    {
        /// <summary>
        /// codePage may be null when an entry has no numeric code page. The private setters still
        /// go through SetProperty, so binding sees the initial values.
        /// </summary>
        public EncodingHolder( string name, int? codePage )
        {
            EncodeName = name;
            CodePage = codePage;
        }

        #region EncodeName変更通知プロパティ
        private string _encodeName;
        public string EncodeName
        {
            get
            {
                return _encodeName;
            }
            private set
            {
                SetProperty( ref _encodeName, value );
            }
        }
        #endregion
        #region CodePage変更通知プロパティ
        private int? _codePage;
        public int? CodePage
        {
            get
            {
                return _codePage;
            }
            private set
            {
                SetProperty( ref _codePage, value );
            }
        }
        #endregion
    }
}
