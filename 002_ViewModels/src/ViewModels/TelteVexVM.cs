/*
 * Reads connection data from the model, shows it as bindable text, and lists the manifest binaries
 * that match the connected board's hardware and model IDs. Each flashing, reboot and erase
 * command, and Reconnect, calls into the model inside a try/catch that shows an ErrorPageVM when
 * an exception is thrown. The flashing, reboot and erase commands also raise
 * IsOperationInProgress, which disables the guarded commands until they finish. Flashing progress
 * comes back through a ProgressReporter whose callback writes ProgressReport and Progress. Serial
 * connect and disconnect events re-run SetConnectionData. The light or dark theme is applied by
 * replacing merged resource dictionaries.
 */
using TelteVex.Infrastructure;
using TelteVex.Infrastructure.BaseVMs;
using TelteVex.Infrastructure.Services.MultiLayer;
using TelteVex.Infrastructure.Services.VMLayer;
using TelteVex.Models;
using TelteVex.ViewModels;
using ProtocolsLibrary.MIDALOR.Implementation;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.Reporter;
using SerialLibrary;
using System.Collections.ObjectModel;
using System.Windows;
using TelteVex.Definitions.BinariesManifest;
using ExtensionsLibrary;
using Microsoft.Win32;
using AtmelAPI;

namespace TelteVex.ViewModels
{
    public class TelteVexVM : BaseVM
    {
        // Private Variables
        private string _modelFullName;

        private int _protocolVersion;

        private string _currentMode;

        /// <summary>
        /// These hold display text rather than enum values: versions as "Major.Minor" and IDs as
        /// their GetDescription() text, which is why the update-to-latest methods re-read
        /// connection data instead of using these.
        /// </summary>
        private string _firmwareVersion;
        private string _firmwareHardwareID;
        private string _firmwareModelID;

        private string _bootloaderVersion;
        private string _bootloaderHardwareID;
        private string _bootloaderModelID;

        /// <summary>
        /// The current list selections, read directly by UpdateFirmware and UpdateBootloader when
        /// they flash.
        /// </summary>
        private FirmwareBinaryVM _selectedFirmwareVM;
        private BootloaderBinaryVM _selectedBootloaderVM;

        /// <summary>
        /// Written by the ProgressReporter callback that each flashing method creates.
        /// </summary>
        private string _progressReport;
        private double _progress;

        /// <summary>
        /// Changed only through IsOperationInProgress so that the command states are refreshed
        /// along with it.
        /// </summary>
        private bool _isOperationInProgress;

        /// <summary>
        /// Copied from the model's BuildType in the constructor; in Release, manifest-based flashes
        /// first ask for confirmation through FlashWarningFormVM.
        /// </summary>
        private Configuration _configurationMode;

        /// <summary>
        /// Starts false, so the constructor's SetTheme call loads the light styles; ToggleTheme
        /// flips it.
        /// </summary>
        private bool _isDarkMode;

        // Private Fields
        private readonly List<Guid> _usbActionGUIDs;


        /// <summary>
        /// Source of connection data and the target of the flash, reboot and erase calls made by
        /// the methods below.
        /// </summary>
        private readonly TelteVexModel _model;


        /// <summary>
        /// Captured in the constructor so that SetConnectionData, which may resume on another
        /// thread or run from a serial event, can post collection changes back to the constructing
        /// thread.
        /// </summary>
        private readonly SynchronizationContext? _uiContext;


        /// <summary>
        /// Supplies BinariesManifest, whose firmware and bootloader definitions are filtered here
        /// by hardware ID, model ID and version.
        /// </summary>
        private readonly FileService _fileService;

        /// <summary>
        /// ShowView returns a result that depends on the view: a confirmation for
        /// FlashWarningFormVM and a HardwareID for BoardSelectionFormVM.
        /// </summary>
        private readonly ViewService _viewService;

        // Public Variables 

        public string ModelFullName
        {
            get => _modelFullName;
            set
            {
                // PropertyChanged is raised only when the value actually differs, so re-reading
                // identical connection data does not refresh bindings; the other bindable
                // properties follow the same pattern.
                if (value != _modelFullName)
                {
                    _modelFullName = value;
                    OnPropertyChanged(nameof(ModelFullName));
                }
            }
        }

