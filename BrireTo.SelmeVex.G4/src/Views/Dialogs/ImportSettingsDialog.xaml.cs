/*
 * Shows the import-settings window modally for a given view model. The static helper activates the
 * view model, sets it as the data context, parents the window to the main window, and returns the
 * dialog result.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SDK.LorvaDex.MVVM;
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ImportSettingsDialog.xaml
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class ImportSettingsDialog : Window
    {
        public ImportSettingsDialog()
        {
            InitializeComponent();

        }

        public static bool? ShowDialog(ImportSettingsDialogViewModel vm)
        {
            var dialog = new ImportSettingsDialog();
            vm.Activator.Activate();
            dialog.DataContext = vm;

            // Setting Owner keeps the dialog above the main window and ties it to that window's
            // lifetime in WPF.
            dialog.Owner = MainWindow.StaticMainWindow;
            return dialog.ShowDialogSafe();  // Use extension method
        }
    }
}
