/*
 * Binds the StatiGen configuration section once at construction and returns that same object on
 * every call.
 */
using Microsoft.Extensions.Configuration;
using StatiGen.Core.Models.AppSettings;

namespace StatiGen.Core.Services;

public class SettingsService : ISettingsService
{
    private StatiGenConfig _appSettings;

    public SettingsService(IConfiguration configuration)
    {
        _appSettings = configuration.GetSection("StatiGen").Get<StatiGenConfig>();
    }

    public StatiGenConfig GetAppSettings()
    {
        return _appSettings;
    }
}
