using System;
using System.ComponentModel;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;



namespace DrariTec.Utilities
{
    public class MobileAudioPlayerBridge: INotifyPropertyChanged
    {
        SpartanFileViewModel _spartanFileVM;
        AudioPlayer _player;
        public event PropertyChangedEventHandler PropertyChanged;
        void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        DateTime lastSoundMove = DateTime.Now;

        public MobileAudioPlayerBridge(SpartanFileViewModel vm)
        {
            _spartanFileVM = vm;
            _player = vm.Player;
            _player.TimesUpdated += _player_TimesUpdated;
        }

        void _raiseAll()
        {
#if WINDOWS || ANDROID || IOS
            Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
            {
                RaisePropertyChanged("Length");
                RaisePropertyChanged("Position");
                RaisePropertyChanged("Count");
            });
#else
            Device.BeginInvokeOnMainThread(() => {
                RaisePropertyChanged("Length");
                RaisePropertyChanged("Position");
                RaisePropertyChanged("Count");
            });
#endif
        }

        void _player_TimesUpdated(object sender, TimeUpdateEventArgs e)
        {
            _raiseAll();
        }
        public void SelectSoundRecord(int recordNumber)
        {
            _spartanFileVM.SelectSoundRecord(recordNumber);
            _raiseAll();
        }
        public void SelectSoundRecordAndPos(int recordNumber, double offset)
        {
            // mp3 playback doesn't work if hit rapidly

            if ((DateTime.Now - lastSoundMove).TotalMilliseconds > 150.0)
            {
                lastSoundMove = DateTime.Now;

                _spartanFileVM.SelectSoundRecordAndPos(recordNumber, offset);
                _raiseAll();
            }
        }
        public void Play()
        {
            _raiseAll();
            _spartanFileVM.Play();
        }

        public void Stop()
        {
            _spartanFileVM.Stop();
        }

        public void Pause()
        {
            _spartanFileVM.Pause();
        }

        public int Count
        {
            get { return _spartanFileVM.Count; }
        }
        public double Position
        {
            get
            {
                return _player.Position.TotalMilliseconds;
            }
            set
            {
                _player.Position = TimeSpan.FromMilliseconds(value);
                RaisePropertyChanged("Position");
            }
        }
        public double GetPosition()
        {
            return Position;
        }

        public double Length
        {
            get {
                return _player.Length.TotalMilliseconds;
            }
        }

        public double Volume { 
            get
            {
                return _player.Volume;
            }
            set
            {
                _player.Volume = value;
                RaisePropertyChanged("Volume");
            }
        }

    }
}
