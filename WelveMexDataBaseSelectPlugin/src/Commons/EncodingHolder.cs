/*
 * Holds one character-set choice for the encoding list: the text shown for it and its code page,
 * where a null code page stands for automatic detection. Both values are set once by the
 * constructor.
 */
using Prism.Mvvm;

namespace WelveMex.DataBaseSelectPlugin.Commons
{
    /// <summary>
    /// 文字コードとコードページを管理するクラス
    /// </summary>
    public class EncodingHolder : BindableBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name"></param>
        /// <param name="codePage"></param>
        public EncodingHolder(string name, int? codePage)
        {
            EncodeName = name;
            CodePage = codePage;
        }

        /// <summary>
        /// 変換表記
        /// </summary>
        private string _encodeName;
        public string EncodeName
        {
            get => _encodeName;
            // The setter is private, so the value cannot change after construction; SetProperty
            // raises a change notice only when the value differs.
            private set => SetProperty(ref _encodeName, value);
        }

        /// <summary>
        /// コードページ
        /// </summary>
        private int? _codePage;
        public int? CodePage
        {
            get => _codePage;
            private set => SetProperty(ref _codePage, value);
        }
    }
}
