/*
 * Builds a meter view model whose asynchronous setup starts in the constructor and is exposed
 * through Initialization. FactoryCreateAsync constructs the object and returns it only after
 * InitializeAsync has awaited the base initialization, set four info tags, chosen a tab colour and
 * registered the activation handler. Four info blocks mirror the BlockNString properties through
 * ObservableAsPropertyHelper fields, and their subscriptions are gathered in _disposables. The
 * remaining private fields hold meter readings, command observables and panel-update state.
 */
using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Threading.Tasks;
using Humanizer;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.ObviRa;
using BrireTo.SDK.MimeMex;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using BrireTo.SDK.LDDialogServiceStd;
using Newtonsoft.Json;
using NodaTime;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
	public partial class SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel
	{
		/// <summary>
		/// Task started by the constructor. Initialization returns it, so awaiting Initialization
		/// waits for InitializeAsync to finish.
		/// </summary>
		private readonly Task _initialization;

		private string _infoTag1;
		private string _infoTag2;
		private string _infoTag3;
		private string _infoTag4;
		private readonly ObservableAsPropertyHelper<string> _infoBlock1;
		private readonly ObservableAsPropertyHelper<string> _infoBlock2;
		private readonly ObservableAsPropertyHelper<string> _infoBlock3;
		private readonly ObservableAsPropertyHelper<string> _infoBlock4;

		#region Spartan 
		private int _runTime;
		private int _dose1Config;
		private int _dose1Mode;
		private int _alertState;
		private int _dose1Weight;
		private float _dose;
		private float _lZSMin, _lZSMax, _lZPeakMax;
		private int _tCPeakMax, _tZSMin, _tZSMax, _tZPeakMax;
		private int _excdDurSpl1;
		private int _excdCountSpl1;
		private float _lAFMin, _lAFMax, _lAIMin, _lAIMax, _lCFMin, _lCFMax, _lCIMin, _lCIMax, _lZFMin, _lZFMax, _lZIMin, _lZIMax;
		private int _tAFMin, _tAFMax, _tAIMin, _tAIMax, _tCFMin, _tCFMax, _tCIMin, _tCIMax, _tZFMin, _tZFMax, _tZIMin, _tZIMax;
		private int _excdCountSpl2;
		private int _excdDurSpl2;
		private int _excdCountPeak1, _excdDurPeak1, _excdCountPeak2, _excdDurPeak2, _excdCountPeak3, _excdDurPeak3;
		private float _sEL, _sELPa2h, _sEL8Pa2h, _sEL40Pa2h, _sELPa2s, _sEL8Pa2s, _sEL40Pa2s;
		private float[] _obaLiveLeq, _obaMeasLeq, _obaLMax, _obaLMin;
		private float _meterAvgCurrent, _meterCurrent, _batteryCap;
		private int _calHistoryNumber, _storedCalRecords, _timerNextEventDate, _timeNextEventTime, _measTimerRem;
		private string _alarm1Units, _alarm2Units, _alarm1LED, _alarm2LED;
		private int _errorFlags;
		private string _accelData;
		private int _indicators;
		private int _fileCount;
		private float _temperature;
		private string _fwVersion;
		private string _bleFwVersion;

		private string _certDate;
		private string _mfgDate;
		private string _serial;
		private JArray _fileList;
		private IObservable<bool> _canUpdateDfuMode;
		private IObservable<bool> _canStartPanelUpdate;
		private IObservable<bool> _canStopPanelUpdate;
		/// <summary>
		/// A SerialDisposable holds one subscription at a time, and assigning a new one disposes
		/// the previous one.
		/// </summary>
		private SerialDisposable _panelSub;
		private bool _isPanelUpdateActive;
		private int _fileCountInd;
		#endregion
		
		private CompositeDisposable _disposables;

		public string LastFirmwareFilePath { get; set; } = string.Empty;
		public string LastOptionsFilePath { get; set; } = string.Empty;

		public override Task Initialization => _initialization;

		#region private methods

		private async Task InitializeAsync()
		{
			// Base setup is awaited first, so the values assigned below overwrite the base values
			// rather than being overwritten by them.
			await base.Initialization;
			Nickname = "";
			//Setting  up tag
			InfoTag1 = "TAG_RUN_TIME";
			InfoTag2 = "TAG_DOS1_CONFIG";
			InfoTag3 = "TAG_DOSE1_PDOSE";
			InfoTag4 = "TAG_DOSE1_DOSE";


			// With no resource dictionary, the tab falls back to gray.
			if (ResourceMgr.Resources != null)
			{
				// "#FF808080" becomes "0xFF808080". Convert.ToInt32 with base 16 accepts the 0x
				// prefix and maps values above int.MaxValue to negative ints, so FromArgb still
				// reads the bytes as alpha FF and RGB 808080.
				var colorString = ResourceMgr.Resources["TabColorMeter"].ToString().Replace("#", "0x");
				TabColor = System.Drawing.Color.FromArgb(System.Convert.ToInt32(colorString, 16));
			}
			else
				TabColor = System.Drawing.Color.Gray;

			IsInfoPanelVisible = false;
			InfoPanelInterval = 1000;
			MeterRunStateChange1 = 0;
			MeterRunStateChange2 = 0;
			ContextViewModel = this;
			// The async lambda runs as a fire-and-forget handler, so activation does not wait for
			// OnActivated to complete. Subscriptions added to d are disposed on deactivation.
			this.WhenActivated(async (CompositeDisposable d) =>
			{
				await OnActivated(d);
				return;
			});

		}

		#endregion

		#region PublicProperty

		private string _infoPanelColor = "#75E591";

		private string _block1String = string.Empty;
		private string _block2String = string.Empty;

		private string _block3String = string.Empty;

		private string _block4String = string.Empty;


		/// <summary>
		/// Same default that InitializeAsync assigns through InfoPanelInterval.
		/// </summary>
		private int _infoPanelInterval = 1000;
		#endregion


		#region public method
		/// <summary>
		/// Shortcut with no common utilities and no container.
		/// </summary>
		public static Task<SpartanMeterViewModel> FactoryCreateAsync(IMeterModel model) => FactoryCreateAsync(model, null, null);

		/// <summary>
		/// Callers receive the instance only after its initialization task completes, so they never
		/// see a half-initialized view model.
		/// </summary>
		public static Task<SpartanMeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container)
		{
			var spartanMeterVM = new SpartanMeterViewModel(model, commonUtilities, container);
			return spartanMeterVM.FactoryInitializeAsync();
		}

		private async Task<SpartanMeterViewModel> FactoryInitializeAsync()
		{
			await Initialization;
			return this;
		}
		/// <summary>
		/// This constructor creates neither _disposables nor the info blocks and does not start
		/// InitializeAsync, so _initialization stays null and Initialization returns null.
		/// </summary>
		public SpartanMeterViewModel(IMeterModel model) : base(model, null)
		{
		}

		public SpartanMeterViewModel(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container) : base(model, commonUtilities, container)
		{
			// Must exist before the ToProperty calls, because DisposeWith adds each helper to it.
			_disposables = new CompositeDisposable();
			try
			{
				// Each helper republishes the BlockNString value as InfoBlockN, and the third
				// argument is the value shown before the first emission.
				_infoBlock1 = this.WhenAnyValue(x => x.Block1String).ToProperty(this, x => x.InfoBlock1, "Run: 15:04:03").DisposeWith(_disposables);
				_infoBlock2 = this.WhenAnyValue(x => x.Block2String).ToProperty(this, x => x.InfoBlock2, "Event 0").DisposeWith(_disposables);
				_infoBlock3 = this.WhenAnyValue(x => x.Block3String).ToProperty(this, x => x.InfoBlock3, "LAeq: 88.8 dB").DisposeWith(_disposables);
				_infoBlock4 = this.WhenAnyValue(x => x.Block4String).ToProperty(this, x => x.InfoBlock4, "Dose: 5.0 %").DisposeWith(_disposables);
			}
			catch (Exception e)
			{
				// A failure is only written to the console. The helpers not yet assigned stay
				// null, and construction continues into initialization.
				Console.WriteLine(e.Message);
			}

			// Started last, so the info block helpers exist before InitializeAsync runs.
			_initialization = InitializeAsync();
		}

		#endregion

		/// <summary>
		/// The meter tab's colour, from the "TabColorMeter" resource.
		/// </summary>
		public System.Drawing.Color TabColor { get; set; }

		#region internal use properties

		private bool _sessionTimeSet;
		private int _activatedCount;

		private ReactiveCommand<Unit, Unit> _updateFirmwareCommand;
		private ReactiveCommand<Unit, Unit> _updateOptionsCommand;
		private ReactiveCommand<Unit, Unit> _updateDfuModeCommand;
		private ReactiveCommand<Unit, Unit> _startPanelUpdateCommand;
		private ReactiveCommand<Unit, Unit> _stopPanelUpdateCommand;

		#endregion

		#region Suspend

		private bool _suspended = false;

		#endregion Suspend

		#region IDisposable
		private bool isDisposed = false;
		#endregion
	}
}
