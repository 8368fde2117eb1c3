/*
 * A WPF window that works through a list of files held by its view model, letting the user open,
 * export to .xlsx, or ignore each one. Every row button carries its model in Tag, and each action
 * removes that row; removing the last row closes the window. A single export asks for a target
 * with a save dialog, then passes it to DoExport. Export all builds a sibling .xlsx path for every
 * file, confirms once if any target already exists, runs all exports concurrently, and closes
 * after a completion message.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

using BrireTo.SelmeVex.G4.Dialogs;

using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.ObviRa.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Utilities;

using BrireTo.Tools.WinSpecific.Utilities;

using Microsoft.Win32;


namespace BrireTo.SelmeVex.G4.Views.Dialogs;

[ViewModelType(typeof(FileReExportViewModel))]
[SupportedOSPlatform("windows10.0.19041")]
public partial class FileReExportDialog : Window
{
    /// <summary>
    /// Null when DataContext holds another type; the handlers dereference it with ! and assume it
    /// is set.
    /// </summary>
    private FileReExportViewModel? ViewModel => DataContext as FileReExportViewModel;

    public FileReExportDialog()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Keeps the folder and swaps the extension, e.g. C:\data\run1.csv becomes C:\data\run1.xlsx,
    /// and a bare run1.csv becomes run1.xlsx.
    /// </summary>
    private string GenerateExportName(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
        var newFileName = Path.GetFileNameWithoutExtension(filePath) + ".xlsx";

        return Path.Combine(directory, newFileName);
    }

    private void ExportAll_Click(object sender, RoutedEventArgs e)
    {
        var filesExportedToName = ViewModel!.Files.Select(f => (f, file: f.FilePath, exportName: GenerateExportName(f.FilePath))).ToArray();
        // The overwrite prompt appears only if some target exists; answering No exports nothing.
        var result = filesExportedToName.Any(f => File.Exists(f.exportName))
            ? MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_DataExportAllMsg, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_confirm, MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBoxResult.Yes;
        if (result == MessageBoxResult.Yes)
        {
            var tasks = new List<Task>();
            foreach (var (f, file, exportName) in filesExportedToName)
            {
                // Passing false stops per-file prompts and keeps RemoveItem from closing the
                // window while other exports are still running.
                var task = DoExport(f, exportName, false);
                tasks.Add(task);
            }
            Task.WhenAll(tasks).ContinueWithAsync(() =>
            {
                MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_DataExportComplete, "", MessageBoxButton.OK, MessageBoxImage.None);
                // Close is queued through the dispatcher rather than called directly from the
                // continuation.
                Dispatcher.BeginInvoke(Close);
            }).SafeFireAndForget();
        }
    }

    private void RemoveItem(FileReExportModel file, bool closeWhenEmpty = true)
    {
        ViewModel!.Files.Remove(file);
        // Only closes when asked to and the list is now empty.
        if (closeWhenEmpty && ViewModel.Files.Count == 0)
            Close();
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is FileReExportModel file)
        {
            var path = file.FilePath;
            // The open is not awaited, so the row is removed at once.
            MainWindow.StaticMainWindow.OpenFile(path).SafeFireAndForget();
            RemoveItem(file);
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is FileReExportModel file)
            HandleExport(file).SafeFireAndForget();
    }

    private void IgnoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is FileReExportModel file)
        {
            // Ignored files are marked done, just like successful exports.
            file.Done = true;
            RemoveItem(file);
        }
    }

    private async Task HandleExport(FileReExportModel? file)
    {
        var path = file!.FilePath;
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var newFileName = Path.GetFileNameWithoutExtension(path) + ".xlsx";

        var ofd = new SaveFileDialog
        {
            InitialDirectory = directory,
            AddExtension = true,
            DefaultExt = "xlsx",
            FileName = newFileName,
            Filter = "Exported Spreadsheet Data Files|*.xlsx",
            Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_exportingSpreadsheets
        };

        // If the user cancels the save dialog, the row stays in the list.
        if (ofd.ShowDialogSafe() == true)
            await DoExport(file, ofd.FileName);
    }

    private async Task DoExport(FileReExportModel? file, string exportPathOrig, bool exportSingle = true)
    {
        var pathOrig = file!.FilePath;
        var (success, exported, _) = await MainWindow.StaticMainWindow.TranslateAndExportFileToXlsx(pathOrig, exportPathOrig);
        // Only the first exported path is checked, and Done is set only when that file exists on
        // disk.
        if (success && exported.Count > 0)
        {
            var exportedToPath = exported[0];
            if (File.Exists(exportedToPath))
            {
                file.Done = true;
                if (exportSingle)
                {
                    var result = MsgBox.Show(string.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_DataExportViewFile, exportedToPath), "", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exportedToPath,
                            UseShellExecute = true
                        });
                }

            }
        }
        // Runs whether or not the export succeeded, so failed files also leave the list.
        RemoveItem(file, exportSingle);
    }
}
