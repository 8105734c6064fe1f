using System.Windows;

namespace TelteVex.Views.Pages;

/// <summary>
/// Interaction logic for AboutPage.xaml
/// </summary>
public partial class AboutPage : Window
{
    public AboutPage()
    {
        InitializeComponent();
    }
}
