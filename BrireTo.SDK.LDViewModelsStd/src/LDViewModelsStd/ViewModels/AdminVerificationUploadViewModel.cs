/*
 * Backs a modal dialog in which the user picks a local file to be placed in a server folder for
 * admin verification. The properties form a reactive chain: FilePath gives FileName, and FileName
 * is copied into UploadName once the view is activated. UploadFolder plus UploadName give
 * UploadPath, and UploadPath plus the base URL give the Notice text. The Okay command is enabled
 * only while FilePath names an existing file. Okay sets Result to true and Cancel sets it to
 * false.
 */
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using ReactiveUI;
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public class AdminVerificationUploadViewModel : ReactiveObservableBase, ICustomDialogViewModel
    {
        #region Fields

        private bool? _result;
        private string _filePath;
        private ObservableAsPropertyHelper<string> _fileNameOAPH;
        private ObservableAsPropertyHelper<string> _uploadPathOAPH;
        /// <summary>
        /// The default folder ends with a slash because UploadPath is plain concatenation; with the
        /// name "a.txt" it becomes "/.well-known/pki-validation/a.txt".
        /// </summary>
        private string _uploadFolder = "/.well-known/pki-validation/"; 
        private string _uploadName;
        private ObservableAsPropertyHelper<string> _noticeOAPH;

        #endregion

        #region Constructor

        /// <summary>
        /// baseUrl is kept only by the Notice pipeline and is passed to the format string ahead of
        /// the upload path.
        /// </summary>
        public AdminVerificationUploadViewModel(string baseUrl)
        {
            // Path.GetFileName drops the directory, so "C:\docs\token.txt" gives "token.txt"; a
            // null path gives null.
            _fileNameOAPH = this.WhenAnyValue(x => x.FilePath).Select(v => Path.GetFileName(v)).ToProperty(this, x => x.FileName);

            // The second lambda argument is the element index and goes unused; backslashes become
            // slashes, so the folder "\certs\" with the name "k.txt" gives "/certs/k.txt", and a
            // null name leaves just the folder.
            _uploadPathOAPH = this.WhenAnyValue(x => x.UploadFolder, x => x.UploadName).Select((n, p) => (n.Item1 + n.Item2).Replace('\\', '/')).ToProperty(this, x => x.UploadPath);

            // Notice stays empty until UploadPath has text; after that, the resource format is
            // filled with baseUrl and the path.
            _noticeOAPH = this.WhenAnyValue(x => x.UploadPath).Select(p => !string.IsNullOrEmpty(p) ? String.Format(Resources.GIDS_ADMIN_VERIFICATION_NOTICE_FORM, baseUrl, @p) : "").ToProperty(this, x => x.Notice);

            // File.Exists is false for null or empty input, and it is re-evaluated only when
            // FilePath changes.
            CanAccept = this.WhenAnyValue(x => x.FilePath).Select(v => File.Exists(v));

            SelectFileCommand = ReactiveCommand.CreateFromTask(SelectFileHandler);
            OkayCommand = ReactiveCommand.Create(OkayHandler, CanAccept);
            CancelCommand = ReactiveCommand.Create(CancelHandler);

            // The FileName-to-UploadName link exists only after activation, so UploadName does not
            // follow FileName before that point.
            this.WhenActivated(OnActivated);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Result is null while the dialog is open; Okay sets it to true and Cancel sets it to
        /// false.
        /// </summary>
        public bool? Result
        {
            get => _result;
            set => this.RaiseAndSetIfChanged(ref _result, value);
        }

        public string FilePath
        {
            get => _filePath;
            set => this.RaiseAndSetIfChanged(ref _filePath, value);
        }

        public string FileName
        {
            get => _fileNameOAPH.Value;
        }

        public string UploadPath
        {
            get => _uploadPathOAPH.Value;
        }

        public string UploadFolder
        {
            get => _uploadFolder;
            set => this.RaiseAndSetIfChanged(ref _uploadFolder, value);
        }

        public string UploadName
        {
            get => _uploadName; 
            set => this.RaiseAndSetIfChanged(ref _uploadName, value); 
        }

        #endregion

        #region Commands

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SelectFileCommand { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OkayCommand { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

        #endregion

        #region Observables

        public IObservable<bool> CanAccept { get; }

        #endregion

        public string Notice
        {
            get => _noticeOAPH.Value;
        }

        public bool IsModal { get; set; } = true;

        private async Task SelectFileHandler()
        {
            string FilterTxt = Resources.GIDS_FILE_FILTER_TXT_ALL;
            string DefaultExtension = ".txt";
            string initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            var ofvm = new OpenFileDialogViewModel()
            {
                InitialDirectory = initialDir,
                DefaultExt = DefaultExtension,
                Filter = FilterTxt,
                OpenFile = true,
                Multiselect = false
            };

            await DialogService.InvokeFile(ofvm);

            try
            {
                // GetValueOrDefault treats a null dialog result as false, so a cancelled picker
                // leaves FilePath unchanged.
                if (ofvm.Result.GetValueOrDefault())
                {
                    this.FilePath = ofvm.FilePath;
                }
            }
            catch
            {
            }
        }
        
        private void OnActivated(CompositeDisposable disposable)
        {
            // Every new FileName overwrites UploadName, so a hand-edited name is replaced when
            // another file is picked.
            this.WhenAnyValue(x => x.FileName).Subscribe(v => { UploadName = v; })
                .DisposeWith(disposable);

            _fileNameOAPH
                .DisposeWith(disposable);
        }
        private void CancelHandler()
        {
            Result = false;
        }
        /// <summary>
        /// This runs only through OkayCommand, which CanAccept enables only while the chosen file
        /// exists.
        /// </summary>
        private void OkayHandler()
        {
            Result = true;
        }
    }
}
