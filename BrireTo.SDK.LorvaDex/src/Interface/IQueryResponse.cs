/*
 * Reports a query's outcome as a success flag, an LDError and an error message.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Core;

    public interface IQueryResponse
    {
        public bool Success { get; set; }
        public LDError Error { get; set; }
        public string ErrorMsg { get; set; }
    }
}
