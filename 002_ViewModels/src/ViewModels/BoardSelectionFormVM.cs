/*
 * Backs a board picker. It lists one entry per HardwareID value and validates the chosen board
 * when OK runs. SignalClose is set only when validation leaves no errors. GetValue dereferences
 * the selection without a null check, so it is meant to be read after OK has passed validation.
 */
using System.Collections.ObjectModel;

using TelteVex.Infrastructure;
using TelteVex.Infrastructure.BaseVMs;

using ProtocolsLibrary.MIDALOR;

namespace TelteVex.ViewModels;

public class BoardSelectionFormVM : BaseVM
{
    private BoardSubVM? _selectedBoardVM;

    public RelayCommand OKCommand { get; }

    public BoardSubVM? SelectedBoardVM
    {
        get => _selectedBoardVM;
        set
        {
            if (_selectedBoardVM != value)
            {
                _selectedBoardVM = value;
                OnPropertyChanged(nameof(SelectedBoardVM));
            }
        }
    }

    public ObservableCollection<BoardSubVM> BoardVMs { get; set; }

    public BoardSelectionFormVM()
    {
        OKCommand = new RelayCommand(_ => ExecuteOk());

        // Every enum value is listed, Invalid included. ValidateSelectedBoard is what rejects
        // Invalid.
        BoardVMs = new(Enum.GetValues<HardwareID>().Select((hardwareID) => new BoardSubVM(hardwareID)));
    }

    private void ExecuteOk()
    {
        if (ValidateAll())
        {
            SignalClose = true;
        }
    }

    private void ValidateSelectedBoard()
    {
        // Clearing first stops an error from an earlier failed OK from blocking a later valid
        // choice.
        ClearErrors(nameof(SelectedBoardVM));
        if (SelectedBoardVM == null)
        {
            AddError(nameof(SelectedBoardVM), "Must select a board");
            return;
        }

        HardwareID selectedBoard = SelectedBoardVM.GetModel();
        if (selectedBoard == HardwareID.Invalid)
        {
            AddError(nameof(SelectedBoardVM), "Cannot choose selected board");
        }
    }

    private bool ValidateAll()
    {
        ValidateSelectedBoard();

        return !HasErrors;
    }

    public HardwareID GetValue()
    {
        return SelectedBoardVM!.GetModel();
    }
}
