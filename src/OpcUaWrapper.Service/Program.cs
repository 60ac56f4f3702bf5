using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Options;
using OpcUaWrapper.Core.Selection;
using OpcUaWrapper.OpcDa;
using OpcUaWrapper.OpcUa;

namespace OpcUaWrapper.Service;

/// <summary>
/// The wrapper service: keeps the DA session, mirrors the saved selection into the UA address
/// space, pushes DA values into it and sends UA writes back to DA.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        using var host = await BuildHostAsync(args);
        await host.RunAsync();
    }

    /// <summary>
    /// Builds the host from appsettings.json beside the program and connects the DA client, since
    /// UaServerHost browses it on start; the supervisor's own connect is then a no-op.
    /// </summary>
    public static async Task<IHost> BuildHostAsync(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.Configure<OpcDaOptions>(builder.Configuration.GetSection("OpcDa"));
        builder.Services.Configure<OpcUaOptions>(builder.Configuration.GetSection("OpcUa"));
        var selection = builder.Configuration.GetSection("Selection").Get<SelectionOptions>() ?? new SelectionOptions();
        builder.Services.AddSingleton<ISelectionStore>(new FileSelectionStore(selection.FilePath));
        builder.Services.AddSingleton<IOpcDaClient, TitaniumAsOpcDaClient>();
        builder.Services.AddSingleton<UaServerHost>();
        // Started in this order: the bridge and the status node need the started UA server, and
        // must listen before the supervisor validates the selection and subscribes.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UaServerHost>());
        builder.Services.AddHostedService<DaConnectionStatusNode>();
        builder.Services.AddHostedService<DaToUaSubscriptionBridge>();
        builder.Services.AddHostedService<DaReconnectSupervisor>();

        var host = builder.Build();
        await host.Services.GetRequiredService<IOpcDaClient>().ConnectAsync(CancellationToken.None);
        return host;
    }
}
