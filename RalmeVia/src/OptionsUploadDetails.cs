/*
 * Holds one options file meant for one meter: its model key, path, target meter view model, meter
 * type and upload state. FileName follows FilePath through a ToProperty pipeline.
 * UploadOptionsCommand runs Upload, which sets InProgress to true for the whole transfer and back
 * to false in finally, even when the transfer throws. The owning view model watches that fall to
 * false to move the entry to Completed.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;
using MeterType = BrireTo.SDK.LorvaDex.Legacy.MeterType;

namespace RalmeVia
{
    public class OptionsUploadDetails : ReactiveObservableBase
    {
        string _modelKey;
        public string ModelKey
        {
            get => _modelKey;
            set => this.RaiseAndSetIfChanged(ref _modelKey, value);
        }

        string _filePath;
        public string FilePath
        {
            get => _filePath;
            set => this.RaiseAndSetIfChanged(ref _filePath, value);
        }

        ObservableAsPropertyHelper<string> _fileName;
        public string FileName => _fileName?.Value;

        public IMeterViewModel MeterViewModel { get; set; }

        bool _inProgress;
        public bool InProgress
        {
            get => _inProgress;
            set => this.RaiseAndSetIfChanged(ref _inProgress, value);
        }

        bool _isPresent;
        public bool IsPresent
        {
            get => _isPresent;
            set => this.RaiseAndSetIfChanged(ref _isPresent, value);
        }

        ReactiveCommand<Unit, Unit> _uploadOptionsCommand;
        public ReactiveCommand<Unit, Unit> UploadOptionsCommand => _uploadOptionsCommand;


        /// <summary>
        /// ProcessFolder sets this from the file extension or the model name; an unknown model
        /// gives whatever GetMeterTypeFromModel returns.
        /// </summary>
        public MeterType MeterType { get; internal set; }

        public OptionsUploadDetails()
        {
            _uploadOptionsCommand = ReactiveCommand.CreateFromTask(Upload);

            // Each FilePath change, including the move into a Completed folder, updates FileName
            // to the name part only.
            _fileName = this.WhenAnyValue(x => x.FilePath).Select(y => Path.GetFileName(y)).ToProperty(this, x => x.FileName);

            this.WhenActivated(OnActivated);
        }


        private void OnActivated(IDisposable disposable)
        {
        }

        UpdateFileType GetOptionTypeFromMeterType()
        {
            // The options kind per model is 024's table; a model with no options entry gives
            // UpdateFileType.Unknown (0).
            return FileTypes.GetFileType(MeterType, UpdateType.Options);
        }

        private async Task Upload()
        {
            try
            {
                var cs = new CancellationTokenSource();
                var fileType = GetOptionTypeFromMeterType();
                InProgress = true;
                // With no MeterViewModel the await is skipped, but InProgress still goes to true
                // and back to false, and the owning view model's subscription counts that as
                // completion.
                if (MeterViewModel != null)
                {
                    await MeterViewModel.UpdateMeterAsync(FilePath, fileType, cs.Token);
                }
            }
            finally
            {
                InProgress = false;
            }
        }
    }
}
