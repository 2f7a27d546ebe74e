/*
 * Creates one shared instance on first read of Service; its constructor registers services through
 * LoadServiceCollection and builds a provider, and each interface property then resolves from that
 * provider on every read, throwing if the interface was never registered.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using BRAVANIA.Services.Interfaces;


namespace BRAVANIA.Services;

public sealed class Singleton
{
    private IServiceProvider serviceProvider;
    ServiceCollection serviceCollection = new ServiceCollection();

    private Singleton()
    {
        // Registration must finish before BuildServiceProvider, since the built provider ignores
        // later additions to serviceCollection.
        LoadServiceCollection.AddSingletonServices(serviceCollection);
        serviceProvider = serviceCollection.BuildServiceProvider();
    }

    public static Singleton Service { get { return lazy.Value; } }

    /// <summary>
    /// The default Lazy mode is thread-safe, so concurrent first reads still run the constructor
    /// only once.
    /// </summary>
    private static readonly Lazy<Singleton> lazy = new Lazy<Singleton>(() => { return new Singleton(); });

    public IEncryptionService EncryptionService { get { return serviceProvider.GetRequiredService<IEncryptionService>(); } }
    public IApplicationService ApplicationService { get { return serviceProvider.GetRequiredService<IApplicationService>(); } }
    public IFilesService FilesService { get { return serviceProvider.GetRequiredService<IFilesService>(); } }
    public IDeviceManager DeviceManager { get { return serviceProvider.GetRequiredService<IDeviceManager>(); } }
}
