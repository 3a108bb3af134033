// Stand-in of the VAIO Care toolkit's IModuleInit: what the service calls on each module it loads.
namespace VAIOCareToolkit.Plugins
{
    public interface IModuleInit
    {
        void Initialize();

        void ConfigureLocalization();

        bool IsInitialized { get; }
    }
}
