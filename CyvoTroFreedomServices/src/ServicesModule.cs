/*
 * Registers ten service implementations with the DryIoc container as singletons, each resolvable
 * through the service types it implements.
 */
using DryIoc;
using DryIoc.Modules;
using CyvoTro.Freedom.Services.Implementation;
using Cyvotro.Common.Services;
using Cyvotro.Common.IO;

namespace CyvoTro.Freedom.Services
{
    public class ServicesModule : IModule
    {
        public void RegisterTypes(IRegistrator container)
        {
            // nonPublicServiceTypes lets internal interfaces count as service types too, so these
            // nine registrations also expose non-public interfaces.
            container.RegisterMany<ConnectionManager>(Reuse.Singleton, nonPublicServiceTypes: true);
            container.RegisterMany<ChateauApiClient>(Reuse.Singleton, nonPublicServiceTypes: true);
            container.RegisterMany<TokenAuthenticationStateProvider>(Reuse.Singleton, nonPublicServiceTypes: true);
            container.RegisterMany<HttpClientWrapper>(Reuse.Singleton, nonPublicServiceTypes: true);
            container.RegisterMany<LoggingService>(Reuse.Singleton, nonPublicServiceTypes: true);
            container.RegisterMany<EncryptionService>(Reuse.Singleton, nonPublicServiceTypes: true);
            container.RegisterMany<PictureService>(Reuse.Singleton, nonPublicServiceTypes: true);
            container.RegisterMany<AudioService>(Reuse.Singleton, nonPublicServiceTypes: true);
            container.RegisterMany<BarcodeService>(Reuse.Singleton, nonPublicServiceTypes: true);
            // BackupService uses default public service types only and is appended as a further
            // implementation when its service type is already registered, instead of following the
            // default rule for duplicates.
            container.RegisterMany<BackupService>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
        }
    }
}
