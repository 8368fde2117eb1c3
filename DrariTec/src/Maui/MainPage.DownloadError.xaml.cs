/*
 * Code-behind for the main page that routes taps, focus changes and nickname edits to view-model
 * commands, and updates the page when the download-error value changes. Each handler queues its
 * work with Dispatcher.Dispatch so it runs on the UI thread after the current event returns. The
 * tap handlers run a command and then raise the page's TappedEvent. The download-error handler
 * writes a translated label text, restyles the download button and binds it to
 * Model.DownloadCommand, and handles failures by exiting, logging or showing a dialog, depending
 * on the exception type.
 */
using LDDialogServiceStd;
using DrariTec.Compatibility;
using DrariTec.DataUsability;
using DrariTec.Service;
using DrariTec.Sound;
using DrariTec.View;
using DrariTec.ViewModel;
using Microsoft.Maui;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using System.Globalization;
namespace DrariTec.Maui
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            // Named XAML elements such as DloadError are only assigned inside InitializeComponent,
            // so the subscription below has to come after it.
            InitializeComponent();
            DloadError.ValueChanged += DloadError_ValueChanged;
        }

        public void ChangeStateTapped1(object sender, TappedEventArgs e)
        {
            // The command runs first and TappedEvent is raised afterwards in the same queued
            // action; listeners get new args with a null parameter, not the original tap
            // parameter.
            Dispatcher.Dispatch(() =>
            {
                this.Model.ChangeStateCommand1.Execute(e.Parameter);
                this.TappedEvent.Invoke(sender, new TappedEventArgs(null));
            });
        }

        public void ChangeStateTapped2(object sender, TappedEventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                this.Model.ChangeStateCommand2.Execute(e.Parameter);
                this.TappedEvent.Invoke(sender, new TappedEventArgs(null));
            });
        }

        public void CloseMeterStateChangeTapped(object sender, TappedEventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                this.Model.CloseMeterStateChangeCommand.Execute(e.Parameter);
            });
        }

        public void Info_OnTapped(object sender, TappedEventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                Model.InfoCommand.Execute(e.Parameter);
            });
            // Unlike the state-change handlers, TappedEvent is raised right away on the calling
            // thread, before the queued InfoCommand runs, and the original tap args are wrapped
            // rather than replaced.
            DelayedTappedEvent eventArgs = new DelayedTappedEvent(0.1, e);
            this.TappedEvent.Invoke(sender, eventArgs);

        }


        /// <summary>
        /// Text box lost focus. Called when text box lost focus
        /// </summary>
        /// <param name="sender">Sender object (text box)</param>
        /// <param name="e">Event argument</param>
        public void TextBoxLostFocus(object sender, FocusEventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                if (sender != null)
                {
                    // Only the Entry whose StyleId is "NicknameEntry" forwards its current text;
                    // focus loss from any other control is ignored.
                    if (sender is Entry && sender is Entry entry)
                    {
                        if (entry.StyleId == "NicknameEntry")
                        {
                            this.Model.TextBoxLostFocusCommandMobile.Execute(entry.Text);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Handle text box return. Called when return key pressed
        /// </summary>
        /// <param name="sender">Sender object, text box</param>
        /// <param name="e">Event argument</param>
        public void OnNicknameEntryCompleted(object sender, EventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                if (sender != null)
                {
                    if (sender is Entry && sender is Entry entry)
                    {
                        if (entry.StyleId == "NicknameEntry")
                        {
                            // The command gets the entry's identifier string, not its text, and is
                            // skipped when CanExecute rejects it.
                            if (this.Model.TextBoxReturnCommand.CanExecute("NicknameEntry"))
                            {
                                this.Model.TextBoxReturnCommand.Execute("NicknameEntry");
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Handle property changed. Just handle text changed event
        /// </summary>
        /// <param name="sender">Sender object, text box</param>
        /// <param name="e">Event argument</param>
        private void NicknameEntry_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                // All property changes other than Text are ignored.
                if (e.PropertyName == "Text")
                {
                    if (sender != null)
                    {
                        if (sender is Entry && sender is Entry entry)
                        {
                            if (entry.StyleId == "NicknameEntry")
                            {
                                // The header counts as editable while the nickname starts with an
                                // asterisk, so "*abc" gives true and "abc" gives false.
                                this.IsHeaderTextEditable=entry.Text.StartsWith("*");
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs on each value change of the DloadError control; sender is that control, and both
        /// lookups below search its name scope.
        /// </summary>
        private void DloadError_ValueChanged(object sender, Microsoft.Maui.Controls.ValueChangedEventArgs e)
        {
            Dispatcher.Dispatch(async () =>
            {
                try
                {
                    // The shared usability counter is reset on every error-value change, before
                    // any lookup that could fail.
                    Useability.GetInstance.CommentsCount = 0;
                    VisualElement control = (VisualElement) sender;
                    Label value = (Label)control.FindByName("DloadErrorValue");
                    if (null != value)
                    {
                        // The value is cast to ushort, which drops any fraction; a value of 3
                        // gives the prefix text, then "3 )", then the suffix for case 3.
                        value.Text = TrReader.GetInstance()["GIDS_COMMENT_1834"] + ((ushort)e.NewValue).ToString(CultureInfo.InvariantCulture) + " )";
                        // Each value from 1 to 20 adds its own suffix key; any other value,
                        // including 0, falls to the default key.
                        switch (((ushort)e.NewValue))
                        {
                            case 1: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1835"]; break;
                            case 2: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1836"]; break;
                            case 3: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1837"]; break;
                            case 4: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1838"]; break;
                            case 5: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1839"]; break;
                            case 6: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1840"]; break;
                            case 7: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1841"]; break;
                            case 8: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1842"]; break;
                            case 9: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1843"]; break;
                            case 10: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1844"]; break;
                            case 11: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1845"]; break;
                            case 12: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1846"]; break;
                            case 13: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1847"]; break;
                            case 14: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1848"]; break;
                            case 15: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1849"]; break;
                            case 16: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1850"]; break;
                            case 17: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1851"]; break;
                            case 18: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1852"]; break;
                            case 19: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1853"]; break;
                            case 20: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1854"]; break;
                            default: value.Text += TrReader.GetInstance()["GIDS_COMMENT_1852"]; break;
                        }
                    }
                    // Whenever the button is found, it is restyled to show the base image with no
                    // background or border, and its command is replaced with the view model's
                    // download command.
                    Button downloadButton = (Button)control.FindByName("DownloadMainButton");
                    if (downloadButton != null)
                    {
                        string str = "Resources/Shared/maui_buttons/download_button_base.png";
                        downloadButton.BackgroundColor = Colors.Transparent;
                        downloadButton.BorderWidth = 0;
                        downloadButton.Text = TrReader.GetInstance()["GIDS_HOME_FRAGMENT_BTN_TEXT_DOWNLOAD_ONLY"];
                        downloadButton.ImageSource = ImageSource.FromFile(str);
                        downloadButton.Command = Model.DownloadCommand;
                    }
                }
                catch (Exception Ex) when (Ex is System.OutOfMemoryException || Ex is System.StackOverflowException)
                {
                    System.Environment.Exit(0);
                }
                catch (MobileServiceException m)
                {
                    // Service exceptions are written to the log of the connection service resolved
                    // from the container, without any dialog.
                    var service = ServiceContainer.Resolve<IConnectionService>(ViewModel.Data.ConnectionService);
                    service.LogWrite(m.Message + "; " + m.StackTrace);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                    var confirmConfig = new Acr.UserDialogs.ConfirmConfig()
                    {
                        Message = ex.Message + System.Environment.NewLine + ex.StackTrace,
                        OkText = "OK"
                    };
                    // The call is not awaited, so the queued action ends while the dialog, which
                    // shows the message and stack trace, stays open.
                    Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(confirmConfig);
                }
            });
        }

    }
}
