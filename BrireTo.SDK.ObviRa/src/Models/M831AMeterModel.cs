/*
 * Models an 831A sound level meter on the SLM base model and keeps IsIntEt current from three
 * sources: the connection type at construction, each Connection value seen once the model has been
 * activated, and intet or int_et properties in device JSON. Initialization first waits for the
 * base, then sets the status function to "getPageStatus" and hooks activation. The static factory
 * returns the model only after that sequence finishes. Any other JSON property is passed to the
 * base parser.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace BrireTo.SDK.ObviRa.Models;

public class M831AMeterModel : SlmMeterModelBase, I831AMeterModel
{
    private Task _initialization;
    private CompositeDisposable _disposables;
    private int _activatedCount;
    private bool _isDisposed = false;

    public static Task<I831AMeterModel> FactoryCreateAsync(ILDConnection conn, ILogProvider logProvider)
    {
        M831AMeterModel model = new(conn, logProvider);
        return model.FactoryInitializeAsync();
    }

    private async Task<I831AMeterModel> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    public override Task Initialization => _initialization;

    private async Task InitializeAsync()
    {
        await base.Initialization;
        StatusUpdateFunc = "getPageStatus";

        this.WhenActivated(async d => await OnActivated(d));
    }

    public M831AMeterModel(ILDConnection conn, ILogProvider logProvider) : base(conn, logProvider)
    {
        // This only ever sets the flag to true, so a connection of another type leaves IsIntEt at
        // whatever value it already holds.
        if (conn.ConnectionType == ConnectionType.IntEt)
        {
            IsIntEt = true;
        }

        _disposables = new CompositeDisposable();
        _initialization = InitializeAsync();
    }

    private Task OnActivated(CompositeDisposable d)
    {
        try
        {
            // WhenAnyValue emits the current Connection at once and then each change. The
            // subscription goes into _disposables, not d, so it lasts until this model is disposed
            // rather than ending at deactivation.
            this.WhenAnyValue(x => x.Connection).Subscribe(c =>
            {
                IsIntEt = c.ConnectionType == ConnectionType.IntEt;
            }).DisposeWith(_disposables);

            Disposable.Create(() =>
            {
            }).DisposeWith(d);
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return Task.CompletedTask;
    }
    
    public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
    {
        try
        {
            //ignore start.  LS sends this on the FILels command.  Doesn't have a valid JToken value
            if (JTokenType.Undefined != pair.Value?.Type)
            {
                // Keys are lowercased first, so "IntEt" and "INT_ET" both match.
                switch (pair.Key.ToLower()) // always make these lower
                {
                    case "intet":
                    case "int_et":
                        // Any nonzero integer, such as 1, sets the flag, and 0 clears it. A value
                        // that cannot convert to int throws, and the catch below discards the
                        // error, leaving IsIntEt unchanged.
                        IsIntEt = (int)pair.Value != 0;
                        break;
                    default:
                        await base.ExtractJsonProperty(pair);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }
    }


    #region IDisposable Support

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    /// <summary>
    /// The owned disposables, including the connection subscription, are released only on the first
    /// call with disposing true; base.Dispose runs every time.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        try
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _disposables?.Dispose();
                    _disposables = null;
                }
                IsDisposed = true;
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
    #endregion
}
