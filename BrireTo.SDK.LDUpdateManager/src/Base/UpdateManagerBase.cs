using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.LDUpdateManager.Base;

[SuppressMessage("ReSharper", "BadControlBracesIndent")]
public abstract class UpdateManagerBase : ReactiveObservableBase, IUpdateManager
{
    private Task _initialization;
    private bool _isDisposed = false;

    private CompositeDisposable _disposables;

    public abstract event EventHandler<ProgressEventArgs> UpdateProgress;

    public JObject ExtendedInfoJson { get; set; }

    /// <summary>
    /// Gets or 
    /// [show debug info]
    /// </summary>
    /// <value>
    /// The show debug.
    /// </value>
    public bool ShowDebug { get; set; }

    /// <summary>
    /// Gets or sets
    /// [class and key]
    /// </summary>
    /// <value>
    /// The class and key.
    /// </value>
    public string ClassAndKey { get; set; }

    /// <summary>
    /// Updates the asynchronous.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="updateType">The update type: See <see cref="UpdateFileType"/></param>
    /// <param name="model">The model.</param>
    /// <returns>Task&lt;JsonResponse&gt;.</returns>
    public abstract Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType updateType, IMeterModel model);

    /// <summary>
    /// A helper method to allow the use of a Connection String rather than an open connection with a meter.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="updateType">The update type: See <see cref="UpdateFileType"/></param>
    /// <param name="connString">The conn string.</param>
    /// <returns>Task&lt;JsonResponse&gt;.</returns>
    public abstract Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType updateType, string connString);

    /// <summary>
    /// Virtual so a derived class can report its own disposal state, and observable so bindings can
    /// react when it changes.
    /// </summary>
    public virtual bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    /// <summary>
    /// Gets the initialization.
    /// </summary>
    /// <value>
    /// The initialization.
    /// </value>
    public virtual Task Initialization => _initialization;

    /// <summary>
    /// Initializes the asynchronous.
    /// </summary>
    /// <returns>Task.</returns>
    private Task InitializeAsync()
    {
        // Defaults are set here rather than in field initializers so that they are part of the
        // Initialization task.
        ShowDebug = false;
        ClassAndKey = string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateManagerBase"/> class.
    /// </summary>
    protected UpdateManagerBase()
    {
        _disposables = [];
        // The work completes synchronously, so Initialization is already finished when the
        // constructor returns.
        _initialization = InitializeAsync();
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    [SuppressMessage("ReSharper", "BadControlBracesIndent")]
    protected override void Dispose(bool disposing)
    {
        try
        {
            // Guards against a second call, so owned resources are released only once however
            // often Dispose runs.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Managed resources are released only when called from Dispose, not from a
                    // finalizer, where they may already be gone.
                    _disposables?.Dispose();
                    // Clearing the reference lets a later call see nothing left to release.
                    _disposables = null;
                }

                // Goes through the property rather than the field so a change notification is
                // raised when disposal completes.
                IsDisposed = true;
            }
        }
        finally
        {
            // The base class is disposed even if releasing this class's own resources throws, so
            // its cleanup is never skipped.
            base.Dispose(disposing);
        }
    }
}
