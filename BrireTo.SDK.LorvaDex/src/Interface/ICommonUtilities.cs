/*
 * Bundles the shared services behind get-only properties: environment, logging, data stores, async
 * waiting, dispatcher, persisted options, platform helpers and clock.
 */
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ICommonUtilities
{
    ILdEnvironment Environment { get; }

    ILogProvider LogProvider { get; }

    IDataStoreProvider DataStoreProvider { get; }

    IAsyncConditional AsyncConditional { get; }

    IDispatcherHelper DispatcherHelper { get; }

    IPersistenceManager Options { get; }

    IPlatformUtilities PlatformUtilities { get; }

    IDateTimeProvider DateTimeProvider { get; }
}