        public int ProtocolVersion
        {
            get => _protocolVersion;
            set
            {
                if (value != _protocolVersion)
                {
                    _protocolVersion = value;
                    OnPropertyChanged(nameof(ProtocolVersion));
                }
            }
        }

        public string CurrentMode
        {
            get => _currentMode;
            set
            {
                if (value != _currentMode)
                {
                    _currentMode = value;
                    OnPropertyChanged(nameof(CurrentMode));
                }
            }
        }


        public string FirmwareVersion
        {
            get => _firmwareVersion;
            set
            {
                if (value != _firmwareVersion)
                {
                    _firmwareVersion = value;
                    OnPropertyChanged(nameof(FirmwareVersion));
                }
            }
        }

        public string FirmwareHardwareID
        {
            get => _firmwareHardwareID;
            set
            {
                if (value != _firmwareHardwareID)
                {
                    _firmwareHardwareID = value;
                    OnPropertyChanged(nameof(FirmwareHardwareID));
                }
            }
        }

        public string FirmwareModelID
        {
            get => _firmwareModelID;
            set
            {
                if (value != _firmwareModelID)
                {
                    _firmwareModelID = value;
                    OnPropertyChanged(nameof(FirmwareModelID));
                }
            }
        }

        public string BootloaderVersion
        {
            get => _bootloaderVersion;
            set
            {
                if (value != _bootloaderVersion)
                {
                    _bootloaderVersion = value;
                    OnPropertyChanged(nameof(BootloaderVersion));
                }
            }
        }

        public string BootloaderHardwareID
        {
            get => _bootloaderHardwareID;
            set
            {
                if (value != _bootloaderHardwareID)
                {
                    _bootloaderHardwareID = value;
                    OnPropertyChanged(nameof(BootloaderHardwareID));
                }
            }
        }


        public string BootloaderModelID
        {
            get => _bootloaderModelID;
            set
            {
                if (value != _bootloaderModelID)
                {
                    _bootloaderModelID = value;
                    OnPropertyChanged(nameof(BootloaderModelID));
                }
            }
        }

        /// <summary>
        /// Null until the user picks an entry; with nothing selected, GetModel() throws inside
        /// UpdateFirmware's try block and the firmware error page is shown.
        /// </summary>
        public FirmwareBinaryVM SelectedFirmwareVM
        {
            get => _selectedFirmwareVM;
            set
            {
                if (value != _selectedFirmwareVM)
                {
                    _selectedFirmwareVM = value;
                    OnPropertyChanged(nameof(SelectedFirmwareVM));
                }
            }
        }

        /// <summary>
        /// Rebuilt on the UI thread by SetConnectionData, holding only the firmware definitions
        /// whose hardware and model IDs equal those the board reports.
        /// </summary>
        public ObservableCollection<FirmwareBinaryVM> FirmwareVMs { get; set; }

        public BootloaderBinaryVM SelectedBootloaderVM
        {
            get => _selectedBootloaderVM;
            set
            {
                if (value != _selectedBootloaderVM)
                {
                    _selectedBootloaderVM = value;
                    OnPropertyChanged(nameof(SelectedBootloaderVM));
                }
            }
        }
        /// <summary>
        /// Rebuilt the same way as FirmwareVMs, but filtered by the bootloader's hardware and model
        /// IDs.
        /// </summary>
        public ObservableCollection<BootloaderBinaryVM> BootloaderVMs { get; set; }

        public string ProgressReport
        {
            get => _progressReport;
            set
            {
                if (value != _progressReport)
                {
                    _progressReport = value;
                    OnPropertyChanged(nameof(ProgressReport));
                }
            }
        }

        /// <summary>
        /// Set from report.Progress on each report; its range is whatever the model's reports use.
        /// </summary>
        public double Progress
        {
            get => _progress;
            set
            {
                if (value != _progress)
                {
                    _progress = value;
                    OnPropertyChanged(nameof(Progress));
                }
            }
        }

