/*
 * A window whose constructor only loads its markup-defined components.
 */
using System.Windows;

namespace TelteVex.Views.Pages;

public partial class ErrorPage : Window
{
    public ErrorPage()
    {
        InitializeComponent();
    }
}
