using System.Windows;

namespace TelteVex.Views.Forms;

/// <summary>
/// Interaction logic for FlashWarningForm.xaml
/// </summary>
public partial class FlashWarningForm : Window
{
    public FlashWarningForm()
    {
        InitializeComponent();
    }
}
