/*
 * Wraps one HardwareID for display, showing its description as the name and returning the raw
 * value through GetModel.
 */
using ExtensionsLibrary;

using TelteVex.Infrastructure.BaseVMs;

using ProtocolsLibrary.MIDALOR;

namespace TelteVex.ViewModels;

public class BoardSubVM : BaseVM
{
    private readonly HardwareID _model;

    public string Name => _model.GetDescription()!;

    public BoardSubVM(HardwareID hardwareID)
    {
        _model = hardwareID;
    }

    public HardwareID GetModel()
    {
        return _model;
    }
}
