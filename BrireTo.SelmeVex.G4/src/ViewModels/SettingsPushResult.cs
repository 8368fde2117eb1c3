/*
 * Pairs a meter name with a push result text as two bindable properties, each setter routed
 * through SetProperty.
 */
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.Input;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SDK.LorvaDex.Base;

namespace BrireTo.SelmeVex.G4.ViewModels
{
	[SupportedOSPlatform("windows10.0.19041")]
	public class SettingsPushResult: BaseViewModel
	{
		private string _meterName;
		public string MeterName { 
			get => _meterName;
			set => SetProperty(ref _meterName, value);
		}
		public string PushResult { 
			get => _pushResult; 
			set => SetProperty(ref _pushResult, value);
		}

		private string _pushResult = "";

		public SettingsPushResult(string meterName, string resultPath)
		{
			MeterName = meterName;
			// The constructor's result path becomes the PushResult text, replacing the empty
			// default.
			PushResult = resultPath;
		}
	}
}
