/*
 * Registers the encryption, application, file and device-manager services as singletons, so every
 * consumer that resolves one of these interfaces from the container shares a single instance.
 */
using Microsoft.Extensions.DependencyInjection;
using BRAVANIA.Services.Application;
using BRAVANIA.Services.Devices;
using BRAVANIA.Services.Files;
using BRAVANIA.Services.Interfaces;
using BRAVANIA.Services.Security;

namespace BRAVANIA.Services
{
    public static class LoadServiceCollection
    {
        //Single Instance - Singleton
        public static IServiceCollection AddSingletonServices(this IServiceCollection services)
        {
            services.AddSingleton<IEncryptionService, EncryptionService>();
            services.AddSingleton<IApplicationService, ApplicationService>();
            services.AddSingleton<IFilesService, FilesService>();
            services.AddSingleton<IDeviceManager, DeviceManager>();

            // Returning the collection lets the call be chained with further registrations.
            return services;
        }
    }
}
