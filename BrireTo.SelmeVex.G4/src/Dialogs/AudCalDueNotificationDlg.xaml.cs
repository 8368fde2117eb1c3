/*
 * Code-behind for a notification window that opens its hyperlinks through the Windows shell
 * instead of WPF navigation. Web links pass the link's absolute URI to ShellExecute. Phone links
 * prefix the URI text with "tel:" so the shell can hand them to the handler registered for that
 * scheme.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for AudCalDueNotificationDlg.xaml
    /// </summary>
    public partial class AudCalDueNotificationDlg : Window
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

        public AudCalDueNotificationDlg()
        {
            InitializeComponent();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The empty catch swallows any exception, such as a sender that is not a Hyperlink
                // or a link with no NavigateUri, so a click never throws.
                ShellExecute(IntPtr.Zero, "open", (sender as Hyperlink).NavigateUri.AbsoluteUri, "", "", 4);
            }
            catch
            { }
        }

        private void PhoneHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ToString is used instead of AbsoluteUri, which throws for a relative URI, so a
                // bare number still works: "1234" becomes "tel:1234".
                ShellExecute(IntPtr.Zero, "open", "tel:" + (sender as Hyperlink).NavigateUri.ToString(), "", "", 4);
            }
            catch
            { }
        }
    }
}