        public bool IsOperationInProgress
        {
            get => _isOperationInProgress;
            set
            {
                if (value != _isOperationInProgress)
                {
                    _isOperationInProgress = value;
                    OnPropertyChanged(nameof(IsOperationInProgress));
                    // Each of these twelve commands uses !IsOperationInProgress as its CanExecute
                    // predicate, so they must re-query here; the theme and About commands have no
                    // predicate and stay enabled.
                    UpdateFirmwareCommand.RaiseCanExecuteChanged();
                    UpdateBootloaderCommand.RaiseCanExecuteChanged();
                    ReconnectCommand.RaiseCanExecuteChanged();
                    RebootIntoFirmwareModeCommand.RaiseCanExecuteChanged();
                    RebootIntoBootloaderModeCommand.RaiseCanExecuteChanged();
                    UpdateToLatestFirmwareCommand.RaiseCanExecuteChanged();
                    UpdateToLatestBootloaderCommand.RaiseCanExecuteChanged();
                    ProgramBlankBoardCommand.RaiseCanExecuteChanged();
                    ProductionProgramBoardCommand.RaiseCanExecuteChanged();
                    WriteCustomFirmwareCommand.RaiseCanExecuteChanged();
                    WriteCustomBootloaderCommand.RaiseCanExecuteChanged();
                    EraseChipCommand.RaiseCanExecuteChanged();
                }
            }
        }
        public Configuration ConfigurationMode
        {
            get => _configurationMode;
            set
            {
                if (value != _configurationMode)
                {
                    _configurationMode = value;
                    OnPropertyChanged(nameof(ConfigurationMode));
                }
            }
        }
        public RelayCommand RebootIntoFirmwareModeCommand { get; }
        public RelayCommand RebootIntoBootloaderModeCommand { get; }
        public RelayCommand UpdateFirmwareCommand { get; }
        public RelayCommand UpdateToLatestFirmwareCommand { get; }
        public RelayCommand WriteCustomFirmwareCommand { get; }
        public RelayCommand UpdateBootloaderCommand { get; }
        public RelayCommand WriteCustomBootloaderCommand { get; }
        public RelayCommand UpdateToLatestBootloaderCommand { get; }
        public RelayCommand ReconnectCommand { get; }
        public RelayCommand ProgramBlankBoardCommand { get; }
        public RelayCommand ProductionProgramBoardCommand { get; }
        public RelayCommand EraseChipCommand { get; }
        public RelayCommand ToggleThemeCommand { get; }
        public RelayCommand ShowAboutPageCommand { get; }

        /// <summary>
        /// The order matters: the UI context is captured before InitializeAsync can await, and the
        /// serial event handlers and theme are set up last.
        /// </summary>
        public TelteVexVM(TelteVexModel model, ViewService viewService, FileService fileService)
        {
            _viewService = viewService;
            _fileService = fileService;

            // This must run on the UI thread, because SetConnectionData posts every change to
            // FirmwareVMs and BootloaderVMs through this context.
            _uiContext = SynchronizationContext.Current;

            _model = model;
            ConfigurationMode = _model.BuildType;

            // Fire-and-forget: this returns at the first incomplete await. The Post callbacks in
            // SetConnectionData run only once they are dequeued, so on the UI thread the
            // collections created below already exist by the time they run.
            InitializeAsync();

            FirmwareVMs = new ObservableCollection<FirmwareBinaryVM>();
            BootloaderVMs = new ObservableCollection<BootloaderBinaryVM>();

            


            // The flashing, reboot, erase and reconnect commands share the !IsOperationInProgress
            // predicate, so starting any one of them greys out the rest.
            UpdateFirmwareCommand = new RelayCommand(_ => UpdateFirmware(), _ => !IsOperationInProgress);
            WriteCustomFirmwareCommand = new RelayCommand(_ => WriteCustomFirmware(), _ => !IsOperationInProgress);
            UpdateToLatestFirmwareCommand = new RelayCommand(_ => UpdateToLatestFirmware(), _ => !IsOperationInProgress);
            UpdateBootloaderCommand = new RelayCommand(_ => UpdateBootloader(), _ => !IsOperationInProgress);
            WriteCustomBootloaderCommand = new RelayCommand(_ => WriteCustomBootloader(), _ => !IsOperationInProgress);
            UpdateToLatestBootloaderCommand = new RelayCommand(_ => UpdateToLatestBootloader(), _ => !IsOperationInProgress);
            ReconnectCommand = new RelayCommand(_ => Reconnect(), _ => !IsOperationInProgress);
            RebootIntoFirmwareModeCommand = new RelayCommand(_ => RebootIntoFirmwareMode(), _ => !IsOperationInProgress);
            RebootIntoBootloaderModeCommand = new RelayCommand(_ => RebootIntoBootloaderMode(), _ => !IsOperationInProgress);
            ProgramBlankBoardCommand = new RelayCommand(_ => ProgramBoard(), _ => !IsOperationInProgress);
            ProductionProgramBoardCommand = new RelayCommand(_ => ProductionProgram(), _ => !IsOperationInProgress);
            EraseChipCommand = new RelayCommand(_ => EraseChip(), _ => !IsOperationInProgress);
            // These two have no CanExecute predicate, so they stay available during an operation.
            ToggleThemeCommand = new RelayCommand(_ => ToggleTheme());
            ShowAboutPageCommand = new RelayCommand(_ => ShowAboutPage());
            

            // Both connect and disconnect call SetConnectionData, so the displayed data and binary
            // lists refresh whenever a serial device appears or goes away. The returned GUIDs are
            // kept only so that they can be unregistered later.
            _usbActionGUIDs =
                [
                    SerialOperations.RegisterSerialEvent(SerialEventType.DeviceConnected, SetConnectionData),
                    SerialOperations.RegisterSerialEvent(SerialEventType.DeviceDisconnected, SetConnectionData)
                ];

            // Applies the initial light theme, since _isDarkMode is still false here.
            SetTheme();
        }

