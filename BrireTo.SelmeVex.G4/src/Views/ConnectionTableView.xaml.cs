/*
 * A WPF control inside the new-meter dialog that shows an editable table of meter connection
 * parameters, bound to an ObservableCollection the control owns. Users add and remove rows, sort
 * by column headers and, for TCPIP only, filter with a search box. Sorting and filtering both act
 * on the collection's default view, so a filter and a sort apply together. After selection changes
 * and field edits, EnConnectBtnIfSelRowValid validates the selected row's address and port and
 * sets the dialog's Connect button. The dialog passed to the constructor supplies the connection
 * type and that button, so it is needed for the control's whole life.
 */
#region DLL Import Headers
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LDDialogServiceStd;

#endregion

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for ConnectionTableView.xaml
    /// </summary>
    public partial class ConnectionTableView : UserControl
    {
        #region Properties & Variables

        /// <summary>
        /// These are placeholder texts a password box can show in place of the real password;
        /// SelectAllContents compares the box text against both.
        /// </summary>
        public const string HIDE_PWD = "********";
        public const string HIDE_NO_PWD = "        ";

        /// <summary>
        /// This is the net count of binding validation errors: Validation_Error adds one when an
        /// error is added and subtracts one when it is removed.
        /// </summary>
        public int Errors;
        /// <summary>
        /// It is false after construction and set to true once a row is added.
        /// </summary>
        public bool meterListModified;

        /// <summary>
        /// The header and direction of the previous sort are kept so that clicking the same header
        /// again reverses the direction.
        /// </summary>
        private GridViewColumnHeader _lastColumnClicked;
        private ListSortDirection _lastDirection;

        private OpenNewMeterDialog newMeterDlg;
        /// <summary>
        /// This holds the row index recorded when a password box gains focus. It is used on lost
        /// focus because the selection may have moved by then.
        /// </summary>
        private int LastSelectedItem;
        private string _filterString;

        /// <summary>
        /// Each new row gets this meter type, stored as a string.
        /// </summary>
        public MeterType meterType { get; set; }

        private ObservableCollection<ConnectionParameters> _connectionParamsList = new ObservableCollection<ConnectionParameters>();
        public ObservableCollection<ConnectionParameters> ConnectionParamsList => _connectionParamsList;

        #endregion


        /// <summary>
        /// Add and Remove start disabled. The dialog must be non-null because its connection type
        /// is read here.
        /// </summary>
        public ConnectionTableView(OpenNewMeterDialog _newMeterDlg)
        {
            InitializeComponent();

            meterListModified = false;
            AddMeterButton.IsEnabled = false;
            RemoveMeterButton.IsEnabled = false;
            newMeterDlg = _newMeterDlg;
            // The search filter is offered only for TCPIP connections.
            if (newMeterDlg.connectionType == ConnectionType.TCPIP )
            {
                FilterPanel.Visibility = Visibility.Visible;
            }
            else
            {
                FilterPanel.Visibility = Visibility.Collapsed;
            }
            // Bind the Observable collection to the ListView's source. 
            dlgConnectionTable.ItemsSource = _connectionParamsList;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This sets the Connect button's state for a row that is already selected when the
            // control loads.
            EnConnectBtnIfSelRowValid();
        }


        #region Sorting methods
        private void SortClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader columnClicked = e.OriginalSource as GridViewColumnHeader;
            SortByColumn(columnClicked);
        }   

        /// <summary>
        /// A new column starts ascending and a repeat click on the same column flips the direction.
        /// For example, clicking Serial twice gives ascending, then descending. A sortDir of "ASC"
        /// or "DEC" overrides that toggle; any other value keeps it.
        /// </summary>
        public void SortByColumn(GridViewColumnHeader columnClicked, string sortDir = "")
        {
            try
            {
                if (columnClicked != null)
                {
                    ListSortDirection direction;

                    string headerClicked = columnClicked.Tag as string;
                    // The Padding header is the filler area to the right of the last column, so
                    // clicking it does not sort.
                    if (columnClicked.Role != GridViewColumnHeaderRole.Padding)
                    {
                        if (columnClicked != _lastColumnClicked)
                        {
                            direction = ListSortDirection.Ascending;
                        }
                        else
                        {
                            if (_lastDirection == ListSortDirection.Ascending)
                            {
                                direction = ListSortDirection.Descending;
                            }
                            else
                            {
                                direction = ListSortDirection.Ascending;
                            }
                        }

                        if (sortDir == "ASC")
                            direction = ListSortDirection.Ascending;
                        else if (sortDir == "DEC")
                            direction = ListSortDirection.Descending;

                        // The column Tag must contain "Field"; for example, "SerialNumberField"
                        // becomes the property name "SerialNumber". A Tag without "Field" makes
                        // Substring throw, and the catch below swallows the exception, so no sort
                        // happens.
                        var columnBinding = headerClicked.Substring(0, headerClicked.IndexOf("Field"));
                        if (columnBinding != null)
                        {
                            App.LastTcpColumnSort = columnBinding;
                            // The Name column sorts on the MeterName property. App keeps the
                            // header-derived name "Name", not the property name.
                            if( columnBinding == "Name")
                                columnBinding = "MeterName";
                            Sort(columnBinding, direction);
                            _lastColumnClicked = columnClicked;
                            _lastDirection = direction;


                            var sortDirStr = direction == ListSortDirection.Ascending ? "ASC" : "DEC";
                            App.LastTcpColumnSortDir = sortDirStr;
                            // The choice is persisted as "Column:DIR", for example "Name:ASC" or
                            // "SerialNumber:DEC".
                            RegistryAccess.Instance.Set("", "LastTcpColSort", App.LastTcpColumnSort + ":" + sortDirStr);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Any earlier sort description is cleared first, so only one column sorts at a time. The
        /// view is the same default view the filter uses.
        /// </summary>
        private void Sort(string sortBy, ListSortDirection direction)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(dlgConnectionTable.ItemsSource);
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        #endregion


        #region IPEE Buttons

        private void AddMeterButton_Click(object sender, RoutedEventArgs e)
        {
            // The filter is cleared first so the new row is visible and can be selected and
            // scrolled to.
            ClearFilter_Click(null,null);
            meterListModified = true;
            var newConnectionParam = new ConnectionParameters
            {
                MeterName = SDK.MimeMex.Properties.Resources.GIDS_ENTER_NAME_FOR_METER,
                SerialNumber = "",
                IpAddress = "",
                Port = SlmConstants.DefaultNonSecurePort.ToString(),
                Password = "",
                MeterType = meterType.ToString(),
                LastConnected = null
            };
            // The new row is inserted at the top with a placeholder name and the default
            // non-secure port, and its MeterType is the current meterType.
            ConnectionParamsList.Insert(0,newConnectionParam);
            dlgConnectionTable.SelectedItem = newConnectionParam;
            dlgConnectionTable.ScrollIntoView(dlgConnectionTable.Items[dlgConnectionTable.SelectedIndex]);
            // The row's container can be null if it has not been generated yet; in that case focus
            // is left where it is.
            var lviSelected = (ListViewItem)dlgConnectionTable.ItemContainerGenerator.ContainerFromItem(dlgConnectionTable.SelectedItem);

            if (lviSelected != null)
            {
                lviSelected.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            

        }

        /// <summary>
        /// After a removal the same index stays selected, or the last row if the removed row was
        /// last. For example, removing index 2 of 3 rows selects index 1. Removing the only row
        /// sets index -1, which clears the selection and disables Remove and Connect.
        /// </summary>
        private void RemoveRowButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectionParameters rowToDelete = (ConnectionParameters)dlgConnectionTable.SelectedItem;
            if (rowToDelete != null)
            {
                int origRow = dlgConnectionTable.SelectedIndex;

                ConnectionParamsList.Remove(rowToDelete);
                if (ConnectionParamsList.Count > 0)
                {
                    RemoveMeterButton.IsEnabled = true;

                }
                else
                {
                    RemoveMeterButton.IsEnabled = false;
                    newMeterDlg.ConnectButton.IsEnabled = false;
                }
                origRow = origRow < ConnectionParamsList.Count ? origRow : ConnectionParamsList.Count - 1;
                dlgConnectionTable.SelectedIndex = origRow;
            }
        }

        #endregion

        #region UI Events

        /// <summary>
        /// Removals and any action other than Added both decrement, so the count rises and falls
        /// with the error set.
        /// </summary>
        private void Validation_Error(object sender, ValidationErrorEventArgs e)
        {
            if (e.Action == ValidationErrorEventAction.Added)
                Errors++;
            else
                Errors--;

        }

        private void SelectAllContents(object sender, RoutedEventArgs e)
        {
            TextBox _sender = sender as TextBox;

            if (_sender != null)
            {
                if (_sender.Text == HIDE_PWD || _sender.Text == HIDE_NO_PWD)
                {
                    ConnectionParameters selectedRow = (ConnectionParameters)dlgConnectionTable.SelectedValue;
                    int index = 0;
                    foreach (ConnectionParameters _connectionParams in ConnectionParamsList)
                    {
                        if (selectedRow.SerialNumber == ConnectionParamsList[index].SerialNumber)
                            break;
                        index++;
                    }
                }
                // Selecting the whole text means typing replaces it, including a placeholder mask.
                _sender.SelectAll();
            }

        }

        /// <summary>
        /// On a mouse press over an unfocused text box, the event is marked handled and the box is
        /// focused directly. The first click therefore only focuses the box; later clicks behave
        /// normally.
        /// </summary>
        private void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            // Find the TextBox
            TextBox _sender = sender as TextBox;



            if (_sender != null)
            {
                if (!_sender.IsKeyboardFocusWithin)
                {
                    // Set focus on the TextBox
                    e.Handled = true;
                    _sender.Focus();
                }
            }

        }

        private void dlgConnectionTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnConnectBtnIfSelRowValid();
        }

        /// <summary>
        /// Connect is re-evaluated only for TCPIP with a row selected; otherwise the button
        /// keeps its current state.
        /// </summary>
        public void EnConnectBtnIfSelRowValid()
        {
            if (newMeterDlg.connectionType == ConnectionType.TCPIP && dlgConnectionTable.SelectedItem as ConnectionParameters != null )
            {
                ConnectionParameters selectedConnectionParams = (ConnectionParameters)dlgConnectionTable.SelectedItem;
                newMeterDlg.ConnectButton.IsEnabled = ValidateSelectedRow(selectedConnectionParams);

            }
        }

        /// <summary>
        /// This trims IpAddress on the item itself, so the row keeps the trimmed value. The address
        /// and port must be non-blank. Because of the &amp;&amp;, CheckForValidIpAddress, which may
        /// show a dialog, runs only when both are present.
        /// </summary>
        public bool ValidateSelectedRow(ConnectionParameters item )
        {
            bool ret = false;

            if (item != null)
            {
                item.IpAddress = item.IpAddress.Trim();
                ret = !String.IsNullOrWhiteSpace(item.IpAddress) && !String.IsNullOrWhiteSpace(item.Port);
                ret = ret && CheckForValidIpAddress(item);
            }

            return ret;
        }

        private bool CheckForValidIpAddress(ConnectionParameters item)
        {
            bool ret = true;
            IPAddress ipAddress = null;
            string ipOrHostName = item.IpAddress;

            if(item != null)
            {
                ret = false;
                if (!ret)
                {
                    ipAddress = MeterViewModel.DoDNSLookup(ipOrHostName);

                    try
                    {
                        if ((ipAddress != null || IPAddress.TryParse(ipOrHostName, out ipAddress)))
                        {
                            switch (ipAddress.AddressFamily)
                            {
                                case System.Net.Sockets.AddressFamily.InterNetwork:
                                    // we have IPv4
                                    ret = true;
                                    break;

                                case System.Net.Sockets.AddressFamily.InterNetworkV6:
                                    // we have IPv6
                                    ret = true;
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // Exceptions while checking the address are logged and leave ret false,
                        // which leads to the warning prompt below.
                        LogFile.WriteLog(String.Format("Exception while verifying Ip Address: {0}\n\nException: {1}", item.IpAddress, exc.Message));
                    }

                    // Every failed check shows a Yes/No warning, and answering Yes accepts the
                    // address anyway. Since validation runs on each selection change and field
                    // exit, the prompt can appear more than once for the same row.
                    if (ret == false && MsgBox.Show(Lang.Get("GIDS_INVALID_IPADDRESS", item.IpAddress), SDK.MimeMex.Properties.Resources.GIDS_WARNING,
                        MessageBoxButton.YesNo, MessageBoxImage.Exclamation,
                        MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways) == MessageBoxResult.Yes)
                    {
                        // user decided to use it anyway
                        ret = true;
                    }
                }
                item.IpAddressVerified = ret;
            }

            return ret;
        }


        /// <summary>
        /// Validation runs first. The text is then written back to the row that was focused in
        /// tbPassword_GotFocus, not the current selection, and only when that row already has a
        /// non-empty password; that row is then hidden again.
        /// </summary>
        private void tbPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            EnConnectBtnIfSelRowValid();
            TextBox _sender = sender as TextBox;
            var selectedIndex = dlgConnectionTable.SelectedIndex;

            var currentItem = LastSelectedItem;

            var lastSelectedRow = dlgConnectionTable.Items[LastSelectedItem] as ConnectionParameters;

            if (lastSelectedRow.Password != string.Empty)
            {
                lastSelectedRow.Password = _sender.Text;
                lastSelectedRow.HidePassword = true;
            }
        }

        /// <summary>
        /// This records which row's password is being edited and reveals it. A row must be
        /// selected, because index -1 would fail.
        /// </summary>
        private void tbPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            var lastSelectedRow = dlgConnectionTable.SelectedIndex;
            LastSelectedItem = lastSelectedRow;
            (dlgConnectionTable.Items[LastSelectedItem] as ConnectionParameters).HidePassword = false;
        }

        private void tbIpAddress_LostFocus(object sender, RoutedEventArgs e)
        {
            EnConnectBtnIfSelRowValid();
        }

        private void tbPort_LostFocus(object sender, RoutedEventArgs e)
        {
            EnConnectBtnIfSelRowValid();
            ConnectionParameters selectedRow = (ConnectionParameters)dlgConnectionTable.SelectedItem;
            if (selectedRow != null && !String.IsNullOrEmpty(selectedRow.IpAddress) && selectedRow.MeterName.Contains(".") && selectedRow.MeterName.Contains(":") )
            {
                selectedRow.MeterName = String.Format("{0}:{1}", selectedRow.IpAddress, selectedRow.Port);
            }
        }

        private void tbName_LostFocus(object sender, RoutedEventArgs e)
        {
            ConnectionParameters selectedRow = (ConnectionParameters)dlgConnectionTable.SelectedItem;
            // If the user leaves the name box without replacing the placeholder from
            // AddMeterButton_Click, the name is cleared.
            if(selectedRow!=null && selectedRow.MeterName == SDK.MimeMex.Properties.Resources.GIDS_ENTER_NAME_FOR_METER)
            {
                selectedRow.MeterName = string.Empty;
            }
        }

        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectionParameters selectedRow = (ConnectionParameters)dlgConnectionTable.SelectedItem;
        }

        private void tbIpAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectionParameters selectedRow = (ConnectionParameters)dlgConnectionTable.SelectedItem;
        }

        private void tbPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectionParameters selectedRow = (ConnectionParameters)dlgConnectionTable.SelectedItem;
            var x = Convert.ToInt32((sender as TextBox).Text);
        }

        private void tbPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((sender as TextBox).Text != HIDE_PWD)
            {
                ConnectionParameters selectedRow = (ConnectionParameters)dlgConnectionTable.SelectedItem;
            }
        }

        #endregion
        #region Private Functions

        // returns catalogid of the meter in selected row
        private int GetSelectedRowCatalogId(ListView connectionTable)
        {
            int selectedIndex = dlgConnectionTable.SelectedIndex;
            return (((ConnectionParameters)(dlgConnectionTable.Items[selectedIndex])).CatalogId);
        }
        #endregion
        #region Filtering
        /// <summary>
        /// An empty filter string matches every row, because Contains("") is true for any field
        /// value.
        /// </summary>
        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            ICollectionView cvTasks = CollectionViewSource.GetDefaultView(dlgConnectionTable.ItemsSource);
            FilterString = string.Empty;
            SearchText.Text = string.Empty;
            cvTasks.Filter = MeterFilter;
            cvTasks.Refresh();
        }

        /// <summary>
        /// - Filter records by any column containing the text keyed into searchText.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool MeterFilter(object item)
        {
            ConnectionParameters meter = item as ConnectionParameters;
            // Set the filter text
            return (meter.MeterName.ToLower().Contains(FilterString.ToLower()) ||
                        meter.SerialNumber.ToLower().Contains(FilterString.ToLower()) ||
                        meter.IpAddress.ToLower().Contains(FilterString.ToLower()) ||
                        meter.Port.ToLower().Contains(FilterString.ToLower()));
        }

        private string FilterString
        {
            get { return _filterString; }
            // Setting this refreshes the default view at once, so the table reflects the new text
            // without waiting for the caller.
            set
            {
                _filterString = value;
                CollectionViewSource.GetDefaultView(dlgConnectionTable.ItemsSource).Refresh();
            }
        }


        /// <summary>
        /// The filter is reapplied on each change to the search text. The selection is then cleared
        /// and Connect disabled because the selected row may now be hidden, so a row must be
        /// selected again to re-run validation.
        /// </summary>
        private void SearchText_Changed(object sender, RoutedEventArgs e)
        {
            ICollectionView cvTasks = CollectionViewSource.GetDefaultView(dlgConnectionTable.ItemsSource);
            FilterString = SearchText.Text;
            cvTasks.Filter = MeterFilter;
            cvTasks.Refresh();

            dlgConnectionTable.UnselectAll();
            newMeterDlg.ConnectButton.IsEnabled = false;
        }
        #endregion
    }
}
