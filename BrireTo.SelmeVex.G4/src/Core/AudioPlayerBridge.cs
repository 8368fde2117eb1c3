/*
 * Wraps an audio player so a UI can bind to it. It holds a list of audio streams, loads one by
 * index, and raises property-change notifications for Length, Position and Count. Selection and
 * transport calls are queued on the dispatcher captured at construction, so the player runs on
 * that thread whichever thread calls. SetSources must run before any selection or Count read,
 * because the list starts null.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace BrireTo.SelmeVex.G4.Core; 

public class AudioPlayerBridge : INotifyPropertyChanged {
	private Dispatcher _dispatcher;
	private BrireTo.SDK.LorvaDex.Utilities.AudioPlayer _player;
	private IList<System.IO.Stream> _soundRecords;
	public event PropertyChangedEventHandler PropertyChanged;

	private void RaisePropertyChanged([CallerMemberName] string propName = null) {
		this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
	}
	/// <summary>
	/// -1 means nothing is selected yet, so the first valid index always passes the change check.
	/// </summary>
	private int _curRecord = -1;
	public AudioPlayerBridge(IPersistenceManager options) {
		// Every queued action runs on the thread that created the bridge.
		_dispatcher = Dispatcher.CurrentDispatcher;
		_player = new Modules.LDAudioPlayer.WindowsAudioPlayer(options);
		_player.TimesUpdated += this._player_UpdateTimes;
		_player.Volume = 1;
	}

	public void SetSources(IEnumerable<SoundRecord> soundRecords) {
		// Null records stay as null entries, so list indexes still match the input order.
		_soundRecords = soundRecords.Select(r => r?.DataStream).ToList();
	}
	public void SetSources(IEnumerable<SpartanSoundRecord> soundRecords) {
		_soundRecords = soundRecords.Select(s => s?.DataStream).ToList();
	}
	public void SelectSoundRecord(int recordNumber) {
		if(recordNumber >= 0 && recordNumber < _soundRecords.Count && _curRecord != recordNumber) {
			_dispatcher.BeginInvoke(() => {
				_curRecord = recordNumber;
				if(_soundRecords[recordNumber] != null) {
					_player.Load(_soundRecords[recordNumber]);
				} else {
					_player.Load((System.IO.Stream)null);
				}
				this.RaisePropertyChanged(nameof(this.Length));
				this.RaisePropertyChanged(nameof(this.Count));
			});
		}
	}
	public void SelectSoundRecordAndPos(int recordNumber, double offset) {
		this._dispatcher.BeginInvoke(() => {
			// A null stream or an out-of-range index unloads the player but leaves _curRecord
			// unchanged. Passing the current index reloads nothing and only seeks.
			if(recordNumber >= 0 && recordNumber < _soundRecords.Count && _curRecord != recordNumber && _soundRecords[recordNumber] != null) {
				_curRecord = recordNumber;
				_player.Load(_soundRecords[recordNumber]);
			} else if(_curRecord != recordNumber) {
				_player.Load((System.IO.Stream)null);
			}
			// Negative offsets are clamped, so -250 seeks to 0 ms.
			if(offset < 0) {
				offset = 0;
			}
			_player.Position = System.TimeSpan.FromMilliseconds(offset);
			this._raiseAll();
		});
	}

	private void _raiseAll() {
		this.RaisePropertyChanged(nameof(this.Length));
		this.RaisePropertyChanged(nameof(this.Position));
		this.RaisePropertyChanged(nameof(this.Count));
	}

	/// <summary>
	/// Each player time update refreshes the bound Length, Position and Count.
	/// </summary>
	private void _player_UpdateTimes(object sender, BrireTo.SDK.LorvaDex.Utilities.TimeUpdateEventArgs e) {
		this._raiseAll();
	}

	public void Play() {
		_dispatcher.BeginInvoke(new System.Action(() => {
			_raiseAll();
			_player.Play();
		}));
	}
	public void Stop() {
		_dispatcher.BeginInvoke(new System.Action(() => {
			_player.Stop();
		}));
	}
	public void Pause() {
		_dispatcher.BeginInvoke(new System.Action(() => {
			_player.Pause();
		}));
	}

	public int Count => _soundRecords.Count;
	/// <summary>
	/// The value is in milliseconds. The setter writes to the player directly rather than through
	/// the dispatcher.
	/// </summary>
	public double Position {
		get => _player.Position.TotalMilliseconds;
		set => _player.Position = System.TimeSpan.FromMilliseconds(value);
	}
	public double GetPosition() {
		return this.Position;
	}
	public double Length => _player.Length.TotalMilliseconds;

	public double Volume {
		get => _player.Volume;
		set => _player.Volume = value;
	}
}
