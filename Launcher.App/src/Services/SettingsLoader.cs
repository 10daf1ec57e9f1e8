/*
 * Loads the embedded launcher settings and runs SettingsValidation on them before returning them.
 */
using Launcher.Core.Contracts;

namespace Launcher.App.Services;

public static class SettingsLoader
{
    public static LauncherSettings Load()
    {
        LauncherSettings settings = LauncherEmbeddedResources.ReadSettings();
        SettingsValidation.Validate(settings);
        return settings;
    }
}
