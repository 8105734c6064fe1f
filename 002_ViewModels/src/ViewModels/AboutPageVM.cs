/*
 * Prepares text for an about view and a command to open the user guide. The version and build
 * strings are built once, in the constructor, from the model. The command passes the file
 * service's user guide path to the view service to open.
 */
using System.Windows.Input;

using ExtensionsLibrary;

using TelteVex.Infrastructure;
using TelteVex.Infrastructure.BaseVMs;
using TelteVex.Infrastructure.Services.MultiLayer;
using TelteVex.Infrastructure.Services.VMLayer;
using TelteVex.Models;

namespace TelteVex.ViewModels;

public class AboutPageVM : BaseVM
{
    private readonly FileService _fileService;
    private readonly ViewService _viewService;

    public ICommand OpenUserGuideCommand { get; }

    public string Version { get; }
    public string Build { get; }

    public AboutPageVM(TelteVexModel model, ViewService viewService, FileService fileService)
    {
        _viewService = viewService;
        _fileService = fileService;

        Version = $"{model.Version.Item1}.{model.Version.Item2}.{model.Version.Item3}.{model.Version.Item4}";
        Build = model.BuildType.GetDescription();

        OpenUserGuideCommand = new RelayCommand(_ => OpenUserGuide());
    }

    public void OpenUserGuide()
    {
        _viewService.LaunchExternalLink(_fileService.UserGuideFilePath);
    }
}