        /// <summary>
        /// Runs when the garbage collector finalizes this instance and removes both serial event
        /// registrations by their GUIDs.
        /// </summary>
        ~TelteVexVM()
        {
            _usbActionGUIDs.ForEach(SerialOperations.UnregisterSerialEvent);
        }

        #region Async methods
        /// <summary>
        /// Being async void, this lets nothing escape to the constructor; any failure of the first
        /// connection read is shown as an error page instead.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                await SetConnectionData();
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Connection Error",
                    "An error occurred connecting to controller",
                    ex));
            }
        }
        /// <summary>
        /// Awaits one connection read from the model, copies its fields into the bindable
        /// properties, then rebuilds both binary lists from the manifest. The lists are refreshed
        /// after the property updates, and asynchronously, so this method can return before
        /// FirmwareVMs and BootloaderVMs change.
        /// </summary>
        private async Task SetConnectionData()
        {
            MIDALORConnectionData connectionData = await _model.GetConnectionData();

            // A null model name is shown as an empty string; the other fields are formatted
            // without null checks.
            ModelFullName = connectionData.ModelFullName ?? string.Empty;
            ProtocolVersion = connectionData.ProtocolVersion;
            CurrentMode = connectionData.RunningBinaryType.GetDescription();
            // Only major and minor are shown; for example, a version with Major 3 and Minor 12
            // becomes "3.12".
            FirmwareVersion = $"{connectionData.FirmwareVersion.Major}.{connectionData.FirmwareVersion.Minor}";
            FirmwareHardwareID = connectionData.FirmwareHardwareID.GetDescription();
            FirmwareModelID = connectionData.FirmwareModelID.GetDescription();
            BootloaderVersion = $"{connectionData.BootloaderVersion.Major}.{connectionData.BootloaderVersion.Minor}";
            BootloaderHardwareID = connectionData.BootloaderHardwareID.GetDescription();
            BootloaderModelID = connectionData.BootloaderModelID.GetDescription();

            // WPF-bound ObservableCollections must be changed on the thread that owns them, so the
            // clear-and-refill runs through the captured UI context. The lambda captures
            // connectionData, so it filters with this read's IDs even if another read finishes
            // first.
            _uiContext.Post(_ =>
            {
                FirmwareVMs.Clear();
                foreach (FirmwareBinaryVM firmwareVM in _fileService.BinariesManifest.FirmwareBinaries
                    .Where(firmware => firmware.HardwareID == connectionData.FirmwareHardwareID)
                    .Where(firmware => firmware.ModelID == connectionData.FirmwareModelID)
                    .Select(firmwareBinary => new FirmwareBinaryVM(firmwareBinary))
                    )
                {
                    FirmwareVMs.Add(firmwareVM);
                }
            }, null);

            // This runs in a separate post that is queued after the firmware one, and it matches
            // the bootloader's own hardware and model IDs, which can differ from the firmware's.
            _uiContext.Post(_ =>
            {
                BootloaderVMs.Clear();
                foreach (BootloaderBinaryVM bootloaderVM in _fileService.BinariesManifest.BootloaderBinaries
                    .Where(bootloader => bootloader.HardwareID == connectionData.BootloaderHardwareID)
                    .Where(bootloader => bootloader.ModelID == connectionData.BootloaderModelID)
                    .Select(bootloaderBinary => new BootloaderBinaryVM(bootloaderBinary))
                    )
                {
                    BootloaderVMs.Add(bootloaderVM);
                }
            }, null);
        }
        /// <summary>
        /// Flashes the firmware selected in the list. Being async void, it keeps its own try/catch,
        /// so the error page replaces any unhandled exception and the finally block always clears
        /// the busy flag.
        /// </summary>
        private async void UpdateFirmware()
        {
            // The callback copies each report's message and progress into the bound properties;
            // the same reporter pattern appears in every flashing method.
            ProgressReporter progressReporter = new ProgressReporter(
                        report =>
                        {
                            ProgressReport = report.Message;
                            Progress = report.Progress;
                        });
            try
            {
                IsOperationInProgress = true;
                // Short-circuit evaluation: outside Release, ShowView is never called and the
                // flash starts at once; in Release, it starts only when the warning form returns
                // true.
                if (ConfigurationMode != Configuration.Release || _viewService.ShowView(new FlashWarningFormVM()))
                {
                    await _model.WriteFirmware(SelectedFirmwareVM.GetModel(), progressReporter);
                }
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Firmware Flash Error",
                    "An error occurred flashing firmware",
                    ex));
            }
            finally
            {
                // Runs after success, cancellation at the warning form, or an exception, so the
                // commands are always re-enabled and the reporter is completed.
                IsOperationInProgress = false;
                progressReporter.Complete();
            }
        }
        /// <summary>
        /// Flashes a .bin file chosen by the user through the model's file-path overload. No
        /// FlashWarningFormVM is shown here in any configuration.
        /// </summary>
        private async void WriteCustomFirmware()
        {
            ProgressReporter progressReporter = new ProgressReporter(
                        report =>
                        {
                            ProgressReport = report.Message;
                            Progress = report.Progress;
                        });
            try
            {
                IsOperationInProgress = true;
                OpenFileDialog openFileDlg = new OpenFileDialog
                {
                    Title = "Select Binary",
                    Filter = "Binary files (*.bin)|*.bin"
                };
                Nullable<bool> result = openFileDlg.ShowDialog();
                // ShowDialog returns a nullable bool; only an explicit true writes the file, so
                // closing the dialog with false or null just ends the operation.
                if (result == true)
                {
                    await _model.WriteFirmware(openFileDlg.FileName, progressReporter);
                }
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Firmware Flash Error",
                    "An error occurred flashing firmware",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
                progressReporter.Complete();
            }
        }
        /// <summary>
        /// Finds the newest manifest firmware for the connected board and flashes it after the same
        /// Release-only confirmation.
        /// </summary>
        private async void UpdateToLatestFirmware()
        {
            ProgressReporter progressReporter = new ProgressReporter(
                        report =>
                        {
                            ProgressReport = report.Message;
                            Progress = report.Progress;
                        });
            try
            {
                IsOperationInProgress = true;
                // Read fresh because the bound ID properties hold description strings, while the
                // manifest filter compares enum values.
                MIDALORConnectionData connectionData = await _model.GetConnectionData();
                // Versions are ordered by Major, then by Minor as numbers; from 1.9, 1.10 and 2.0
                // this picks 2.0, and between 1.9 and 1.10 it picks 1.10. If no entry matches,
                // First() throws InvalidOperationException and the catch shows the error page.
                FirmwareBinaryDefinition firmware = _fileService.BinariesManifest.FirmwareBinaries
                    .Where(firmware => firmware.ModelID == connectionData.FirmwareModelID)
                    .Where(firmware => firmware.HardwareID == connectionData.FirmwareHardwareID)
                    .OrderByDescending(firmware => firmware.Version.Major)
                    .ThenByDescending(firmware => firmware.Version.Minor)
                    .First();
                if (ConfigurationMode != Configuration.Release || _viewService.ShowView(new FlashWarningFormVM()))
                {
                    await _model.WriteFirmware(firmware, progressReporter);
                }
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Firmware Flash Error",
                    "An error occurred flashing firmware",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
                progressReporter.Complete();
            }
        }
        /// <summary>
        /// Bootloader counterpart of UpdateFirmware: it flashes SelectedBootloaderVM under the same
        /// Release-only confirmation, and a null selection ends in the bootloader error page.
        /// </summary>
        private async void UpdateBootloader()
        {
            ProgressReporter progressReporter = new ProgressReporter(
                        report =>
                        {
                            ProgressReport = report.Message;
                            Progress = report.Progress;
                        });
            try
            {
                IsOperationInProgress = true;
                if (ConfigurationMode != Configuration.Release || _viewService.ShowView(new FlashWarningFormVM()))
                {
                    await _model.WriteBootloader(SelectedBootloaderVM.GetModel(), progressReporter);
                }
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Bootloader Flash Error",
                    "An error occurred flashing bootloader",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
                progressReporter.Complete();
            }
        }
        /// <summary>
        /// Bootloader counterpart of WriteCustomFirmware: the user picks a .bin file, and it is
        /// written without a warning form.
        /// </summary>
        private async void WriteCustomBootloader()
        {
            ProgressReporter progressReporter = new ProgressReporter(
                        report =>
                        {
                            ProgressReport = report.Message;
                            Progress = report.Progress;
                        });
            try
            {
                IsOperationInProgress = true;
                OpenFileDialog openFileDlg = new OpenFileDialog
                {
                    Title = "Select Binary",
                    Filter = "Binary files (*.bin)|*.bin"
                };
                Nullable<bool> result = openFileDlg.ShowDialog();
                if (result == true)
                {
                    await _model.WriteBootloader(openFileDlg.FileName, progressReporter);
                }
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Bootloader Flash Error",
                    "An error occurred flashing bootloader",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
                progressReporter.Complete();
            }
        }
        /// <summary>
        /// Chooses the newest bootloader matching the freshly read bootloader IDs, with the same
        /// Major-then-Minor ordering and the same throw-on-empty behaviour as
        /// UpdateToLatestFirmware.
        /// </summary>
        private async void UpdateToLatestBootloader()
        {
            ProgressReporter progressReporter = new ProgressReporter(
                        report =>
                        {
                            ProgressReport = report.Message;
                            Progress = report.Progress;
                        });
            try
            {
                IsOperationInProgress = true;
                MIDALORConnectionData connectionData = await _model.GetConnectionData();
                BootloaderBinaryDefinition bootloader = _fileService.BinariesManifest.BootloaderBinaries
                    .Where(bootloader => bootloader.ModelID == connectionData.BootloaderModelID)
                    .Where(bootloader => bootloader.HardwareID == connectionData.BootloaderHardwareID)
                    .OrderByDescending(bootloader => bootloader.Version.Major)
                    .ThenByDescending(bootloader => bootloader.Version.Minor)
                    .First();
                if (ConfigurationMode != Configuration.Release || _viewService.ShowView(new FlashWarningFormVM()))
                {
                    await _model.WriteBootloader(bootloader, progressReporter);
                }
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Bootloader Flash Error",
                    "An error occurred flashing bootloader",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
                progressReporter.Complete();
            }
        }
        /// <summary>
        /// No ProgressReporter is created here, so ProgressReport and Progress keep whatever values
        /// the last flash left.
        /// </summary>
        private async void RebootIntoFirmwareMode()
        {
            try
            {
                IsOperationInProgress = true;
                await _model.RebootIntoFirmwareMode();
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Firmware Reboot Error",
                    "An error occurred rebooting into firmware mode",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
            }
        }
        /// <summary>
        /// Mirrors RebootIntoFirmwareMode but asks the model to restart into the bootloader.
        /// </summary>
        private async void RebootIntoBootloaderMode()
        {
            try
            {
                IsOperationInProgress = true;
                await _model.RebootIntoBootloaderMode();
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Bootloader Reboot Error",
                    "An error occurred rebooting into bootloader mode",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
            }
        }
        /// <summary>
        /// Clears every displayed field first, so a failed read leaves blanks rather than the
        /// previous board's data. The binary lists are not cleared here; they change only if
        /// SetConnectionData gets far enough to post its refills.
        /// </summary>
        private async void Reconnect()
        {
            try
            {
                ModelFullName = string.Empty;
                ProtocolVersion = 0;
                CurrentMode = string.Empty;

                FirmwareVersion = string.Empty;
                FirmwareHardwareID = string.Empty;
                FirmwareModelID = string.Empty;

                BootloaderVersion = string.Empty;
                BootloaderHardwareID = string.Empty;
                BootloaderModelID = string.Empty;

                await SetConnectionData();
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Reconnect Error",
                    "An error occurred connecting to controller",
                    ex));
            }
        }
        /// <summary>
        /// Flashes a bootloader over the ATMEL path for the board type chosen in
        /// BoardSelectionFormVM. An Invalid choice does nothing, with no error shown.
        /// </summary>
        private void ProgramBoard()
        {
            ProgressReporter progressReporter = new ProgressReporter(
                        report =>
                        {
                            ProgressReport = report.Message;
                            Progress = report.Progress;
                        });
            try
            {
                IsOperationInProgress = true;
                BoardSelectionFormVM boardSelectionVM = new BoardSelectionFormVM();
                var hardwareID = _viewService.ShowView(boardSelectionVM);
                if (hardwareID != HardwareID.Invalid)
                {
                    // This call is synchronous and is not awaited, so the finally block runs once
                    // it returns.
                    _model.ATMELFlashBootloader(hardwareID);
                }

            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Program Board Error",
                    "An error occurred programming board",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
                progressReporter.Complete();
            }
        }
        /// <summary>
        /// Full production sequence for a board chosen in BoardSelectionFormVM: ATMEL bootloader
        /// flash, a fixed wait, the newest matching firmware, then the newest bootloader for the
        /// IDs the board reports afterwards. Unlike ProgramBoard, an Invalid choice is treated as
        /// an error and shown on the error page.
        /// </summary>
        private async void ProductionProgram()
        {
            ProgressReporter progressReporter = new ProgressReporter(
                        report =>
                        {
                            ProgressReport = report.Message;
                            Progress = report.Progress;
                        });
            try
            {
                IsOperationInProgress = true;
                BoardSelectionFormVM boardSelectionVM = new BoardSelectionFormVM();
                var hardwareID = _viewService.ShowView(boardSelectionVM);
                if (hardwareID != HardwareID.Invalid)
                {
                    // The ATMEL flash is synchronous; the 10000 ms delay that follows gives the
                    // board ten seconds before the protocol-based writes begin.
                    _model.ATMELFlashBootloader(hardwareID);
                    await Task.Delay(10000);

                    // For these two hardware IDs, the firmware must also carry the ModelID named
                    // below; any other hardware ID accepts whichever model ID has the highest
                    // version.
                    if (hardwareID == HardwareID.ATACMv10 || hardwareID == HardwareID.ATACMv20)
                    {
                       var firmware = _fileService.BinariesManifest.FirmwareBinaries
                       .Where(firmware => firmware.ModelID == ModelID.ALWAYS_INTEGRATED_BASED_ATACM_ROBOT_CONTROLLER)
                       .Where(firmware => firmware.HardwareID == hardwareID)
                       .OrderByDescending(firmware => firmware.Version.Major)
                       .ThenByDescending(firmware => firmware.Version.Minor)
                       .First();

                        await _model.WriteFirmware(firmware, progressReporter);
                    }
                    else
                    {
                        
                        // The same Major-then-Minor ordering is used here, but only the hardware
                        // ID is filtered, so entries for different model IDs compete on version
                        // alone.
                        FirmwareBinaryDefinition firmware = _fileService.BinariesManifest.FirmwareBinaries
                        .Where(firmware => firmware.HardwareID == hardwareID)
                        .OrderByDescending(firmware => firmware.Version.Major)
                        .ThenByDescending(firmware => firmware.Version.Minor)
                        .First();
                        await _model.WriteFirmware(firmware, progressReporter);
                    }
                    
                    // Re-read the open com port to get the correct bootloader version
                    MIDALORConnectionData connectionData = await _model.GetConnectionData();
                    
                    // The bootloader is chosen from IDs read back from the board after the
                    // firmware write, not from the hardware ID picked in the dialog.
                    BootloaderBinaryDefinition bootloader = _fileService.BinariesManifest.BootloaderBinaries
                    .Where(bootloader => bootloader.ModelID == connectionData.BootloaderModelID)
                    .Where(bootloader => bootloader.HardwareID == connectionData.BootloaderHardwareID)
                    .OrderByDescending(bootloader => bootloader.Version.Major)
                    .ThenByDescending(bootloader => bootloader.Version.Minor)
                    .First();
                    await _model.WriteBootloader(bootloader, progressReporter);
                    // Reached only after all three writes finish without throwing; any earlier
                    // exception goes to the catch and skips this message.
                    MessageBox.Show("The board was successfully programed", "Program Board Success");
                }
                else
                {
                    // The message uses the description of Invalid, so the error page reports which
                    // selection was rejected.
                    throw new Exception("Cannot program hardware type " + hardwareID.GetDescription());
                }

            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Program Board Error",
                    "An error occurred programming board",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
                progressReporter.Complete();
            }
        }
        /// <summary>
        /// Erases the chip over the ATMEL path for the chosen board type. An Invalid choice is
        /// skipped silently, and there is no progress reporting.
        /// </summary>
        private void EraseChip()
        {
            try
            {
                IsOperationInProgress = true;
                BoardSelectionFormVM boardSelectionVM = new BoardSelectionFormVM();
                var hardwareID = _viewService.ShowView(boardSelectionVM);
                if (hardwareID != HardwareID.Invalid)
                {
                    _model.ATMELEraseChip(hardwareID);
                }
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Erase Chip Error",
                    "An error occurred erasing chip",
                    ex));
            }
            finally
            {
                IsOperationInProgress = false;
            }
        }

        #endregion
        #region Non-async methods
        /// <summary>
        /// The flag is flipped before SetTheme runs, so an exception there leaves _isDarkMode at
        /// the new value even though the styles may not have changed.
        /// </summary>
        private void ToggleTheme()
        {
            try
            {
                _isDarkMode = !_isDarkMode;
                SetTheme();
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "Theme Error",
                    "An error occurred changing theme",
                    ex));
            }
        }
        /// <summary>
        /// The About page gets the same model and services, so it works with the shared instances
        /// rather than new ones.
        /// </summary>
        private void ShowAboutPage()
        {
            try
            {
                AboutPageVM aboutPageVM = new AboutPageVM(_model, _viewService, _fileService);
                _viewService.ShowView(aboutPageVM);
            }
            catch (Exception ex)
            {
                _viewService.ShowView(new ErrorPageVM(
                    "About Page Error",
                    "An error occurred viewing about page",
                    ex));
            }
        }

        /// <summary>
        /// Removes every merged dictionary that contains the key "ThemeID", then adds the dark or
        /// light style file. A style file that lacked that key would never be removed, so repeated
        /// toggles would stack dictionaries.
        /// </summary>
        private void SetTheme()
        {
            // The matches are copied into a list first, because removing items from
            // MergedDictionaries while enumerating it would throw.
            List<ResourceDictionary> dictionariesToRemove = [.. Application.Current.Resources.MergedDictionaries
            .Where(dictionary => dictionary.Contains("ThemeID"))
            ];
            foreach (var dict in dictionariesToRemove)
            {
                Application.Current.Resources.MergedDictionaries.Remove(dict);
            }
            if (_isDarkMode)
            {
                // A relative URI, resolved against this dictionary's base location, selects the
                // dark style file.
                ResourceDictionary styleDictionary = new ResourceDictionary
                {
                    Source = new Uri("../Resources/ResourceDictionaries/DarkModeStyles.xaml", UriKind.Relative)
                };
                Application.Current.Resources.MergedDictionaries.Add(styleDictionary);
            }
            else
            {

                ResourceDictionary styleDictionary = new ResourceDictionary
                {
                    Source = new Uri("../Resources/ResourceDictionaries/LightModeStyles.xaml", UriKind.Relative)
                };
                Application.Current.Resources.MergedDictionaries.Add(styleDictionary);
            }
        }
        #endregion

    }
}
