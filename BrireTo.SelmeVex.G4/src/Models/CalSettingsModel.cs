using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrireTo.SelmeVex.G4.Models;

/// <summary>
/// A meter's calibration settings as the calibrator view and the edit-settings dialog show them:
/// the calibrators known to the meter (the first is the one in use) and its microphones, with
/// which calibration buttons are enabled.
/// </summary>
public class CalSettingsModel : ObservableObject
{
    private int _selectedCalibrator;
    private float _calibratorLevel;
    private string _selectedMicName = string.Empty;
    private bool _enableCalibrateButton;
    private bool _enableCalCheckButton;
    private bool _enableEditCalSettingsButton;

    public ObservableCollection<CalibratorModel> CalibratorList { get; } = new();
    public ObservableCollection<MicrophoneModel> MicrophonesList { get; } = new();

    /// <summary>Index into CalibratorList; -1 for none.</summary>
    public int SelectedCalibrator { get => _selectedCalibrator; set => SetProperty(ref _selectedCalibrator, value); }
    /// <summary>Level in dB of the selected calibrator.</summary>
    public float CalibratorLevel { get => _calibratorLevel; set => SetProperty(ref _calibratorLevel, value); }
    public string SelectedMicName { get => _selectedMicName; set => SetProperty(ref _selectedMicName, value); }

    public bool EnableCalibrateButton { get => _enableCalibrateButton; set => SetProperty(ref _enableCalibrateButton, value); }
    public bool EnableCalCheckButton { get => _enableCalCheckButton; set => SetProperty(ref _enableCalCheckButton, value); }
    public bool EnableEditCalSettingsButton { get => _enableEditCalSettingsButton; set => SetProperty(ref _enableEditCalSettingsButton, value); }
}

/// <summary>A calibrator: its name and the level in dB it produces.</summary>
public class CalibratorModel
{
    public string Name { get; set; } = string.Empty;
    public float Level { get; set; }

    public override string ToString() => Name;
}

/// <summary>A microphone the meter knows, by name.</summary>
public class MicrophoneModel
{
    public string Name { get; set; } = string.Empty;

    public override string ToString() => Name;
}
