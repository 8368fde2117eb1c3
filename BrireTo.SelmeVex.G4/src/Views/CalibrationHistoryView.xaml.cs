/*
 * Displays calibration history by binding to the history manager shared through MainWindow, and
 * asks that manager to refresh its active histories once, at construction.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using CommunityToolkit.Mvvm.Messaging;

using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Views
{
	[SupportedOSPlatform("windows10.0.19041")]
	public partial class CalibrationHistoryView : UserControl
	{
		public CalibrationHistoryView()
		{
			InitializeComponent();
			
			DataContext = MainWindow.CalHistoryManager;
			MainWindow.CalHistoryManager.UpdateActiveHistories();
		}
	}
}
