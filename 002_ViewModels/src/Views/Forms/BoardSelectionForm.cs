using System.Windows;

namespace TelteVex.Views.Forms;

/// <summary>
/// Interaction logic for BoardSelectionForm.xaml
/// </summary>
public partial class BoardSelectionForm : Window
{
    public BoardSelectionForm()
    {
        InitializeComponent();
    }
}
