namespace BrireTo.SelmeVex.G4.ViewModels
{
    // Codes the meter tab sends (MeterViewModel.LegacyCommands.cs). The one-stop format values are those 018's
    // M831CMeterModel sends (category 0, Format 129, FormatRestore 130, id 1001); the keypad ids, the no-Wi-Fi
    // category and the internal-restore type and option are stated in no file, so they follow on.
    public enum KbCommands { LEFT, UP, RIGHT, DOWN, ENTER, TOOLS, RESETBUTTON, SOFTKEYLEFT, SOFTKEYMIDDLE, SOFTKEYRIGHT }

    public enum CommandCategory { ONE_STOP_FORMAT_RESET = 0, ONE_STOP_FORMAT_RESET_NOWIFI }

    public enum FormatOneStopResetCommand { Format = 129, FormatRestore = 130 }

    public enum CmdKeys { ONE_STOP_FORMAT_RESET = 1001 }

    public enum RestoreInternalType { EXTERNAL }

    public enum RestoreInternalOption { SAVE_CALIBRATION_VALUES }
}
