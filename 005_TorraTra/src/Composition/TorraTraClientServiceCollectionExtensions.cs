/*
 * Registers what App.OnStartup and the view models resolve on top of AddSingletonServices: the
 * dialogs, the gateway (its process-wide instance), the application service and the licence
 * validator and key generator.
 */
using Link.Licensing;
using Microsoft.Extensions.DependencyInjection;
using TorraTra.Services;
using TorraTra.Services.Abstractions;

namespace TorraTra.Composition;

public static class TorraTraClientServiceCollectionExtensions
{
    public static IServiceCollection AddTorraTraClient(this IServiceCollection services)
    {
        services.AddSingleton<IDialogService, WpfDialogService>();
        services.AddSingleton<IGatewayManager>(_ => GatewayManager.Instance);
        services.AddSingleton<IDeviceMonitorApplicationService, DeviceMonitorApplicationService>();
        services.AddSingleton<ILicenseValidator, LicenseValidator>();
        services.AddSingleton<ILicenseKeyGenerator, LicenseKeyGenerator>();
        return services;
    }
}
