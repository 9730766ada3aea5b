using System;

namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// major.minor.build; ToString and the string constructor round-trip.
    /// </summary>
    public class PluginVersion
    {
        public PluginVersion(int major, int minor, int build)
        {
            Major = major;
            Minor = minor;
            Build = build;
        }

        public PluginVersion(Version version) : this(version.Major, version.Minor, Math.Max(version.Build, 0))
        {
        }

        public PluginVersion(string version) : this(Version.Parse(version))
        {
        }

        public int Major { get; }
        public int Minor { get; }
        public int Build { get; }

        public override string ToString() => $"{Major}.{Minor}.{Build}";
    }
}
