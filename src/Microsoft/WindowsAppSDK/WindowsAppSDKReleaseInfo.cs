/*
 * Constants for one SDK release, 2.4.0 on the stable channel with empty version tags, plus runtime
 * package family names, the runtime package version and the publisher identity whose id ends each
 * name. Since all are compile-time constants, a version change means editing each by hand to keep
 * them in step.
 */
#nullable enable

namespace Microsoft.WindowsAppSDK
{
    internal class Release
    {
        internal const ushort Major = 2;
        internal const ushort Minor = 4;
        internal const ushort Patch = 0;
        /// <summary>
        /// Major sits in the high 16 bits and Minor in the low 16: 2 &lt;&lt; 16 | 4 = 0x00020004.
        /// </summary>
        internal const uint MajorMinor = 0x00020004;
        internal const string Channel = "stable";
        internal const string VersionTag = "";
        internal const string VersionShortTag = "";
        internal const string FormattedVersionTag = "";
        internal const string FormattedVersionShortTag = "";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages
{
    internal class Framework
    {
        internal const string PackageFamilyName = "Microsoft.WindowsAppRuntime.2_8wekyb3d8bbwe";
    }

    internal class Main
    {
        internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Main.2_8wekyb3d8bbwe";
    }

    internal class Singleton
    {
        internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Singleton_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM
{
    /// <summary>
    /// Each name embeds the dotted runtime version, so all three change with it.
    /// </summary>
    internal class X86
    {
        internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.4.0.0-x8_8wekyb3d8bbwe";
    }

    internal class X64
    {
        internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.4.0.0-x6_8wekyb3d8bbwe";
    }

    internal class Arm64
    {
        internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.4.0.0-a6_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime
{
    internal class Version
    {
        internal const ushort Major = 2;
        internal const ushort Minor = 4;
        internal const ushort Build = 0;
        internal const ushort Revision = 0;
        /// <summary>
        /// Major, Minor, Build and Revision take 16 bits each, highest first: 2 &lt;&lt; 48 | 4
        /// &lt;&lt; 32 | 0 | 0 = 0x2000400000000.
        /// </summary>
        internal const ulong UInt64 = 0x2000400000000;
        internal const string DotQuadString = "2.4.0.0";
    }

    internal class Identity
    {
        internal const string Publisher = "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
        internal const string PublisherId = "8wekyb3d8bbwe";
    }
}
