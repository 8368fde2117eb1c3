/*
 * Shows hidden meters in a WPF dialog and closes it with a result the caller reads. Unhide and
 * Forget copy the selected rows into the view model's SelectedItems, set ForgetMeter to false or
 * true, and close with DialogResult true, while Cancel closes with false. Clicking a column header
 * sorts the table through its default collection view and records the column and direction on App
 * and in the options store. The view model is read from DataContext when the view activates.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using ReactiveUI;

namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    [ViewModelType(typeof(UnhideMeterDialogViewModel))]
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class UnhideMeterDialog : Window, IViewFor<UnhideMeterDialogViewModel>, IActivatableView
    {
        public UnhideMeterDialog()
        {
            InitializeComponent();
            IDisposable whenActivatedSub = null;
            whenActivatedSub = this.WhenActivated(d =>
            {
                ViewModel = (UnhideMeterDialogViewModel)DataContext;
                // Adds the activation subscription to the activation's own disposables, so it is
                // released when the view deactivates.
                whenActivatedSub.DisposeWith(d);
            });
        }

		public string MeterName { get; set; }
		public string SerialNumber { get; set; }
		public string Model { get; set; }

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void UnhideButton_Click(object sender, RoutedEventArgs e)
        {
			// The selection is copied before the dialog closes, so the caller finds the chosen
			// entries in SelectedItems.
			ProcessButtonClick();
			ViewModel.ForgetMeter = false;
            DialogResult = true;
			Close();
		}

		private void ForgetButton_Click(object sender, RoutedEventArgs e)
		{
			ProcessButtonClick();
			ViewModel.ForgetMeter = true;
			DialogResult = true;
			Close();
		}

		private void ProcessButtonClick()
        {
			try
			{
				var items = dlgHiddenMetersTable.SelectedItems;
				// Walks from the last item to the first, so SelectedItems gets the rows in reverse
				// of the table's SelectedItems order; each row must be a KnownMeterEntry.
				for (int i = (items.Count - 1); i >= 0; i--)
				{
					ViewModel.SelectedItems.Add((KnownMeterEntry)items[i]);
				}
			}
			catch (Exception)
			{

			}
		}

		private GridViewColumnHeader _lastColumnClicked = null;
		private System.ComponentModel.ListSortDirection _lastDirection =
			System.ComponentModel.ListSortDirection.Ascending;
		private void SortClick(object sender, System.Windows.RoutedEventArgs e)
		{
			GridViewColumnHeader column = (e.OriginalSource as GridViewColumnHeader);
			SortByColumn(column, "");
		}

		public void SortByColumn(GridViewColumnHeader columnClicked, string sortDir = "")
		{
			try
			{
				if (columnClicked != null)
				{
					string field = columnClicked.Tag as string;
					if (columnClicked.Role != System.Windows.Controls.GridViewColumnHeaderRole.Padding)
					{
						System.ComponentModel.ListSortDirection direction;
						// A different column starts ascending, and a repeat click on the same
						// header flips the last direction: Ascending, then Descending, then
						// Ascending.
						if (columnClicked != _lastColumnClicked)
						{
							direction = ListSortDirection.Ascending;
						}
						else if (_lastDirection == System.ComponentModel.ListSortDirection.Ascending)
						{
							direction = System.ComponentModel.ListSortDirection.Descending;
						}
						else
						{
							direction = System.ComponentModel.ListSortDirection.Ascending;
						}

						// "ASC" or "DEC" forces a direction over the toggle, and the empty string
						// from SortClick keeps the toggled one.
						switch (sortDir)
						{
							case "ASC":
								direction = System.ComponentModel.ListSortDirection.Ascending;
								break;

							case "DEC":
								direction = System.ComponentModel.ListSortDirection.Descending;
								break;
						}
						// The header Tag names the field, e.g. "NameField" gives "Name". A Tag
						// without "Field" makes Substring throw, and the catch then leaves the
						// sort unchanged.
						string columnName = field.Substring(0, field.IndexOf("Field"));
						if (columnName != null)
						{
							App.LastTcpColumnSort = columnName;
							// The stored name stays "Name", but the bound property sorted on is
							// MeterName.
							if (columnName == "Name")
							{
								columnName = "MeterName";
							}
							Sort(columnName, direction);
							_lastColumnClicked = columnClicked;
							_lastDirection = direction;
							string dir = (direction == ListSortDirection.Ascending ? "ASC" : "DEC");
							App.LastTcpColumnSortDir = dir;
							// Saved as column and direction, e.g. "Name:ASC", at the store's root, where App
							// reads it at start.
							App.Options.Set("", "LastTcpColSort", $"{App.LastTcpColumnSort}:{dir}");
						}
					}
				}
			}
			catch (Exception ex)
			{

			}
		}

		private void Sort(string sortBy, System.ComponentModel.ListSortDirection direction)
		{
			// Clearing first keeps a single sort key, and Refresh reorders the rows shown.
			var dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(this.dlgHiddenMetersTable.ItemsSource);
			dataView.SortDescriptions.Clear();
			var sortDescription = new System.ComponentModel.SortDescription(sortBy, direction);
			dataView.SortDescriptions.Add(sortDescription);
			dataView.Refresh();
		}

		#region View Model
		/// <summary>
		/// The dependency property backs ViewModel, and the untyped IViewFor.ViewModel casts to and
		/// from it.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(UnhideMeterDialogViewModel), typeof(UnhideMeterDialog));

        public UnhideMeterDialogViewModel ViewModel
        {
            get => (UnhideMeterDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (UnhideMeterDialogViewModel)value;
        }
        #endregion
    }
}
