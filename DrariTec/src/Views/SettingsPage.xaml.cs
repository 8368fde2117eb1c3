/*
 * Code-behind for the settings screen, covering app language, certificate reset, a support link
 * and an "only active meters" mode. The constructor builds a language list, derives a reverse
 * lookup from it, and selects the picker entry for the language stored by the localizer. The
 * picker handler compares each selection against previousLanguageSelection, confirms any real
 * culture change in a dialog, and then applies it and resets the views. The switch and button
 * handlers act on the shared device panel view model.
 */
using BrireTo.SDK.LorvaDex.Utilities;
using DrariTec.Helpers;
using DrariTec.Utilities;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using DrariTec.ViewModels;
using System.Globalization;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Extension;
using DrariTec.Maui;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace DrariTec.Views;

public partial class SettingsPage : ContentPage
{
    #region Properties

    /// <summary>
    /// Can be null if DI supplies null, so the handlers check it before use.
    /// </summary>
    private IDevicePanelViewModelMobile _devicePanelViewModel { get; set; }

    private string _selectedLanguage = CultureInfo.CurrentUICulture.Name;

    /// <summary>
    /// Picker index to culture name; entry 0 is the "dev" choice, which stands for the device's own
    /// language.
    /// </summary>
    List<string> _indexToLanguage = new List<string>();

    /// <summary>
    /// Culture name to position, built without "dev", so each value is one less than the picker
    /// index.
    /// </summary>
    Dictionary<string, int> _languageToIndex = new Dictionary<string, int>();

    /// <summary>
    /// Marker file whose presence records that only-active mode is on.
    /// </summary>
    readonly string _onlyActiveFile = GetPathProgData.Misc("OnlyActiveMeters.txt");
    
    int _numTapsEasterEgg = 0; 

    /// <summary>
    /// Assigned only after the try block, so it is still null if the picker handler fires while the
    /// constructor sets SelectedIndex; the handler then stops after updating _selectedLanguage.
    /// </summary>
    readonly LocalizerMobile? _localizer;

    /// <summary>
    /// The last accepted picker item, used to ignore index-change events that restore it.
    /// </summary>
    string previousLanguageSelection = string.Empty;
    #endregion

    public SettingsPage(IDevicePanelViewModelMobile devicePanelViewModel, LocalizerMobile localizer)
    {
        try
        {
            InitializeComponent();

            _devicePanelViewModel = devicePanelViewModel;
            AppVersion.Text = $"{TranslateExtension.GetTranslation("GIDS_AppVersion")}: {AtlasAppVersion.Version}";
            Title = DrariTec.Maui.MauiProgram.IsSolvavex ? TranslateExtension.GetTranslation("GIDS_WDSoundforceSettings") : TranslateExtension.GetTranslation("GIDS_LDAtlasSettings");

            // On iOS, SelectedIndexChanged then fires once when the user finishes choosing, not on
            // each scroll step.
            Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Picker.SetUpdateMode(LangPicker.On<iOS>(), Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UpdateMode.WhenFinished);

            _indexToLanguage.Add("dev");//0
            _indexToLanguage.Add("en-US");//1
            _indexToLanguage.Add("fr-FR");//2
            _indexToLanguage.Add("fr-CA");//3
            _indexToLanguage.Add("it-IT");//4
            _indexToLanguage.Add("de-DE");//5
            _indexToLanguage.Add("es-ES");//6
            _indexToLanguage.Add("pt-PT");//7
            _indexToLanguage.Add("pt-BR");//8
            _indexToLanguage.Add("fi-FI");//9
            _indexToLanguage.Add("sk-SK");//10
            _indexToLanguage.Add("cs-CZ");//11
            _indexToLanguage.Add("ru-RU");//12
            _indexToLanguage.Add("zh-CN");//13
            _indexToLanguage.Add("th-TH");//14
            _indexToLanguage.Add("ko-KR");//15

            foreach (string lang in _indexToLanguage)
            {
                if(lang != "dev")
                    _languageToIndex.Add(lang, _languageToIndex.Count);
            }

            string presentLang = localizer.GetLangFromFile();

            // The +1 undoes the "dev" offset: "fr-FR" has dictionary value 1 and picker index 2. A
            // stored language that is not in the map, such as "dev", selects entry 0.
            if (_languageToIndex.TryGetValue(presentLang, out int langIndex))
            {
                LangPicker.SelectedIndex = langIndex + 1;
                previousLanguageSelection = LangPicker.Items[langIndex + 1];
            }
            else
            {
                LangPicker.SelectedIndex = 0;
                previousLanguageSelection = LangPicker.Items[0];
            }

            OnlyActiveMetersModeSwitch.IsToggled = devicePanelViewModel.OnlyActiveMode;
            if (DeviceInfo.Platform == DevicePlatform.iOS)
                OnlyActiveMetersModeSwitch.Margin = new Thickness(0, 10, 0, 0);
        }
        catch (Exception ex1)
        {
            // Setup failures are only logged, so the page still opens.
            Console.WriteLine(ex1.Message + ex1.StackTrace);
        }

        // Set even when the setup above throws.
        _localizer = localizer;
    }

    async void Picker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        var picker = sender as Picker;

