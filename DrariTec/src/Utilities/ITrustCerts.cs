/*
 * Contract with one operation, ClearCerts, for clearing certificates.
 */
using CommunityToolkit.Mvvm.DependencyInjection;

namespace DrariTec.Utilities
{
    public interface ITrustCerts
    {
        void ClearCerts();
    }
}
