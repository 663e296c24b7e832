/*
 * Creates the main window on launch, keeps it in a field and activates it.
 */
using Microsoft.UI.Xaml;

namespace RaldaVik;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
