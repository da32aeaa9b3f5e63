using Microsoft.UI.Xaml;
using WebPilot.Services;

namespace WebPilot;

public sealed partial class MainWindow
{
    /// <summary>
    /// Message et indicateur d'activité de la barre d'état (StatusText, LoadingIndicator) pour les
    /// opérations lancées hors de la page Profils.
    /// </summary>
    private sealed class StatusBarService(MainWindow window)
    {
        /// <summary>
        /// Cherche une mise à jour de l'application et laisse le résultat affiché dans la barre
        /// d'état ; le téléchargement reste à la charge du bouton de la page À propos.
        /// </summary>
        public async Task CheckUpdatesAsync()
        {
            window.LoadingIndicator.IsActive = true;
            window.StatusText.Visibility = Visibility.Visible;
            window.StatusText.Text = "Recherche des mises à jour de l’application…";
            try
            {
                window._updateService.UpdateUrlBase = window._settings.UpdateUrl;
                var update = await window._updateService.CheckForUpdateAsync();
                window.StatusText.Text = update is not null
                    ? $"Version {update.Version} disponible : « Rechercher les mises à jour » pour l’installer"
                    : window._updateService.LastError is { } error
                        ? $"Vérification impossible : {error}"
                        : $"{AppConstants.AppName} est à jour";
            }
            finally
            {
                window.LoadingIndicator.IsActive = false;
            }
        }

        /// <summary>
        /// Ramène l'application à l'état du disque après une désinstallation : la barre d'état
        /// quitte tout message en cours et la page Logiciels sera reconstruite au prochain appel
        /// de BuildSoftwaresPage.
        /// </summary>
        public void RollbackApplication()
        {
            window.LoadingIndicator.IsActive = false;
            window.StatusText.Visibility = Visibility.Collapsed;
            window._softwaresPageBuilt = false;
            window.UpdateStatus();
        }
    }
}
