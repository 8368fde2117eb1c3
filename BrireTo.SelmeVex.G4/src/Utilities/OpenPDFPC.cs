/*
 * Opens a generated PDF with the shell's default application, following the "OpenPdfPreference"
 * setting under "Options".
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class OpenPDFPC : IOpenPDF
    {
        private readonly IPersistenceManager _options;

        public OpenPDFPC(IPersistenceManager options)
        {
            _options = options;
        }

        public void OpenPDF(string filePath)
        {
            // When the setting is missing, the Never check is skipped and the file is opened. The
            // Prompt check below then sees whatever value TryGet left in preference.
            if (!_options.TryGet("Options", "OpenPdfPreference", out AutoOpenFile preference) || preference != AutoOpenFile.Never)
            {
                bool doit = true;
                if (preference == AutoOpenFile.Prompt)
                {
                    // With Ask, the file is opened only when the user answers Yes.
                    doit = MessageDialogViewModel.Show(string.Format(Resources.GIDS_OpenFileNow, Path.GetFileName(filePath)),
                        button: LDMessageBoxButton.YesNo) == LDMessageBoxResult.Yes;
                }

                if (doit)
                {
                    // UseShellExecute lets the file path itself be started, so the application
                    // associated with the file type opens it.
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    });
                }
            }
        }
    }
}
