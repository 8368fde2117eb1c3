/*
 * Returns a mutex. On Windows it is a named, system-wide mutex whose created flag reports whether
 * it was new. Elsewhere it is an unnamed, process-local mutex: the name is ignored and created is
 * always true.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LDMutexFactory
    {
        public static System.Threading.Mutex GetMutex(bool initiallyOwned, string name, out bool created)
        {
            System.Threading.Mutex ret = null;
            bool ncreated;
            if(OSHelpers.IsWindows())
            {
                ret = new System.Threading.Mutex(initiallyOwned, name, out ncreated);
                created = ncreated;
            }
            else
            {
                ret = new System.Threading.Mutex(initiallyOwned);
                created = true;
            }
            return ret;
        }
    }
}
