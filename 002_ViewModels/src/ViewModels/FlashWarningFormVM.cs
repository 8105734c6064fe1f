/*
 * Closes the warning form through its Continue command by setting SignalClose when HasErrors is
 * false. This class adds no errors of its own.
 */
using TelteVex.Infrastructure;
using TelteVex.Infrastructure.BaseVMs;

namespace TelteVex.ViewModels;

public class FlashWarningFormVM : BaseVM
{
    public RelayCommand ContinueCommand { get; }

    public FlashWarningFormVM()
    {
        ContinueCommand = new RelayCommand(_ => ExecuteContinue());
    }

    private void ExecuteContinue()
    {
        if (ValidateAll())
        {
            SignalClose = true;
        }
    }

    private bool ValidateAll()
    {
        return !HasErrors;
    }
}
