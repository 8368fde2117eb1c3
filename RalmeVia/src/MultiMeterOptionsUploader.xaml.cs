/*
 * Runs a single non-modal window that lists options files and the meters they are meant for, and
 * passes user actions on to its view model. ShowDialog keeps one live instance in a static field,
 * and the Closed handler clears that field. A folder picker hands the chosen folder to
 * ProcessFolder. Clicking a group header toggles whether that group is expanded. Closing the
 * window disposes the view model.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.WindowsAPICodePack.Dialogs;
using ReactiveUI;
// ReSharper disable ArrangeTypeMemberModifiers
// ReSharper disable UnusedMemberInSuper.Global
// ReSharper disable UnusedMember.Global
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable PreferConcreteValueOverDefault
// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace RalmeVia
{
    public partial class MultiMeterOptionsUploader : Window
    {
        static MultiMeterOptionsUploader s_dlg; //there can be only one

        public MultiMeterOptionsUploader()
        {
            InitializeComponent();
            // The null-conditional skips activation when DataContext does not hold a
            // MultiMeterOptionsUploaderViewModel at this point.
            ViewModel?.Activator.Activate();
        }

        public static void ShowDialog(IDeviceContainer deviceContainer, Window owner)
        {
            // A second call only brings the open window to the front, and the container and owner
            // passed to it are ignored.
            if (s_dlg != null)
            {
                s_dlg.Activate();
                return;
            }


            s_dlg = new MultiMeterOptionsUploader
            {
                Owner = owner,
                DataContext = new MultiMeterOptionsUploaderViewModel(deviceContainer)
            };

            s_dlg.ViewModel.DeviceContainer = deviceContainer;
            // Clearing s_dlg on close lets the next ShowDialog call build a new window.
            s_dlg.Closed += Dlg_Closed;
            s_dlg.Show();
        }

        static void Dlg_Closed(object sender, EventArgs e)
        {
            s_dlg = null;
        }

        private void SelectSourceFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new CommonOpenFileDialog
            {
                IsFolderPicker = true, AddToMostRecentlyUsedList = true
            };
            var result = dlg.ShowDialogSafe();
            // Only an Ok result starts folder processing; a cancelled picker changes nothing.
            if (result == CommonFileDialogResult.Ok)
            {
                ViewModel.ProcessFolder(dlg.FileName);
            }
        }

        public MultiMeterOptionsUploaderViewModel ViewModel => DataContext as MultiMeterOptionsUploaderViewModel;

        private void StackPanel_MouseDown(Object sender, MouseButtonEventArgs e)
        {
            var elem = sender as FrameworkElement;
            if (elem != null)
            {
                // The clicked element's DataContext is the group, so a click on any of Completed,
                // Ready or Available toggles only that group.
                var el = elem.DataContext as ObservableUploadCollection;
                if (el != null)
                {
                    el.IsExpanded = !el.IsExpanded;
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // base.OnClosed raises Closed, so Dlg_Closed clears s_dlg after the view model has
            // dropped its event and InProgress subscriptions.
            ViewModel.Dispose();
            base.OnClosed(e);
        }
    }
}
