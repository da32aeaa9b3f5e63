#nullable enable

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            global::Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}

namespace Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            const uint majorMinorVersion = 0x00020004;
            const string versionTag = "";
            PackageVersion minVersion = new(0x2000400000000);

            var options = Options;
            if (!Bootstrap.TryInitialize(majorMinorVersion, versionTag, minVersion, options, out int hr))
            {
                global::System.Environment.Exit(hr);
            }
        }

        internal static Bootstrap.InitializeOptions Options => Bootstrap.InitializeOptions.OnNoMatch_ShowUI;
    }
}
