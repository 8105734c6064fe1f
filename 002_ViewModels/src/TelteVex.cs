/*
 * Wires up the application at startup. One file service, device-access library, CRC library and
 * view service are created. The model receives the first three, and the view model receives the
 * model plus the view and file services, so both share the same FileService instance. The main
 * window then shows with that view model as its data context. The converter shows or hides an
 * element depending on whether a Configuration is among those passed as the binding parameter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

using ExtensionsLibrary;

using TelteVex.Infrastructure.Services.MultiLayer;
using TelteVex.Infrastructure.Services.VMLayer;
using TelteVex.Models;
using TelteVex.ViewModels;

using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;

namespace TelteVex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        FileService fileService = new();
        MIDALORLibrary deviceAccess = new();
        CRCLibrary.CRCOperations crcLib = new();
        ViewService viewService = new();

        TelteVexModel model = new(fileService, deviceAccess, crcLib);
        TelteVexVM viewModel = new(model, viewService, fileService);
        TelteVexPage telteVexPage = new()
        {
            DataContext = viewModel,
        };

        MainWindow = telteVexPage;
        MainWindow.Show();
    }
}

public partial class TelteVexPage : Window
{
    public TelteVexPage()
    {
        InitializeComponent();
    }
}

public class ConfigurationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // If the value or parameter has the wrong type, the result is the boolean false rather
        // than a Visibility.
        if (value is not Configuration configurationValue)
        {
            return false;
        }

        if (parameter is not IEnumerable<Configuration> visibleConfiguration)
        {
            return false;
        }

        // For example, with a parameter of {A, B}, value B gives Visible and C gives Collapsed.
        return visibleConfiguration.Contains(configurationValue) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
