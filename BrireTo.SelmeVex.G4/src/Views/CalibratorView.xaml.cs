/*
 * Handles the calibrator panel, whose DataContext is used as a MeterViewModel. The calibrate and
 * cal-check buttons mark a calibration as pending and broadcast "Begin831ACalibration" with "CAL"
 * or "CALCHK", and a receiver elsewhere acts on that message. The settings button opens a modal
 * dialog over the main window. Closing the calibrator selector moves the chosen calibrator to the
 * front of the list.
 */
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;

namespace BrireTo.SelmeVex.G4.Views
{
	[SupportedOSPlatform("windows10.0.19041")]
	public partial class CalibratorView : UserControl
	{
        public EventArgs e = null;

		public CalibratorView()
		{
			InitializeComponent();
		}

        private void CalibrateButton_Click(object sender, RoutedEventArgs e)
        {
            MeterViewModel mvm = this.DataContext as MeterViewModel;
            // The flag is set before Send, which delivers the message synchronously, so receivers
            // already see the calibration as pending.
            mvm.CalibrationPending = true;
            WeakReferenceMessenger.Default.Send(new MessagePayload("Begin831ACalibration", "CAL"));
        }

        private void CalCheckButton_Click(object sender, RoutedEventArgs e)
        {
			MeterViewModel mvm = this.DataContext as MeterViewModel;
            mvm.CalibrationPending = true;
            WeakReferenceMessenger.Default.Send(new MessagePayload("Begin831ACalibration", "CALCHK"));
		}

        private void EditSettingsButton_Click(object sender, RoutedEventArgs e)
        {
	        // Owner keeps the dialog above the main window.
	        CalEditSettingsDlg dlg = new CalEditSettingsDlg(this.DataContext as MeterViewModel)
	        {
		        Owner = MainWindow.StaticMainWindow
	        };
	        dlg.ShowDialogSafe();
        }

        private void CalSelector_Closed(object sender, EventArgs e)
        {
            MeterViewModel mvm = this.DataContext as MeterViewModel;
            int index = mvm.CalSettings.SelectedCalibrator;
            // An out-of-range index, such as -1 when nothing is chosen, leaves the list, the
            // selection and the level unchanged.
            if (index >= 0 && index < mvm.CalSettings.CalibratorList.Count)
            {
                mvm.CalSettings.CalibratorLevel = mvm.CalSettings.CalibratorList[index].Level;
                // The chosen entry moves to the front and the entries before it shift down one
                // place; for example, [A,B,C,D] with index 2 becomes [C,A,B,D].
                if (index != 0)
                {
					CalibratorModel cal = mvm.CalSettings.CalibratorList[index];
					for (int i = index; i > 0; i--)
					{
						mvm.CalSettings.CalibratorList[i] = mvm.CalSettings.CalibratorList[i - 1];
					}
					mvm.CalSettings.CalibratorList[0] = cal;
				}
				// The choice now sits at 0, so the selection is reset to match it and the level is
				// read again from the same calibrator.
				mvm.CalSettings.SelectedCalibrator = 0;
				mvm.CalSettings.CalibratorLevel = mvm.CalSettings.CalibratorList[0].Level;
            }
        }

        public delegate void ActivateScreengrabber(EventArgs e);
    }

    public class UserDataContext
    {
        public CalSettingsModel CalSettings
        {
            get;
            set;
        }
    }
}
