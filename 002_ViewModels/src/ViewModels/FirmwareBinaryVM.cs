/*
 * Presents a firmware binary definition for display. It shows the version as major.minor, and the
 * hardware and model IDs by their descriptions.
 */
using ExtensionsLibrary;

using TelteVex.Definitions.BinariesManifest;
using TelteVex.Infrastructure.BaseVMs;

using ProtocolsLibrary.MIDALOR;

namespace TelteVex.ViewModels;

public class FirmwareBinaryVM : BaseVM
{
    private readonly FirmwareBinaryDefinition _model;

    public string Version => $"{_model.Version.Item1}.{_model.Version.Item2}";
    public string HardwareID => _model.HardwareID.GetDescription()!;
    public string ModelID => _model.ModelID.GetDescription()!;

    /// <summary>
    /// The minor part is padded to two digits here only. Version (1, 5) shows "1.05" in this name
    /// but "1.5" in Version.
    /// </summary>
    public string DisplayName => $"{_model.ModelID.GetDescription()} {_model.Version.Item1}.{_model.Version.Item2.ToString().PadLeft(2, '0')}";

    public FirmwareBinaryVM(FirmwareBinaryDefinition firmwareBinary)
    {
        _model = firmwareBinary;
    }

    public FirmwareBinaryDefinition GetModel()
    {
        return _model;
    }
}
