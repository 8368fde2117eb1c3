using System.Threading;

namespace BrireTo.SDK.LorvaDex.Utilities;

public static class Doze
{
    /// <summary>
    /// Waits a short while on the calling thread (callers use it to let the screen catch up).
    /// </summary>
    public static void Delay(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }
}
