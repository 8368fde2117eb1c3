/*
 * Edits a meter's calibration settings through MeterViewModel. The constructor binds the view
 * model and starts a background load of the settings from the meter, after which the microphone
 * matching the stored name is selected in the combo box. Changing the selection is passed to the
 * view model by index. Upload copies the chosen microphone's name into the settings, sends them to
 * the meter without awaiting, and closes the window.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BrireTo.SelmeVex.G4.Controls;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for CalEditSettingsDlg.xaml
    /// </summary>
    /// 
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class CalEditSettingsDlg : Window
    {
        private MeterViewModel _vm;

        public CalEditSettingsDlg(MeterViewModel viewModel)
        {
            InitializeComponent();
            this.Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_editCalibrationSettings;

            // Set the data context to the view model
            this.DataContext = viewModel;
            _vm = viewModel;

            // The load runs on a pool thread so the constructor returns at once, and the window
            // can appear before the settings arrive.
            Task.Run(async () => 
            { 
                await SetupUiResults(); 
            });
         }
       
        public async Task SetupUiResults()
        {
            await _vm.GetCalSettingsFromMeter();

            // Set selected microphone value here
            for (var i = 0; i < _vm.CalSettings.MicrophonesList.Count; i++)
            {
                if(_vm.CalSettings.MicrophonesList[i].Name == _vm.CalSettings.SelectedMicName)
                {
                    // update on UI thread
                    var result = Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // The lambda captures i, but the loop breaks right after queuing, so the
                        // queued call still sees the matched index.
                        this.cbMicSelect.SelectedIndex = i;
                    });

                    break;
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            // Name is read from the selected item when there is one.
            if (this.cbMicSelect.SelectedItem is MicrophoneModel selectedMic)
                _vm.CalSettings.SelectedMicName = selectedMic.Name;
            _vm.SendCalSettingsToMeter().SafeFireAndForget();
            this.Close();
        }

        private void MicComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedIndex = (sender as ComboBox).SelectedIndex;
            _vm.MicSelectionChanged(selectedIndex);
        }
    }
}
