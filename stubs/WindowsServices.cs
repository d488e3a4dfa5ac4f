// Stand-in for Microsoft.Extensions.Hosting.WindowsServices off Windows, where the real
// AddWindowsService does nothing either (the process is not a Windows service).
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Microsoft.Extensions.Hosting.WindowsServices
{
    public class WindowsServiceLifetimeOptions
    {
        public string ServiceName { get; set; } = string.Empty;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class WindowsServiceLifetimeServiceCollectionExtensions
    {
        public static IServiceCollection AddWindowsService(this IServiceCollection services, Action<WindowsServiceLifetimeOptions> configure) =>
            services;
    }
}
