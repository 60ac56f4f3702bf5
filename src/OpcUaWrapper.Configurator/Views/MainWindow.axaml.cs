/*
 * Code-behind for the main Avalonia window; its constructor loads the markup-defined layout.
 */
using Avalonia.Controls;

namespace OpcUaWrapper.Configurator.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Named controls from the markup are only usable after this call.
        InitializeComponent();
    }
}
