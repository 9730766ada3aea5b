using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using WelveMex.ClickerAce.Library.Commons;

namespace WelveMex.ClickerAce.Library
{
    public class AppInfoManager : SingletonModelBase<AppInfoManager>
    {
        private AppInfoManager()
        {
        }
        private string _applicationName;
        public string ApplicationName
        {
            get => _applicationName ??= CurrentAssembly.GetName().Name;
        }

        private string _copyright;
        public string Copyright
        {
            get => _copyright ??= GetCopyright();
        }

        private string _version;
        public string Version
        {
            // Cached with the "Version : " prefix already added, so callers must not add it again.
            get => _version ??= ("Version : " + CurrentAssembly.GetName().Version.ToString());
        }

        private Assembly CurrentAssembly
        {
            get => Assembly.GetEntryAssembly();
        }

        private string GetCopyright()
        {
            var copyright = "-";
            var attributes = CurrentAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (attributes is not null && attributes.Length > 0)
            {
                copyright = ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
            return copyright;
        }

        private string[] _clipboardFormats;
        /// <summary>
        /// クリップボードで扱うフォーマットリスト
        /// </summary>
        public string[] ClipboardFormats
        {
            get => _clipboardFormats;
            set => SetProperty(ref _clipboardFormats, value);
        }
    }
}
