/*
 * Returns the application configuration as a single StatiGenConfig object for callers.
 */
using StatiGen.Core.Models.AppSettings;

namespace StatiGen.Core.Services;

public interface ISettingsService
{
    StatiGenConfig GetAppSettings();
}
