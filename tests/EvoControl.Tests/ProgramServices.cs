using System.Net.Http.Headers;
using System.Text;
using EvoControl.Stores;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvoControl.Tests;

internal static class ProgramServices
{
    /// <summary>
    /// On two cores the pool starts with two threads and adds more slowly; the device's timers,
    /// seats and stand-ins then wait for a thread longer than the device's 500 ms discovery window.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StartWithEnoughThreads() => ThreadPool.SetMinThreads(16, 16);

    /// <summary>
    /// The named client "winose" as App.xaml.cs registers it.
    /// </summary>
    public static IServiceCollection AddWinoseClient(this IServiceCollection services)
    {
        return services.AddHttpClient("winose", (serviceProvider, client) =>
        {
            var winose = serviceProvider.GetRequiredService<WinoseStore>();
            string authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(winose.UserName + ":" + winose.Password));

            client.Timeout = TimeSpan.FromSeconds(10);
            client.BaseAddress = new Uri(winose.BaseURL);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authToken);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
        }).Services;
    }
}
