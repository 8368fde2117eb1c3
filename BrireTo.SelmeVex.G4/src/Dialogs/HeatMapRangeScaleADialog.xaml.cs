/*
 * Dialog that asks for a maximum and a minimum heat map scale value and returns them through
 * MaxScaleValue and MinScaleValue when DialogResult is true. After every key release, each text
 * box checks its text, warns if it does not parse as a double, and restores the last text that
 * did. Okay parses both boxes again before accepting them, because a box that has been emptied is
 * never checked while typing. Cancel sets DialogResult to false.
 */
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex;
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for HeatMapRangeScaleDialog.xaml
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class HeatMapRangeScaleDialog : Window
    {
        /// <summary>
        /// The last text in each box that parsed as a double. It stays null until a valid value has
        /// been typed.
        /// </summary>
        private string lastMaxVal;
        private string lastMinVal;

        public HeatMapRangeScaleDialog()
        {
            InitializeComponent();
        }

        public double MaxScaleValue { get; set; }
        public double MinScaleValue { get; set; }

        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            // Only parseability is checked here, and the two values are returned as typed whatever
            // their relative size. Because of ||, the minimum is parsed only when the maximum
            // succeeded.
            if (!Double.TryParse(ScaleMaxValue.Text, out double maxVal) || !Double.TryParse(ScaleMinValue.Text, out double minVal))
            {
                MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INVALID_NUMBER, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            MaxScaleValue = maxVal;
            MinScaleValue = minVal;
            // On a window shown with ShowDialog, setting DialogResult ends the dialog and makes
            // ShowDialog return true.
            this.DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        private void ScaleMaxValue_KeyUp(object sender, KeyEventArgs e)
        {
            // Empty text is allowed so the user can clear the box. For example, typing "1e" after
            // "1" fails to parse, so the warning appears and the box goes back to "1".
            if (!String.IsNullOrEmpty(ScaleMaxValue.Text))
            {
                if (Double.TryParse(ScaleMaxValue.Text, out _))
                {
                    lastMaxVal = ScaleMaxValue.Text;
                }
                else
                {
                    MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INVALID_NUMBER, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                    ScaleMaxValue.Text = lastMaxVal;
                }
            }
        }
        /// <summary>
        /// Same rule as the maximum box, using its own last valid text.
        /// </summary>
        private void ScaleMinValue_KeyUp(object sender, KeyEventArgs e)
        {
            if (!String.IsNullOrEmpty(ScaleMinValue.Text))
            {
                if (Double.TryParse(ScaleMinValue.Text, out _))
                {
                    lastMinVal = ScaleMinValue.Text;
                }
                else
                {
                    MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INVALID_NUMBER, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                    ScaleMinValue.Text = lastMinVal;
                }
            }
        }
    }
}
