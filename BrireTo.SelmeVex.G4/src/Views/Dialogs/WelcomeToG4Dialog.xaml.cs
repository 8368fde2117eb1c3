/*
 * Welcome window that can open the transition guide through the shell; either button saves the
 * "don't show" choice and closes.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Views.Dialogs;

/// <summary>
/// Interaction logic for WelcomeToG4Dialog.xaml
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public partial class WelcomeToG4Dialog : Window
{
	public WelcomeToG4Dialog()
	{
		InitializeComponent();
	}

	private void ButtonShow_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			// The relative path resolves against the current working directory; a failure to open
			// is ignored, so the choice is still saved.
			Process.Start(new ProcessStartInfo(".\\Documentation\\IG4.03 SLM Util-G4 Transition Guide.pdf") { UseShellExecute = true });
		}
		catch {; }

		SetRegistryValue();

		Close();
	}

	private void ButtonClose_Click(object sender, RoutedEventArgs e)
	{
		SetRegistryValue();

		Close();
	}

	private void SetRegistryValue()
	{
		// A null check state counts as unchecked.
		if (DontShowChkBx.IsChecked.GetValueOrDefault() && App.Options is not null)
		{
			try
			{
				App.Options.Set("HideDialogs", "DontShowG4Welcome", true);
			}
			catch { ; }
		}

	}
}
