using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Extension;

public static class ConnectionExtensions
{
    /// <summary>
    /// Sends the whole buffer in one request. The path is URL-encoded so separators and spaces
    /// survive the query string.
    /// </summary>
    public static async Task<JObject> Upload(this ILDConnection conn, string path, byte[] buffer)
    {
        var query = "/sdk?func=uploadadminfile&path=" + System.Web.HttpUtility.UrlEncode(path);
        return (await conn.GetJsonAsync(query, buffer)).Json as JObject;
    }

    /// <summary>
    /// Chunked upload. The start stage returns blockSize, key and an optional streams count. Blocks
    /// are read from the source's current position onward and sent concurrently, then the session
    /// is closed.
    /// </summary>
    public static Task<JObject> Upload(
        this ILDConnection conn,
        VerbatimTransferFileType type,
        string remoteName,
        Stream source)
        => Task.Run(async () =>
        {
            JObject result = new();
            long length = source.Length - source.Position;
            long startPos = source.Position;

            var query = $"/v2/sdk?func=upload&stage=start&filename={Uri.EscapeDataString(remoteName)}&type={(int)type}&fileSize={length}";

            using (var resp = await conn.GetJsonAsync(query))
            {
                if (resp?.Success == true && resp.Json is JObject joStart && joStart.ContainsKey("blockSize"))
                {
                    int blockSize = (int)joStart["blockSize"];
                    // Without "streams" there is one pooled buffer, so only one block is in flight
                    // at a time.
                    int streamCount = (int?)joStart["streams"] ?? 1;
                    int blockCount = (int)(length / blockSize);
                    int key = (int)joStart["key"];

                    // Rounds up so a final partial block is sent. For example, 10,000 bytes with
                    // blockSize 4,096 gives 2 full blocks and one of 1,808 bytes, 3 in all.
                    if (length % blockSize != 0) blockCount++;

                    // The pool size caps concurrent sends at streamCount. A buffer returns to the
                    // pool only after its block send completes.
                    ConcurrentQueue<byte[]> buffers = new();
                    for (int i = 0; i < streamCount; i++)
                    {
                        buffers.Enqueue(new byte[blockSize]);
                    }

                    var tcs = new TaskCompletionSource<bool>();
                    int blockIndex = 0;
                    int doneCount = 0;
                    bool failed = false;

                    while (blockIndex < blockCount)
                    {
                        if (buffers.IsEmpty)
                        {   // wait for a buffer to be available to read
                            await Task.Delay(10);
                            continue;
                        }

                        if (!buffers.TryDequeue(out var buffer))
                        {   // if buffer is not available then continue
                            continue;
                        }

                        // Offsets are relative to the position at entry, so bytes before it are
                        // not uploaded.
                        source.Seek(startPos + (long)blockIndex * blockSize, SeekOrigin.Begin);
                        int read = source.Read(buffer, 0, buffer.Length);
                        
                        if (read > 0)
                        {
                            // A short last block is copied to an exact-length array. Full blocks
                            // send the pooled buffer itself, which is why it cannot be refilled
                            // until its send completes.
                            var buffTemp = read < buffer.Length ? buffer.Take(read).ToArray() : buffer;
                            // Local copy so each send keeps its own block number while blockIndex
                            // keeps advancing.
                            int tempBlockIndex = blockIndex;

                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    var sendQuery = $"/v2/sdk?func=upload&stage=send&key={key}&blockNum={tempBlockIndex}&__length__={buffTemp.Length}";
                                    using (var resp = await conn.GetJsonAsync(sendQuery, buffTemp))
                                    {
                                        // a failure response leaves the block (aka chunk) unsent
                                        if (resp?.Success != true ||
                                            (resp.Json is JObject jRes && (bool?)jRes["Success"] == false))
                                        {
                                            failed = true;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    failed = true;
                                }
                                finally
                                {
                                    // put buffer back in the queue
                                    buffers.Enqueue(buffer);

                                    // set completion once every block has finished
                                    if (Interlocked.Increment(ref doneCount) >= blockCount)
                                    {
                                        tcs.TrySetResult(!failed);
                                    }
                                }

                            });

                            blockIndex++;
                        }
                    }

                    // wait for all block sends to complete
                    bool allSent = await tcs.Task;

                    // close the session
                    query = $"/v2/sdk?func=upload&stage=close&key={key}";
                    // The close response is disposed unread.
                    using (await conn.GetJsonAsync(query)) { }
                    if (!allSent) result["Result"] = "Failed";
                }
                else if (resp?.Success != true)
                {
                    // A failed start response or block send sets "Failed". A successful start without
                    // blockSize returns an empty object.
                    result["Result"] = "Failed";
                }
            }

            return result;
        });
}
