/*
 * Exposes one Task that callers can await; when it completes is up to each implementer.
 */
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public interface IAsyncInitialization
    {
        Task Initialization { get; }
    }
}
