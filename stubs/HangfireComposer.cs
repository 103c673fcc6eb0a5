// Stand-in for Cultiv.Hangfire's HangfireComposer (the Cultiv.Hangfire package is not served here).
// It only sets Hangfire up the way StatiGen needs it: in-memory storage that the static Hangfire API
// (RecurringJob, BackgroundJob) can use during Compose, and a Hangfire server that activates jobs from DI.
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;

namespace Cultiv.Hangfire;

public class HangfireComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        GlobalConfiguration.Configuration.UseInMemoryStorage();
        var storage = JobStorage.Current;

        builder.Services.AddHangfire(configuration => configuration.UseStorage(storage));
        builder.Services.AddHangfireServer();
    }
}
