/*
 * Diagnostic helpers for debug builds. Every method except Alert carries Conditional("DEBUG"), so
 * calls to them, including evaluation of their arguments, are removed from builds without that
 * symbol. WriteLine builds a one-line record holding the time, caller file, method, line and
 * thread id. DumpArray walks a byte array sixteen bytes at a time, building hex and
 * printable-ASCII renderings of each row.
 */
using System.Diagnostics;
using System.Text;
using System.Runtime.CompilerServices;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class LdDebug
    {
        public static Func<string, string, string, Task>? AlertHandler { get; set; }
        /// <summary>
        /// Not conditional, so it runs in every build; it returns an already completed task.
        /// </summary>
        public static Task Alert(string line1Hdr, string line1Data, string line2Hdr = "", string line2Data = "")
        {
            return Task.CompletedTask;
        }

        [Conditional("DEBUG")]
        public static void WriteLineIf(bool condition, string message,
            [CallerMemberName] string callerMethodName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
        }
        [Conditional("DEBUG")]
        public static void WriteLine(string message,
            [CallerMemberName] string callerMethodName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            // Counts leading '\n' characters while skipping '\r', so they can be moved in front of
            // the prefix. For example, "\r\n\nHi" counts 2, the message becomes "Hi", and the
            // record starts with two newlines.
            var leadingNewlines = 0;
            foreach (var ch in message)
            {
                if (ch == '\n') leadingNewlines++;
                else if (ch == '\r') continue;
                else break;
            }
            message = message.Replace("\r", "").Substring(leadingNewlines);
            // Only a backslash counts as a separator, so a path using forward slashes is kept
            // whole, as is one ending in a backslash.
            int lastSlashIndex = callerFilePath.LastIndexOf('\\');
            string fileNameToLog = lastSlashIndex >= 0 && lastSlashIndex + 1 < callerFilePath.Length
                ? callerFilePath.Substring(lastSlashIndex + 1) : callerFilePath;
            var printMessage = new string('\n', leadingNewlines)
                + $"DEBUG: " +
                $"{DateTime.Now:H:mm:ss.ff}; " +
                $"{fileNameToLog}; " +
                $"{callerMethodName}(); " +
                $"Line {callerLineNumber}; " +
                $"ThrdId: {Environment.CurrentManagedThreadId}; " +
                $"Msg: {message}";
        }

        [Conditional("DEBUG")]
        public static void LogCallerFull()
        {
            // Frame 0 is LogCallerFull itself, so frame 1 is its caller.
            var callerMethod = new StackTrace().GetFrame(1).GetMethod();
        }

        [Conditional("DEBUG")]
        public static void DumpArray(byte[] data, string label = "")
        {
            // The last row may be shorter: 20 bytes give rows of 16 and 4. Index still advances by
            // 16, which ends the loop.
            int bytesPerLine = 16; // Number of bytes per line
            int index = 0;

            // Loop through the array in chunks
            while (index < data.Length)
            {
                // Extract a subarray of up to 'bytesPerLine' elements
                int length = Math.Min(bytesPerLine, data.Length - index);
                byte[] subArray = new byte[length];
                Array.Copy(data, index, subArray, 0, length);

                // Convert the values in the subarray to hex and concatenate them into a single string
                StringBuilder hexString = new StringBuilder();
                foreach (byte value in subArray)
                {
                    hexString.AppendFormat("{0:X2} ", value); // Format as two-digit hex
                }

                // Convert the values in the subarray to ASCII and concatenate them into a single string
                StringBuilder asciiString = new StringBuilder();
                foreach (byte value in subArray)
                {
                    asciiString.Append(value < 32 || value > 126 ? '.' : (char)value); // Non-printable ASCII are shown as '.'
                }

                index += bytesPerLine;
            }
        }
    }
}
