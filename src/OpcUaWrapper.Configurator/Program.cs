/*
 * Reads appsettings.json and builds the OPC DA client and server enumerator, either fakes or
 * TitaniumAS-backed ones. It also builds a file-based selection store and the main view model,
 * which it hands to App.ViewModel. Then it runs the Avalonia desktop app on a dedicated STA thread
 * and returns that thread's exit code. The view model has to be assigned before the UI starts,
 * because App reads it when it creates the main window.
 */
using Avalonia;
using System;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Options;
using OpcUaWrapper.Core.Selection;
using OpcUaWrapper.Core.Testing;
using OpcUaWrapper.Core.ViewModels;
using OpcUaWrapper.OpcDa;

namespace OpcUaWrapper.Configurator;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        TitaniumAsBootstrap.EnsureInitialized();

        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();

        // A missing section makes Get return null, so default options are used instead.
        var da = config.GetSection("OpcDa").Get<OpcDaOptions>() ?? new OpcDaOptions();
        var sel = config.GetSection("Selection").Get<SelectionOptions>() ?? new SelectionOptions();
        // A missing key reads as false, so the real TitaniumAS client and enumerator are used
        // unless the flag is set to true.
        var useFake = config.GetValue<bool>("Configurator:UseFakeDaClient");

        // Disposed when Main returns, which is only after the UI thread has been joined.
        using var loggerFactory = LoggerFactory.Create(b => b.AddConsole());

        IOpcDaClient daClient = useFake
            ? new FakeOpcDaClient(FakeOpcDaClient.SampleMatrikonTree())
            : BuildRealClient(da, loggerFactory);

        IOpcDaServerEnumerator enumerator = useFake
            ? new FakeOpcDaServerEnumerator()
            : new TitaniumAsOpcDaServerEnumerator();

        var store = new FileSelectionStore(sel.FilePath);

        App.ViewModel = new MainWindowViewModel(daClient, enumerator, store, da);

        // Run the Avalonia UI on its own STA thread and wait for it to finish.
        int exitCode = 0;
        // The UI thread writes exitCode, and Main reads it after Join, which makes the write
        // visible.
        var avaloniaThread = new Thread(() =>
        {
            exitCode = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        })
        {
            Name = "Avalonia-UI",
        };
        // This has to be set before Start; it returns false instead of throwing when STA cannot be
        // applied.
        avaloniaThread.TrySetApartmentState(ApartmentState.STA);
        avaloniaThread.Start();
        avaloniaThread.Join();
        return exitCode;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    private static IOpcDaClient BuildRealClient(OpcDaOptions da, ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger<TitaniumAsOpcDaClient>();
        return new TitaniumAsOpcDaClient(Options.Create(da), logger);
    }
}
