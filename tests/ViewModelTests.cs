/*
 * Drives view models directly through their commands and properties. The board selection tests
 * check the OK command's validation error and close signal. The about page test checks the
 * displayed version and build against attributes of the model's assembly.
 */
using System.Reflection;
using CRCLibrary;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;
using TelteVex.Infrastructure.Services.MultiLayer;
using TelteVex.Infrastructure.Services.VMLayer;
using TelteVex.Models;
using TelteVex.ViewModels;

namespace TelteVex.Tests;

public class ViewModelTests
{
    [Theory]
    [InlineData(null, "Must select a board")]
    [InlineData(HardwareID.Invalid, "Cannot choose selected board")]
    public void BoardSelectionOkWithoutABoardGivesAnErrorAndStaysOpen(HardwareID? hardwareID, string error)
    {
        BoardSelectionFormVM viewModel = new();
        // A null ID matches no board, so the selection stays null, while Invalid picks whichever
        // board reports that ID.
        viewModel.SelectedBoardVM = viewModel.BoardVMs.SingleOrDefault(board => board.GetModel() == hardwareID);

        viewModel.OKCommand.Execute(null);

        Assert.Equal(error, Assert.Single(viewModel.GetErrors(nameof(BoardSelectionFormVM.SelectedBoardVM)).Cast<string>()));
        Assert.False(viewModel.SignalClose);
    }

    [Fact]
    public void BoardSelectionOkWithABoardClosesAndGivesThatBoard()
    {
        BoardSelectionFormVM viewModel = new();
        // This first OK press with no board raises an error, so the later press must also clear it
        // for HasErrors to be false.
        viewModel.OKCommand.Execute(null);
        viewModel.SelectedBoardVM = viewModel.BoardVMs.Single(board => board.GetModel() == HardwareID.SAMD51v2);

        viewModel.OKCommand.Execute(null);

        Assert.False(viewModel.HasErrors);
        Assert.True(viewModel.SignalClose);
        Assert.Equal(HardwareID.SAMD51v2, viewModel.GetValue());
    }

    [Fact]
    public void AboutPageShowsTheAssemblysVersionAndBuild()
    {
        // FileService reads this manifest, so an empty one is written before FileService is
        // constructed.
        TestBinaries.WriteManifest();
        FileService fileService = new();
        TelteVexModel model = new(fileService, new MIDALORLibrary(), new CRCOperations());
        Assembly assembly = typeof(TelteVexModel).Assembly;

        AboutPageVM viewModel = new(model, new ViewService(), fileService);

        Assert.Equal(assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()!.Version, viewModel.Version);
        Assert.Equal(assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration, viewModel.Build);
    }
}