        // Setting LangPicker.SelectedItem back after a cancel fires this handler again, and this
        // check turns that event into a no-op.
        if (picker != null &&
            previousLanguageSelection != (string)LangPicker.SelectedItem)
        {
            _selectedLanguage = _indexToLanguage[picker.SelectedIndex];
            // Keeps the raw picker value, so choosing entry 0 saves "dev" rather than the resolved
            // device locale.
            string selectedLanguage = _selectedLanguage;
            if (_localizer != null)        
            { 
                string prevLanguage = _localizer.GetLangFromFile();

                if (picker.SelectedIndex == 0)
                {
                    // Entry 0 resolves to the device language for the comparison and the culture
                    // that follows.
                    _selectedLanguage = _localizer.GetDeviceLanguage();
                    _selectedLanguage = TranslateExtension.GetLocaleName(_selectedLanguage);
                }
                
                // A restart-level change is needed only when the effective culture differs from
                // the one already in use.
                if (_localizer.GetCurrentLanguage() != _selectedLanguage)
                {
                    CultureInfo newCi = new(_selectedLanguage);

                    // Each dialog string is shown in both the current and the new language, so
                    // either reader can understand it.
                    string title = TranslateExtension.GetTranslation("GIDS_ChangeLanguage") + " / " + TranslateExtension.GetTranslation("GIDS_ChangeLanguage", newCi);
                    string message = TranslateExtension.GetTranslation("GIDS_ConfirmLanguageChange") + " / " + TranslateExtension.GetTranslation("GIDS_ConfirmLanguageChange", newCi);
                    string accept = TranslateExtension.GetTranslation("GIDS_Change") + " / " + TranslateExtension.GetTranslation("GIDS_Change", newCi);
                    string cancel = TranslateExtension.GetTranslation("GIDS_CANCEL") + " / " + TranslateExtension.GetTranslation("GIDS_CANCEL", newCi);

                    if (await DisplayAlert(title, message, accept, cancel))
                    {
                        // The thread UI culture and the resource culture are both switched before
                        // the views reset, so rebuilt views resolve strings in the new language.
                        CultureInfo.CurrentUICulture = newCi;
                        BrireTo.SDK.MimeMex.Properties.Resources.Culture = CultureInfo.CurrentUICulture;
                        _localizer.SetCurrentLanguage(selectedLanguage);

                        WeakReferenceMessenger.Default.Send(new MessagePayload("ResetViews", ""));
                        if(_devicePanelViewModel!=null)
                        {
                            // The first tab header is reassigned by hand because it holds a string
                            // that was already translated.
                            _devicePanelViewModel.TabHeaderList[0].HeaderText = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_meters;
                            _devicePanelViewModel.TabHeaderList[0].Nickname = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_meters;
                            _devicePanelViewModel.NavigationService.GoBack();
                        }
                        previousLanguageSelection = (string)LangPicker.SelectedItem;
                    }
                    else
                    {
                        // Restores the previous item; the event this raises is ignored by the
                        // check at the top.
                        LangPicker.SelectedItem = previousLanguageSelection;
                    }
                }
                else if(selectedLanguage != prevLanguage)
                {
                    _localizer.SetCurrentLanguage(selectedLanguage);
                }

            }
        }
    }

    async void TapGestureRecognizer_Tapped(object? sender, EventArgs e)
    {
        var title = TranslateExtension.GetTranslation("GIDS_ARE_YOU_SURE");
        var message = TranslateExtension.GetTranslation("GIDS_ARE_YOU_SURE");
        var accept = TranslateExtension.GetTranslation("GIDS_YES");
        var cancel = TranslateExtension.GetTranslation("GIDS_CANCEL");

        if (await DisplayAlert(title, message, accept, cancel))
        {
            // Asks before clearing stored certificates; if no ITrustCerts service is registered,
            // nothing happens.
            var trustCerts = Ioc.Default.GetService<ITrustCerts>();
            trustCerts?.ClearCerts();
        }
    }

    void TapGestureRecognizer_Tapped_1(object? sender, EventArgs e)
    {
        ManualsAndSupport.TextColor = Colors.Blue;
        if (MauiProgram.IsSolvavex)
        {
            // The Solvavex build opens a different support page; OpenAsync is not awaited.
            Browser.Default.OpenAsync(new Uri(" https://support.vendor-one.example/"));
        }
        else
        {
            Browser.Default.OpenAsync(new Uri("http://www.vendor-two.example/support"));
        }
    }

    void OnlyActiveMetersModeSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (_devicePanelViewModel != null)
        {
            _devicePanelViewModel.OnlyActiveMode = e.Value;
        }

        if(e.Value)
        {
            // Turning the mode on also forgets inactive meters at once, in the background, without
            // awaiting the result.
            File.WriteAllText(_onlyActiveFile, "OnlyActive");
            _devicePanelViewModel?.ForgetAllInactiveMeter().SafeFireAndForget(false, null);
        }
        else
        {
            // File.Delete does not throw when the marker file is already missing.
            File.Delete(_onlyActiveFile);
        }
    }

    void ClearInactiveMetersBtn_Clicked(object sender, EventArgs e)
    {
        RemoveInactiveMetersLabel.TextColor = Colors.DarkBlue;
        // Forgets all inactive meters in the background, the same call the switch makes.
        _devicePanelViewModel?.ForgetAllInactiveMeter().SafeFireAndForget(false, null);
    }
}
