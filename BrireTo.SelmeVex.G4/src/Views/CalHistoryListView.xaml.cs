/*
 * Moves keyboard focus to the first cell of the selected row in one of two calibration history
 * grids whenever a "CalHistoryListUpdated" message arrives. The message handler re-routes itself
 * onto the UI thread and picks the grid from the message text. It then queues the focus work
 * through the dispatcher helper taken from Ioc. Rows and cells may be virtualized, so the code
 * forces layout and scrolling before reading their containers, and it searches the row's visual
 * tree for its cells presenter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Views
{
	/// <summary>
	/// Interaction logic for CalHistoryListView.xaml
	/// </summary>
	public partial class CalHistoryListView : UserControl
	{
		public CalHistoryListView()
		{
			// Sets the control's language from the current culture, so the XAML bindings format
			// numbers and dates for the user's locale rather than the WPF default of en-US.
			this.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
			InitializeComponent();
			// The messenger holds this registration weakly, so it does not keep the view alive;
			// every MessagePayload sent on the default messenger reaches ProcessMessage.
			WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
		}

		private void ProcessMessage(object other, MessagePayload notificationMessage)
		{
			// Messages can be sent from any thread; off the UI thread the handler re-queues itself
			// with the same arguments, and on the dispatcher thread it takes the first branch.
			if (Dispatcher.CheckAccess())
			{
				if (notificationMessage.Notification == "CalHistoryListUpdated")
				{
					string selView = notificationMessage.Message;
					SetFocusToListView(selView);
				}
			}
			else
			{
				Dispatcher.BeginInvoke(new Action<object, MessagePayload>(ProcessMessage), [other, notificationMessage]);
			}
		}

		private void SetFocusToListView(string selView)
		{
			// Any value other than "Normal", including null, selects the calibration-check grid.
			DataGrid selectedList = selView == "Normal" ? lvCalHistoryList : lvCalCheckHistoryList;
			if (selectedList != null)
			{
				IDispatcherHelper bob = Ioc.Default.GetService<IDispatcherHelper>();
				bob.CheckBeginInvokeOnUi(() =>
				{
					// Focus on record currently selected, if any

					int index = selectedList.SelectedIndex;
					// SelectedIndex is -1 when no row is selected, and focus is then left where it
					// is.
					if (index >= 0)  // If a row is selected
					{
						// A virtualized row that is off screen has no container, so the first
						// lookup returns null; the second lookup, after layout and scrolling, can
						// still return null.
						if (selectedList.ItemContainerGenerator.ContainerFromIndex(index) is not DataGridRow row)  // must be virtualized, so force scroll to it
						{
							selectedList.UpdateLayout();
							selectedList.ScrollIntoView(selectedList.Items[index]);
							row = selectedList.ItemContainerGenerator.ContainerFromIndex(index) as DataGridRow;
						}
						if (row != null)
						{
							// Column 0 is the first column, so focusing that cell puts keyboard
							// focus in the grid on the selected row.
							DataGridCell cell = GetCell(selectedList, row, 0);
							if (cell != null)
							{
								cell.Focus();
							}
						}
					}
				});
			}
		}

		/// <summary>
		/// Depth-first search: each child is tested before its own subtree is searched, and the
		/// first match in that order is returned; obj itself is never tested, and null is returned
		/// when nothing matches.
		/// </summary>
		public static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
		{
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(obj, i);
				if (child != null && child is T)
				{
					return (T) child;
				}
				else
				{
					T childOfChild = FindVisualChild<T>(child);
					if (childOfChild != null)
						return childOfChild;
				}
			}
			return null;
		}

		public static DataGridCell GetCell(DataGrid dataGrid, DataGridRow rowContainer, int column)
		{
			if (rowContainer != null)
			{
				DataGridCellsPresenter presenter = FindVisualChild<DataGridCellsPresenter>(rowContainer);
				if (presenter == null)
				{
					// A row whose template has not been applied has no visual children yet;
					// ApplyTemplate builds them so that the second search can find the presenter.
					rowContainer.ApplyTemplate();
					presenter = FindVisualChild<DataGridCellsPresenter>(rowContainer);
				}
				if (presenter != null)
				{
					// If the cell is virtualized, scrolling to its column realizes it before the
					// second lookup; the result can still be null.
					if (presenter.ItemContainerGenerator.ContainerFromIndex(column) is not DataGridCell cell)  //try to get the cell but it may possibly be virtualized
					{
						dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[column]);
						cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
					}
					return cell;
				}
			}
			return null;
		}
	}
}
