#nullable enable
#pragma warning disable CSWINRT3001

namespace WinRT.WebPilotGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
        {
            var fullyQualifiedTypeName = type.ToString();
            switch (fullyQualifiedTypeName)
            {
                case "System.IO.FileStream":
                    return
                    [
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.System.IDisposableMethods.IID,
                            Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr,
                        },
                    ];
                case "System.Collections.Specialized.SingleItemReadOnlyList":
                case "System.Collections.Specialized.ReadOnlyList":
                    return
                    [
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.System.Collections.IListMethods.IID,
                            Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr,
                        },
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.System.Collections.IEnumerableMethods.IID,
                            Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr,
                        },
                    ];
            }
            return null!;
        }

        static string LookupRuntimeClassName(global::System.Type type)
        {
            var fullyQualifiedTypeName = type.ToString();
            switch (fullyQualifiedTypeName)
            {
                case "System.IO.FileStream":
                    return "Windows.Foundation.IClosable";
                case "System.Collections.Specialized.SingleItemReadOnlyList":
                case "System.Collections.Specialized.ReadOnlyList":
                    return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            return null!;
        }
    }
}

#nullable enable

namespace WebPilot
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.WebPilotVtableClasses.WebPilot_AppWinRTTypeDetails))]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
    public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private const string MutexName = "WebPilot_SingleInstance_{A1B2C3D4-E5F6-7890-ABCD-EF1234567890}";
        private const string RestoreEventName = "WebPilot_Restore_{A1B2C3D4-E5F6-7890-ABCD-EF1234567890}";
        private const int SW_RESTORE = 9;
        private static global::System.Threading.Mutex? _singleInstanceMutex;
        private static global::System.Threading.EventWaitHandle? _restoreEvent;
        private static global::Microsoft.UI.Xaml.Window? m_window;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private bool _contentLoaded;

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            WebPilot.Services.LogService.Info("App constructor start");
            this.InitializeComponent();
            this.UnhandledException += this.App_UnhandledException;
            WebPilot.Services.LogService.Info("App constructor end");
        }

        private void App_UnhandledException(
            object sender,
            global::Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            WebPilot.Services.LogService.Exception(e.Exception, "UnhandledException");
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            WebPilot.Services.LogService.Info("OnLaunched start");

            if (WebPilot.Services.UpdateService.IsUpdatePending())
            {
                WebPilot.Services.LogService.Info("Update pending, waiting for old instance to terminate");
                global::System.Threading.Thread.Sleep(5000);
                WebPilot.Services.LogService.Info("Wait completed, checking mutex");
                try
                {
                    using (global::System.Threading.Mutex.OpenExisting(MutexName))
                    {
                        WebPilot.Services.LogService.Info("Found existing mutex, attempting to release it");
                    }
                }
                catch
                {
                    WebPilot.Services.LogService.Info("No existing mutex found, proceeding");
                }
            }

            _singleInstanceMutex = new global::System.Threading.Mutex(true, MutexName, out bool createdNew);
            WebPilot.Services.LogService.Info($"Mutex created, createdNew: {createdNew}");

            if (!createdNew)
            {
                WebPilot.Services.LogService.Info("Another instance is already running — activating it");
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                SignalRestoreInstance();
                Microsoft.UI.Xaml.Application.Current.Exit();
                return;
            }

            try
            {
                StartRestoreListener();

                if (WebPilot.Services.UpdateService.IsUpdatePending())
                {
                    WebPilot.Services.LogService.Info("Pending update detected");
                    if (WebPilot.Services.UpdateService.ApplyPendingUpdate())
                    {
                        WebPilot.Services.LogService.Info("Update applied, restarting");
                        WebPilot.Services.UpdateService.RestartApplication();
                        return;
                    }
                }

                m_window = new MainWindow();
                WebPilot.Services.LogService.Info("MainWindow created");

                // Activate and Show MainWindow.
                m_window.Activate();
                WebPilot.Services.LogService.Info("MainWindow activated");
            }
            catch (global::System.Exception ex)
            {
                LogException(ex, "OnLaunched");
                throw;
            }
        }

        private static void LogException(global::System.Exception ex, string context)
        {
            WebPilot.Services.LogService.Exception(ex, context);
        }

        /// <summary>
        /// Signals the already-running instance to restore its window.
        /// </summary>
        private static void SignalRestoreInstance()
        {
            try
            {
                using var evt = new global::System.Threading.EventWaitHandle(false, global::System.Threading.EventResetMode.AutoReset, RestoreEventName);
                evt.Set();
            }
            catch
            {
                // Best-effort signal
            }
        }

        /// <summary>
        /// Starts a background task that listens for restore signals from a second instance.
        /// </summary>
        private static void StartRestoreListener()
        {
            try
            {
                _restoreEvent = new global::System.Threading.EventWaitHandle(false, global::System.Threading.EventResetMode.AutoReset, RestoreEventName);
                _ = global::System.Threading.Tasks.Task.Run(async () =>
                {
                    while (_restoreEvent != null)
                    {
                        try
                        {
                            await _restoreEvent.WaitOneAsync();
                            if (_restoreEvent == null)
                            {
                                break;
                            }
                            m_window?.DispatcherQueue.TryEnqueue(RestoreWindow);
                        }
                        catch
                        {
                        }
                    }
                });
            }
            catch
            {
                // Best-effort listener
            }
        }

        /// <summary>
        /// Restores and activates the main window from a minimized/background state.
        /// </summary>
        private static void RestoreWindow()
        {
            try
            {
                if (m_window is not MainWindow mainWindow)
                {
                    return;
                }

                nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(mainWindow);
                if (IsIconic(hwnd))
                {
                    ShowWindow(hwnd, SW_RESTORE);
                }
                SetForegroundWindow(hwnd);
                mainWindow.AppWindow.Show();
                mainWindow.AppWindow.MoveInZOrderAtTop();
            }
            catch
            {
                // Best-effort
            }
        }

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(nint hWnd);

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        /// <summary>
        /// Initializes the component.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");
            Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private global::WebPilot.WebPilot_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                if (__appProvider is null)
                {
                    __appProvider = new global::WebPilot.WebPilot_XamlTypeInfo.XamlMetaDataProvider();
                }
                return __appProvider;
            }
        }

        private global::WebPilot.WebPilot_XamlTypeInfo.XamlMetaDataProvider? __appProvider;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return _AppProvider.GetXamlType(type);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }
    }

    internal static class EventWaitHandleExtensions
    {
        public static global::System.Threading.Tasks.Task<bool> WaitOneAsync(this global::System.Threading.EventWaitHandle handle, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return global::System.Threading.Tasks.Task.Run(() =>
            {
                const int pollIntervalMs = 1000;
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if (handle.WaitOne(pollIntervalMs))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                return false;
            }, cancellationToken);
        }
    }
}

#nullable enable
namespace WinRT.WebPilotVtableClasses
{
    internal sealed class WebPilot_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr,
                },
            };
        }
    }
    internal sealed class WebPilot_BrowserProfileInspectorDialog_BrowserProfileInspectorDialog_obj8_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr,
                },
            };
        }
    }
    internal sealed class WebPilot_ShortcutsPage_ShortcutsPage_obj1_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr,
                },
            };
        }
    }
    internal sealed class WebPilot_WebPilot_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr,
                },
            };
        }
    }
    internal sealed class WebPilot_WebPilot_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr,
                },
            };
        }
    }
    internal sealed class WebPilot_WebPilot_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr,
                },
            };
        }
    }
    internal sealed class WebPilot_ShortcutsPageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr,
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr,
                },
            };
        }
    }
}
