/*
 * Replaces the lazily created RegistryAccess.Instance with the given manager through the
 * property's internal setter.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class RegistryAccessHelper
    {
        public static void SetPersistenceManager(IPersistenceManager mgr)
        {
            RegistryAccess.Instance = mgr;
        }
    }
}
