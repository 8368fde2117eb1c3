/*
 * Contract with a single Get method returning a base URL string.
 */
namespace DrariTec.Utilities
{
    public interface IBaseURL
    {
        string Get();
    }
}
