/*
 * Bundles the seven services passed to the constructor, plus a date-time provider of its own, into
 * one object so they can be handed on together. Each property is fixed once the object is built,
 * and no argument is checked for null.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDConnectionStd.Services
{
    /// <summary>
    /// The shared services handed on as one dependency.
    /// </summary>
    public class CommonUtilities : ICommonUtilities
    {
        public CommonUtilities(ILdEnvironment environment, ILogProvider logProvider, IDataStoreProvider dataStoreProvider,
            IAsyncConditional asyncConditional, IDispatcherHelper dispatcherHelper, IPersistenceManager options,
            IPlatformUtilities platformUtilities)
        {
            Environment = environment;
            LogProvider = logProvider;
            DataStoreProvider = dataStoreProvider;
            AsyncConditional = asyncConditional;
            DispatcherHelper = dispatcherHelper;
            Options = options;
            PlatformUtilities = platformUtilities;
        }

        public ILdEnvironment Environment { get; }
        public ILogProvider LogProvider { get; }
        public IDataStoreProvider DataStoreProvider { get; }
        public IAsyncConditional AsyncConditional { get; }
        public IDispatcherHelper DispatcherHelper { get; }
        public IPersistenceManager Options { get; }
        public IPlatformUtilities PlatformUtilities { get; }
        /// <summary>
        /// This is the only member that is not injected: every instance creates its own
        /// SystemDateTimeProvider, so it cannot be swapped through the constructor.
        /// </summary>
        public IDateTimeProvider DateTimeProvider { get; } = new SystemDateTimeProvider();
    }
}
