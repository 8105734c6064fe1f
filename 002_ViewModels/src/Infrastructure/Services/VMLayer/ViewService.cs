/*
 * Opens each view model's window with the view model as its data context, owned by the active
 * window, either modally or not, and turns the dialog's outcome into a return value where one is
 * needed. A shared helper picks the owner, and a separate method hands a path to the shell.
 */
using TelteVex.ViewModels;
using TelteVex.Views.Forms;
using TelteVex.Views.Pages;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.Reporter;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace TelteVex.Infrastructure.Services.VMLayer
{
    public class ViewService
    {
        public HardwareID ShowView(BoardSelectionFormVM viewModel, bool showAsDialog = true)
        {
            var view = new BoardSelectionForm
            {
                DataContext = viewModel
            };

            // Owning the form keeps it above the window that opened it.
            view.Owner = GetActiveWindow();

            if (showAsDialog)
                view.ShowDialog();
            else
                view.Show();

            // Show returns at once, before DialogResult is set, so a non-modal form always yields
            // HardwareID.Invalid; only an accepted dialog reads the selection from the view model.
            return view.DialogResult == true
                ? viewModel.GetValue()
                : HardwareID.Invalid;
        }

        public bool ShowView(FlashWarningFormVM viewModel, bool showAsDialog = true)
        {
            var view = new FlashWarningForm
            {
                DataContext = viewModel
            };

            view.Owner = GetActiveWindow();

            if (showAsDialog)
                view.ShowDialog();
            else
                view.Show();

            // True only when the dialog was accepted; cancelling, closing or showing non-modally
            // gives false.
            return view.DialogResult == true;
        }

        public void ShowView(AboutPageVM viewModel, bool showAsDialog = true)
        {
            var view = new AboutPage
            {
                DataContext = viewModel
            };

            view.Owner = GetActiveWindow();

            if (showAsDialog)
                view.ShowDialog();
            else
                view.Show();
        }

        public void ShowView(ErrorPageVM viewModel, bool showAsDialog = true)
        {
            var view = new ErrorPage
            {
                DataContext = viewModel
            };

            view.Owner = GetActiveWindow();

            if (showAsDialog)
                view.ShowDialog();
            else
                view.Show();
        }

        public void LaunchExternalLink(string filePath)
        {
            // Shell execution lets the path open in its associated program.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }

        private Window GetActiveWindow()
        {
            // Falls back to the main window when no window is active; SingleOrDefault throws if
            // more than one window reports IsActive.
            return Application.Current.Windows.OfType<Window>()
                       .SingleOrDefault(window => window.IsActive) ??
                   Application.Current.MainWindow;
        }
    }
}
