using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace WebPilot;

/// <summary>
/// Point d'entrée : App est écrite à la main (WinRTGlobalVtableInitializer.g.cs), aucun
/// compilateur XAML ne génère donc le Main habituel.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
