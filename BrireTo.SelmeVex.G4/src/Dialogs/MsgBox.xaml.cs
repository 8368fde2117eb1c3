/*
 * Shows a styled WPF message box and returns the MessageBoxResult of the button the user clicked.
 * The static Show and ShowCustom overloads each build a MsgBox, pick an owner window, fill in the
 * text, buttons and icon, and show it modally on the UI thread. When called from another thread,
 * they hand the work to IDispatcherHelper. Each button's click handler stores its result in
 * _result and closes the window; Window_Closing cancels that first close, plays a fade-and-shrink
 * animation, then closes for real. For a DontShowList value other than Never, a ticked "don't show
 * again" box saves the hidden flag and the chosen result in App.Options, so later calls return
 * that result without showing the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using StringResources = BrireTo.SDK.MimeMex.Properties.Resources;
using BrireTo.Tools.WinSpecific.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public partial class MsgBox
{
    /// <summary>
    /// Reads the HideDialogs entry for every DontShowList value except Never, with a default of
    /// false, before any dialog is built; the returned values are discarded.
    /// </summary>
    static MsgBox()
    {
        foreach (DontShowList v in Enum.GetValues(typeof(DontShowList)))
        {
            if (v != DontShowList.Never)
            {
                _ = App.Options.Get("HideDialogs", v.ToString(), false);
            }
        }
    }

    public static bool Hidden(DontShowList dialog)
    {
        // Reports the flag saved when the user ticked "don't show again" for this dialog; the
        // TryGet success value is ignored and only the out value is returned.
        _ = App.Options.TryGet("HideDialogs", dialog.ToString(), out bool _hidden);
        return _hidden;
    }


    #region Members

    /// <summary>
    /// Starts as OK, so a window closed without any button click reports OK.
    /// </summary>
    private MessageBoxResult _result = MessageBoxResult.OK;

    public enum AnimateStyle
    {
        SlideDown = 1,
        FadeIn = 2, 
        ZoomIn = 3
    }

    #endregion Members

    #region Constructor
    public MsgBox()
    {
        this.InitializeComponent();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Defaults to 0.9; the closing animation drives it back to 0.9 while the window fades.
    /// </summary>
    public static DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(MsgBox), new PropertyMetadata(0.9));

    public double Scale
    {
        get { return (double)this.GetValue(ScaleProperty); }
        set { this.SetValue(ScaleProperty, value); }
    }
    #endregion Properties

    public static MessageBoxResult ShowCustom(
      string message, 
      string? title = "", 
      IEnumerable<ButtonDescription>? buttons=null, 
      MessageBoxImage icon = MessageBoxImage.None, 
      WindowStyle style = WindowStyle.None, 
      DontShowList dontShow=DontShowList.Never) 
    {
        // Forwards with a null owner, which the other overload replaces with the main window when
        // that window is visible.
        return ShowCustom(null, message, title, buttons, icon, style, dontShow);
    }

    public static MessageBoxResult ShowCustom(
      Window? owner,
      string message, 
      string? title = "",
      IEnumerable<ButtonDescription>? buttons = null, 
      MessageBoxImage icon = MessageBoxImage.None,
      WindowStyle style=WindowStyle.None, 
      DontShowList dontShow=DontShowList.Never) 
    {

        // Zero is MessageBoxResult.None. It is returned if the callback throws, or if dispatching
        // to the UI thread fails, because result is only assigned inside the captured callback.
        MessageBoxResult result=0;

        Action callback = delegate {
            try
            {
                MsgBox dialog = new MsgBox();

                // Falls back to the main window only when it is visible, and never lets the dialog
                // own itself.
                if (owner == null && Application.Current?.MainWindow?.IsVisible == true && dialog != Application.Current?.MainWindow)
                {
                    owner = Application.Current?.MainWindow;
                }
                dialog.Owner = owner;

                if (style != WindowStyle.None)
                {
                    dialog.WindowStyle = style;
                }
                // Centres on the owner when there is one, otherwise on the screen.
                if (dialog.Owner == null)
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }

                // The dialog is its own binding source, so XAML bindings such as Scale resolve
                // against this instance.
                dialog.DataContext = dialog;
                dialog.Message.Text = message;
                dialog.Title2.Content = title;

                // The ButtonDescription overload ignores the second argument; default and cancel
                // flags come from each description, and a null or empty list yields a single OK
                // button.
                dialog.SetButtons(buttons, result);
                dialog.SetIcon(icon);

                // A hidden dialog is never shown; the caller gets the result saved when the box
                // was ticked.
                if (dontShow != DontShowList.Never)
                {
                    if (!Hidden(dontShow))
                    {
                        dialog.cbDontShowAgain.Visibility = Visibility.Visible;
                        dialog.ShowDialogSafe();
                        result = dialog._result;

                        if (dialog.cbDontShowAgain != null)
                        {
                            // The flag and the clicked result are saved together, so later calls
                            // replay the same answer, for example No if the user clicked No with
                            // the box ticked.
                            if (dialog.cbDontShowAgain.IsChecked.Value)
                            {
                                App.Options.Set("HideDialogs", dontShow, true);
                                App.Options.Set("HideDialogsResults", dontShow, result);
                            }
                        }
                    }
                    else
                    {
                        _ = App.Options.TryGet("HideDialogsResults", dontShow, out result);
                    }
                }
                else
                {
                    _ = dialog.ShowDialogSafe();
                    result = dialog._result;
                }
            }
            catch (Exception e)
            {
                Debug.Print(e.Message);
            }
        };

        // Window APIs must run on the dispatcher thread, so off-thread callers go through
        // IDispatcherHelper.
        if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
        {
            // Any exception from dispatching is swallowed, and the method then returns None.
            try { Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(callback); } catch {}
        }
        else
        {
            callback();
        }

        return result;
    }

    /// <summary>
    /// Awaits the dialog's close rather than blocking the caller. With a resultTrigger, the window
    /// is shown modeless and can be closed from code by firing the trigger. Without one, it is
    /// shown modally.
    /// </summary>
    public static async Task<MessageBoxResult> ShowNoModalAsync(
      Window? owner,
      string message,
      string? title = "",
      IEnumerable<ButtonDescription>? buttons = null,
      MessageBoxImage icon = MessageBoxImage.None,
      WindowStyle style = WindowStyle.None,
      LDMsgBoxResultTrigger? resultTrigger=null)
    {
        MessageBoxResult result = 0;

        await Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(async () =>
        {
            try
            {
                MsgBox dialog = new MsgBox();

                if (owner == null && Application.Current?.MainWindow?.IsVisible == true && dialog != Application.Current?.MainWindow)
                {
                    owner = Application.Current?.MainWindow;
                }

                dialog.Owner = owner;

                if (style != WindowStyle.None)
                {
                    dialog.WindowStyle = style;
                }

                if (dialog.Owner == null)
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }

                dialog.DataContext = dialog;
                dialog.Message.Text = message;
                dialog.Title2.Content = title;

                dialog.SetButtons(buttons, result);
                dialog.SetIcon(icon);

                if(resultTrigger!=null)
                {
                    // The trigger's value becomes the result, then the window closes through the
                    // same animated path as a button click and the owner is reactivated.
                    resultTrigger.Triggered += (messageBoxResult) => { dialog._result = (MessageBoxResult)messageBoxResult; dialog.Close(); dialog.Owner?.Activate(); };
                }

                // Completed from Closed, which fires only after the closing animation's second
                // Close, so _result is final when the await resumes.
                TaskCompletionSource tsc = new TaskCompletionSource();
                EventHandler? closedHandler = null;
                closedHandler = (sender, e) =>
                {
                    // Unsubscribes itself so the task source is set only once.
                    dialog.Closed -= closedHandler;
                    tsc.SetResult();
                };
                dialog.Closed += closedHandler;

                if (resultTrigger != null)
                {
                    dialog.Show();
                }
                else
                {
                    dialog.ShowDialogSafe();
                }

                // In the modeless path Show returns at once, so this await is what waits for the
                // window to close.
                await tsc.Task;

                result = dialog._result;
            }
            catch (Exception e)
            {
                Debug.Print(e.Message);
            }
        });

        // None if building or showing the dialog threw, since the catch only logs.
        return result;
    }

    /// <summary>
    /// Calls are dropped entirely from builds without DEBUG defined, including evaluation of their
    /// arguments.
    /// </summary>
    [Conditional("DEBUG")]
    public static void ShowDebug(
      string message, 
      string? title = null, 
      MessageBoxButton buttons = MessageBoxButton.OK, 
      MessageBoxImage icon = MessageBoxImage.None, 
      MessageBoxResult result = MessageBoxResult.None, 
      WindowStyle style = WindowStyle.None)
    {
        Show(message, title, buttons, icon, result, style);
    }

    /// <summary>
    /// Chooses an owner before delegating: the active window if any, otherwise the main window when
    /// it is initialized and visible, otherwise none.
    /// </summary>
    public static MessageBoxResult Show(
      string message,
      string? title = "", 
      MessageBoxButton buttons = MessageBoxButton.OK, 
      MessageBoxImage icon = MessageBoxImage.None, 
      MessageBoxResult result = MessageBoxResult.None, 
      WindowStyle style = WindowStyle.None, 
      DontShowList dontShow=DontShowList.Never)
    {
        Action callback = () =>
        {
            Window? owner = null;
            try
            {
                // try to get the active window
                if(Application.Current?.Windows != null)
                {
                    // Keeps the last active window found in the collection.
                    foreach (Window w in Application.Current.Windows)
                    {
                        if(w.IsActive)
                        {
                            owner = w;
                        }
                    }
                }

                // use the app's main
                if(owner == null && Application.Current?.MainWindow?.IsInitialized == true && Application.Current?.MainWindow?.IsVisible == true)
                {
                    owner = Application.Current.MainWindow;
                }
            }
            catch
            { }

           // Writes into the captured result parameter, which the method returns, so a caller
           // whose callback never runs gets back the value it passed in.
           result = MsgBox.Show(owner, message, title, buttons, icon, result, style, dontShow);
        };

        if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
        {
            try { Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(callback); } catch {}
        }
        else
        {
            callback();
        }

        return result;
    }

    /// <summary>
    /// Same flow as ShowCustom, but the buttons come from a MessageBoxButton set and result picks
    /// the default button.
    /// </summary>
    public static MessageBoxResult Show(
      Window? owner, 
      string message, 
      string? title = "",
      MessageBoxButton buttons = MessageBoxButton.OK, 
      MessageBoxImage icon = MessageBoxImage.None, 
      MessageBoxResult result = MessageBoxResult.None, 
      WindowStyle style = WindowStyle.None, 
      DontShowList dontShow=DontShowList.Never)
    {
        Action callback=() =>
        {
            try
            {
                MsgBox dialog = new MsgBox();

                if (style != WindowStyle.None)
                {
                    dialog.WindowStyle = style;
                }

                // If assigning the owner throws, the dialog falls back to centring on the screen.
                try
                {
                    dialog.Owner = owner;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                catch 
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                dialog.DataContext = dialog;
                dialog.Message.Text = message;
                dialog.Title2.Content = title;

                // Example: YesNo with result None makes Yes the default button, so Enter gives Yes
                // and Esc gives No.
                dialog.SetButtons(buttons, result);
                dialog.SetIcon(icon);

                if (dontShow != DontShowList.Never)
                {
                    if (!Hidden(dontShow))
                    {
                        dialog.cbDontShowAgain.Visibility = Visibility.Visible;
                        dialog.ShowDialogSafe();
                        result = dialog._result;

                        if (dialog.cbDontShowAgain != null)
                        {
                            if (dialog.cbDontShowAgain.IsChecked.Value)
                            {
                                App.Options.Set("HideDialogs", dontShow, true);
                                App.Options.Set("HideDialogsResults", dontShow, result);
                            }
                        }
                    }
                    else
                    {
                        // Replays the result saved when "don't show again" was ticked.
                        _=App.Options.TryGet("HideDialogsResults", dontShow, out result);
                    }
                }
                else
                {
                    dialog.ShowDialogSafe();
                    result = dialog._result;
                }
            }
            catch (Exception e)
            {
                Debug.Print(e.Message);
            }
        };

        if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
        {
            try { Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(callback); } catch {}
        }
        else
        {
            callback();
        }
        
        return result;
    }

    #region Button Handlers
    /// <summary>
    /// A left press on any part of the window that does not handle the mouse itself drags the
    /// borderless window.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (e.ChangedButton==MouseButton.Left)
        {
            DragMove();
        }

        base.OnMouseDown(e);
    }

   /// <summary>
   /// defaultResult is not used here; each ButtonDescription carries its own IsDefault and
   /// IsCancel. Its Result is cast to MessageBoxResult.
   /// </summary>
   private void SetButtons(IEnumerable<ButtonDescription>? buttons, MessageBoxResult defaultResult) 
   {
        if (buttons != null && buttons.Any())
        {
            foreach (var buttonDescription in buttons)
            {
                this.AddButton(buttonDescription.Text, (MessageBoxResult)buttonDescription.Result, buttonDescription.IsDefault, buttonDescription.IsCancel, buttonDescription.ToolTip);
            }
        }
        else
        {
            // The fallback OK button is both default and cancel, so Enter and Esc both return OK.
            this.AddButton(StringResources.GIDS_OKAY, MessageBoxResult.OK, true, true);
        }
    }

   /// <summary>
   /// None as defaultResult selects the first affirmative button. The last button added is the
   /// cancel button, so Esc returns Cancel, or No for YesNo. For OK, defaultResult is ignored and
   /// OK answers both keys.
   /// </summary>
   private void SetButtons(MessageBoxButton buttons, MessageBoxResult defaultResult) 
    {
        switch (buttons)
        {
            case MessageBoxButton.OK:
                this.AddButton(StringResources.GIDS_OKAY, MessageBoxResult.OK, true, true);
                break;
            case MessageBoxButton.OKCancel:
                if(defaultResult == MessageBoxResult.None) 
                {
                    defaultResult = MessageBoxResult.OK;
                }
                // Example: OKCancel with defaultResult Cancel marks only Cancel as default, so
                // Enter returns Cancel.
                this.AddButton(StringResources.GIDS_OKAY, MessageBoxResult.OK, isDefault: defaultResult == MessageBoxResult.OK);
                this.AddButton(StringResources.GIDS_CANCEL, MessageBoxResult.Cancel, isDefault: defaultResult == MessageBoxResult.Cancel, isCancel: true);
                break;
            case MessageBoxButton.YesNo:
                if (defaultResult == MessageBoxResult.None)
                {
                    defaultResult = MessageBoxResult.Yes;
                }
                this.AddButton(StringResources.GIDS_YES, MessageBoxResult.Yes, isDefault: defaultResult == MessageBoxResult.Yes);
                this.AddButton(StringResources.GIDS_NO, MessageBoxResult.No, isDefault: defaultResult == MessageBoxResult.No, isCancel: true);
                break;
            case MessageBoxButton.YesNoCancel:
                if (defaultResult == MessageBoxResult.None)
                {
                    defaultResult = MessageBoxResult.Yes;
                }
                this.AddButton(StringResources.GIDS_YES, MessageBoxResult.Yes, isDefault: defaultResult == MessageBoxResult.Yes);
                this.AddButton(StringResources.GIDS_NO, MessageBoxResult.No, isDefault: defaultResult == MessageBoxResult.No);
                this.AddButton(StringResources.GIDS_CANCEL, MessageBoxResult.Cancel, isDefault: defaultResult == MessageBoxResult.Cancel, isCancel: true);
                break;
        }
    }

    #endregion Button Handlers
    #region Animation

    /// <summary>
    /// Handles the first close by cancelling it and animating instead. The handler removes itself
    /// first, so the Close issued when the fade completes is not cancelled again; without that, the
    /// window would loop and never close.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        this.Closing -= new System.ComponentModel.CancelEventHandler(Window_Closing);
        e.Cancel = true;

        // Fades opacity to 0 over 250 ms with an exponential ease-in, then closes for real on
        // completion.
        DoubleAnimation animation1 = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        animation1.EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseIn };
        animation1.Completed += (object s, EventArgs _) => this.Close();
        this.BeginAnimation(OpacityProperty, animation1);

        // Shrinks Scale to 0.9 alongside the fade, with the same duration and easing.
        DoubleAnimation animation2 = new DoubleAnimation(0.9, TimeSpan.FromMilliseconds(250));
        animation2.EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseIn };
        this.BeginAnimation(ScaleProperty, animation2);
    }
    #endregion
    #region Setters
    /// <summary>
    /// Only Error switches to the warning colour pair; None, Question, Warning and Information use
    /// the notify colours. Aliases such as Hand, Stop, Exclamation and Asterisk share values with
    /// these cases, so they land in the same branches.
    /// </summary>
    private void SetIcon(MessageBoxImage icon)
    {
        System.Drawing.Icon? dicon=null;

        switch (icon)
        {
            case MessageBoxImage.None:
                this.MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifyPrimaryColor");
                this.MsgBoxLowerPanel.Background= (SolidColorBrush)this.FindResource("DialogNotifySecondaryColor");
                break;
            case MessageBoxImage.Error: //Error=0x10
                dicon = SystemIcons.Error;
                this.MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogWarningPrimaryColor");
                this.MsgBoxLowerPanel.Background= (SolidColorBrush)this.FindResource("DialogWarningSecondaryColor");
                break;
            case MessageBoxImage.Question: //Question=0x20
                dicon = SystemIcons.Question;
                this.MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifyPrimaryColor");
                this.MsgBoxLowerPanel.Background= (SolidColorBrush)this.FindResource("DialogNotifySecondaryColor");
                break;
            case MessageBoxImage.Warning: //Warning=0x30
                dicon = SystemIcons.Exclamation;
                this.MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifyPrimaryColor");
                this.MsgBoxLowerPanel.Background= (SolidColorBrush)this.FindResource("DialogNotifySecondaryColor");
                break;
            case MessageBoxImage.Information://Information=0x40
                dicon = SystemIcons.Information;
                this.MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifyPrimaryColor");
                this.MsgBoxLowerPanel.Background= (SolidColorBrush)this.FindResource("DialogNotifySecondaryColor");
                break;
        }

        // None sets no system icon, so Icon2 keeps whatever source it already had.
        if (dicon == null)
        {
            return;
        }

        // Converts the GDI icon to a WPF BitmapSource through an HBITMAP so an Image control can
        // show it.
        this.Icon2.Source = Imaging.CreateBitmapSourceFromHBitmap(
            dicon.ToBitmap().GetHbitmap(), 
            IntPtr.Zero, 
            Int32Rect.Empty, 
            BitmapSizeOptions.FromEmptyOptions());
    }

    /// <summary>
    /// Adds one button to the Buttons panel. Clicking it records retvalue as the dialog result,
    /// starts the animated close and reactivates the owner.
    /// </summary>
    private void AddButton(string text, MessageBoxResult retvalue, bool isDefault = false, bool isCancel = false, string? toolTip = null)
    {
        // The name strips runs of characters outside A–Z, a–z and 0–9 to underscores and appends
        // the current child count, so it stays a valid identifier and stays distinct. For example,
        // "Don't save" added after one button becomes MsgBoxDon_t_save1.
        Button btn = new Button()
        {
            Content = text,
            Name = $"MsgBox{Regex.Replace(text, "[^a-zA-Z0-9]+", "_")}{this.Buttons.Children.Count}",
            IsDefault = isDefault,
            IsCancel = isCancel,
            ToolTip  = toolTip,
        };

        btn.Click += (object sender, RoutedEventArgs e) => 
        {
            _result = retvalue;
            this.Close();
            this.Owner?.Activate();
        };

        this.Buttons.Children.Add(btn);
    }
    #endregion
}
