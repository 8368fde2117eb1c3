/*
 * Shows a modal prompt for a new file name, seeded with an existing name minus its extension, and
 * returns the typed name with that extension put back. Typing and pasting are filtered to letters,
 * digits, underscore and dot, and each text change reruns a validator that enables or disables OK.
 * Callers go through the static ShowDialog, since the constructor is private.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;

using BrireTo.Tools.WinSpecific.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
	/// <summary>
	/// Interaction logic for NewNameDlg.xaml
	/// </summary>
	public partial class NewNameDlg : Window
	{
		private const int MAX_SETTINGS_FILE_LEN = 10;
		/// <summary>
		/// Default rule: the name must be non-blank, at most MAX_SETTINGS_FILE_LEN characters, and
		/// not "default" or "active" in any letter case. ShowDialog may replace it with a caller's
		/// rule.
		/// </summary>
		private Func<string, bool> _validator = ValidateString;

		private NewNameDlg()
		{
			InitializeComponent();
		}
		private static bool ValidateString(string text)
		{
			return !string.IsNullOrWhiteSpace(text) && text.Length <= MAX_SETTINGS_FILE_LEN && text.ToLower() != "default" && text.ToLower() != "active";
		}

		public static bool ShowDialog(string original, Window owner, int maxLen, out string fileName, Func<string, bool>? validator = null)
		{
			fileName = null;
			var dlg = new NewNameDlg();
			var ext = Path.GetExtension(original);
			// For "report.cfg" the extension is ".cfg" and the box shows "report". An accepted
			// "copy1" then comes back as "copy1.cfg".
			if(!string.IsNullOrEmpty(ext)) original = original.Replace(ext, "");
			dlg.Owner = owner;
			dlg.NewNameTextBox.Text = original;
			dlg.NewNameTextBox.SelectAll();
			dlg.NewNameTextBox.MaxLength = maxLen;

			if(validator != null) dlg._validator = validator;
			// Setting Text above already raised TextChanged under the default validator, so the OK
			// state is recomputed here with the chosen one.
			dlg.OkBtn.IsEnabled = dlg._validator(dlg.NewNameTextBox.Text);
			bool? ret = dlg.ShowDialogSafe();
			if(ret == true)
			{
				fileName = dlg.NewNameTextBox.Text + ext;
			}
			return ret == true;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Activate();
			NewNameTextBox.Focus();
		}
		#region Filtering Input
		private bool CleanInput(ref string input)
		{
			var rgx = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9_.]*");
			var ret = rgx.Replace(input, "");
			var changed = ret != input;
			input = ret;
			return changed;
		}

		private bool ValidInput(string input)
		{
			bool retVal = true;

			var rgx = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9_.]");
			var match = rgx.Match(input);
			if(match != null && match.Success)
			{
				retVal = false;
			}

			return retVal;
		}

		private void NewNameTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if(!ValidInput(e.Text))
			{
				e.Handled = true;
			}
		}

		private void NewNameTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Space is refused at key level, in addition to the character filter in
			// PreviewTextInput.
			e.Handled = (e.Key == Key.Space);
		}

		private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
		{
			if(e.DataObject.GetDataPresent(typeof(string)))
			{
				String text = (String)e.DataObject.GetData(typeof(string));
				// If cleaning removed anything, the original paste is cancelled and the cleaned
				// text is pasted through the clipboard instead. That second paste passes this
				// check unchanged, so it is not redirected again.
				if(CleanInput(ref text))
				{
					try
					{
						e.CancelCommand();
						Clipboard.SetData(DataFormats.Text, text);
						ApplicationCommands.Paste.Execute(text, NewNameTextBox);
					}
					catch(Exception) { }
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
		#endregion
	}
}
