/*
 * Event handler that returns a Task, so a raiser can await each handler.
 */
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public delegate Task AsyncEventHandler<ArgType>(object sender, ArgType args);
}
