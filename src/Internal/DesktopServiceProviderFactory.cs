/*
 * Builds the host's service provider with build-time and scope validation and keeps a reference to
 * it until Release clears it. DisposeFailedBuildAsync disposes that retained provider or, when
 * none is held, disposes the configuration manager instead. DesktopHostLifetime completes its
 * start wait and its stop at once.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Avalonia.Internal;

internal sealed class DesktopServiceProviderFactory : IServiceProviderFactory<IServiceCollection>
{
	private readonly ConfigurationManager configuration;
	private ServiceProvider? provider;

	public DesktopServiceProviderFactory(ConfigurationManager configuration)
	{
		this.configuration = configuration;
	}

	public IServiceCollection CreateBuilder(IServiceCollection services) => services;

	public IServiceProvider CreateServiceProvider(IServiceCollection services)
	{
		return provider = services.BuildServiceProvider(
			new ServiceProviderOptions
			{
				ValidateOnBuild = true,
				ValidateScopes = true
			}
		);
	}

	public void Release() => provider = null;

	public async ValueTask DisposeFailedBuildAsync()
	{
		var value = provider;

		if (value == null)
		{
			configuration.Dispose();
			return;
		}

		// The field is cleared before awaiting, so a second call finds null and disposes the
		// configuration rather than this provider again.
		provider = null;
		await value.DisposeAsync();
	}
}

internal sealed class DesktopHostLifetime : IHostLifetime
{
	public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
