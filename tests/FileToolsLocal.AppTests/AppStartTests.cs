using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using FileToolsLocal.Mac;
using Xunit;

namespace FileToolsLocal.AppTests;

public sealed class AppStartTests
{
    [Fact]
    public Task TheAppShowsTheLicenceGateWhenStarted() => AppSession.RunAsync(async () =>
    {
        var lifetime = AppSession.Lifetime;
        Application.Current!.OnFrameworkInitializationCompleted();
        Assert.IsType<LicenseGateWindow>(lifetime.MainWindow);
        await Task.CompletedTask;
    });
}
