using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Ixvidor.Avalonia.Tests;

public sealed class DesktopStartTests
{
    private sealed class RecordingService(Probe probe) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) { probe.Events.Add("hosted:start"); return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken) { probe.Events.Add("hosted:stop"); return Task.CompletedTask; }
    }

    [AvaloniaFact]
    public void StartShowsTheMainWindowLoadsItAndEndsWithExitCodeZero()
    {
        Probe? probe = null;
        var code = TestDesktop.Run(async shell =>
        {
            probe = shell.Probe;
            Assert.True(shell.Window.IsVisible);
            await Task.CompletedTask;
        }, builder => builder.Services.AddHostedService<RecordingService>());

        Assert.Equal(0, code);
        Assert.Equal(["hosted:start", "shell:load", "hosted:stop"], probe!.Events);
    }
}
