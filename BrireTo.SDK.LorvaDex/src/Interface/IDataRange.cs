/*
 * A read-only, disposable table of doubles, indexed by row and then column.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IDataRange : IDisposable
{
    double this[int row, int column] { get; }
}
