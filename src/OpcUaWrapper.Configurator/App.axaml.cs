/*
 * Hosts the Avalonia application: it loads its XAML, and on desktop lifetimes opens the main
 * window bound to a view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using OpcUaWrapper.Configurator.Views;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.ViewModels;

namespace OpcUaWrapper.Configurator;

public class App : Application
{
    /// <summary>
    /// Program.Main assigns this before the UI thread starts; until then it is null, and the window
    /// would get a null DataContext.
    /// </summary>
    public static MainWindowViewModel ViewModel { get; set; } = default!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = ViewModel
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
