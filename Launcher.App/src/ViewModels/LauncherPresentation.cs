/*
 * Static helpers that turn artifact paths and installation health values into short German display
 * text.
 */
using System;
using Launcher.Core.Contracts;
namespace Launcher.App.ViewModels
{
    public static class LauncherPresentation
    {
        /// <summary>
        /// "releases/1.2.0/manifest.json" gives "Manifest 1.2.0" when the middle segment is a valid
        /// pack version; "a\b\c.zip" gives "c.zip"; input with no segments, such as "" or "//", is
        /// returned unchanged.
        /// </summary>
        public static string ArtifactText(string artifact)
        {
            var segments = artifact.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 3 &&
                string.Equals(segments[^3], "releases", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(segments[^1], "manifest.json", StringComparison.OrdinalIgnoreCase) &&
                DocumentValidation.IsValidPackVersion(segments[^2]))
            {
                return $"Manifest {segments[^2]}";
            }
            return segments.Length == 0 ? artifact : segments[^1];
        }

        /// <summary>
        /// Complete is shown as a build mismatch when exactBuild is false; null means unknown, and
        /// any value not listed falls to "not installed".
        /// </summary>
        public static string HealthText(InstallationHealth? health, bool exactBuild) => health switch
        {
            null => "Unbekannt",
            InstallationHealth.Complete when !exactBuild => "Pack vollständig · PZ-Build falsch",
            InstallationHealth.Complete => "Vollständig",
            InstallationHealth.UpdateAvailable => "Update nötig",
            InstallationHealth.Damaged => "Beschädigt – Reparatur nötig",
            InstallationHealth.InterruptedUpdate => "Wiederherstellung nötig",
            InstallationHealth.WrongBuild => "PZ-Build falsch",
            _ => "Nicht installiert"
        };
    }
}
