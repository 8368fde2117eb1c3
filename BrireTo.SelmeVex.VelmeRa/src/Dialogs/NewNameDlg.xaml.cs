/*
 * Asks the user for a new file name in a modal window and returns it with its original extension.
 * The static ShowDialog builds the window, strips the extension from the suggested name, installs
 * a validator, and reads the text back only when the dialog ends with OK. The input handlers let
 * through only letters, digits, underscore and dot. Every text change re-runs the validator to
 * enable or disable OK.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrireTo.SelmeVex.VelmeRa.Dialogs
{
    /// <summary>
    /// Interaction logic for NewNameDlg.xaml
    /// </summary>
    public partial class NewNameDlg : Window
    {
        private const int MAX_SETTINGS_FILE_LEN = 10;

        private Func<string, bool> _validator = ValidateString;

        private NewNameDlg()
        {
            InitializeComponent();
        }
        private static bool ValidateString(string text)
        {
            // The default rule requires text that is not blank, is at most 10 characters long, and
            // is not "default" or "active" in any letter case.
            return !String.IsNullOrWhiteSpace(text) && text.Length <= MAX_SETTINGS_FILE_LEN && text.ToLower() != "default" && text.ToLower() != "active";
        }
        /// <summary>
        /// For "Site1.cfg" the box shows "Site1", and OK on "Site2" returns "Site2.cfg". When the
        /// dialog is cancelled, fileName stays null. maxLen only limits typing and is separate from
        /// the default validator's 10-character rule.
        /// </summary>
        public static bool ShowDialog(string original, Window owner, int maxLen, out string fileName, Func<string, bool> validator = null)
        {
            fileName = null;
            var dlg = new NewNameDlg();
            var ext = Path.GetExtension(original);

            if (!String.IsNullOrEmpty(ext))
                original = original.Replace(ext, "");

            dlg.Owner = owner;
            dlg.NewNameTextBox.Text = original;
            dlg.NewNameTextBox.SelectAll();
            dlg.NewNameTextBox.MaxLength = maxLen;
            if (validator != null)
                dlg._validator = validator;
            // The text was assigned before a custom validator was installed, so OK's state is
            // computed again here with the final validator.
            dlg.OkBtn.IsEnabled = dlg._validator(dlg.NewNameTextBox.Text);
            var result = dlg.ShowDialog();
            if (result == true)
            {
                fileName = dlg.NewNameTextBox.Text + ext;
            }
            return result == true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// set focus on textbox
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            NewNameTextBox.Focus();
        }

        /// <summary>
        /// Removes every character outside letters, digits, underscore and dot, and reports whether
        /// anything was removed.
        /// </summary>
        private bool CleanInput(ref string input)
        {
            var rgx = new Regex(@"[^a-zA-Z0-9_.]*");
            var output = rgx.Replace(input, "");
            var fChanged = output != input;
            input = output;
            return fChanged;
        }
        private bool ValidInput(string input)
        {
            bool fRes = true;
            var rgx = new Regex(@"[^a-zA-Z0-9_.]");
            var outputMatch = rgx.Match(input);
            if (outputMatch != null && outputMatch.Success)
                fRes = false;
            return fRes;
        }
        private void NewNameTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!ValidInput(e.Text))
                e.Handled = true;
        }

        private void NewNameTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked here at key level, separately from the character filter.
            e.Handled = e.Key == Key.Space;
        }

        /// <summary>
        /// A paste that needed cleaning is cancelled and replayed, with the cleaned text placed on
        /// the clipboard. Text that is already clean pastes normally, non-text data is refused, and
        /// errors during the replay are ignored.
        /// </summary>
        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                if (CleanInput(ref text))
                {
                    try
                    {
                        e.CancelCommand();
                        Clipboard.SetData(DataFormats.Text, text);
                        ApplicationCommands.Paste.Execute(text, NewNameTextBox);
                    }
                    catch
                    {

                    }
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void NewNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            OkBtn.IsEnabled = _validator(NewNameTextBox.Text);
        }
    }
}
