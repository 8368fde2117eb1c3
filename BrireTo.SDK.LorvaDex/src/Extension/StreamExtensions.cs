using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Extension;

public static class StreamExtensions
{
    /// <summary>
    ///     Copies a fixed number of bytes from one stream to another. Assumes that both streams are positioned
    ///     to start copying at the position they need to start. If source runs out of bytes before the count has
    ///     been reached, copying stops and returns how many bytes were copied. Same if the dest stream is or becomes
    ///     full.
    /// </summary>
    /// <param name="source">the stream holding the data to copy, starting at the current position</param>
    /// <param name="dest">the stream the data is copied to, starting at the current position</param>
    /// <param name="count">the number of bytes to copy</param>
    /// <returns>the number of bytes copied</returns>
    /// <remarks>
    ///     This method of copying bytes is described to be slower than a more efficient method, copying a repeating
    ///     chunk of data. That may be true, but this method has been tested over a range of sizes and approaches. Using
    ///     binary readers and writerse is much faster, and a 1 meg buffer is about as fast a bulk copying; and it has the
    ///     advantage that the bytes copied counter is accurate every time.
    /// </remarks>
    public static int CopyBytesTo(this Stream source, Stream dest, int count)
    {
        var copiedBytes = 0;
        int bytesRead;

        if (count > 0 && source.CanRead && dest.CanWrite)
        {
            var reader = new BinaryReader(source);
            var writer = new BinaryWriter(dest);
            var array = new byte[81920]; // maximum recommendation for Microsoft for byte[] objects

            bytesRead = -1; // so that we loop at least once

            try
            {
                for (; copiedBytes < count && source.CanRead && dest.CanWrite && bytesRead != 0; copiedBytes += bytesRead)
                {
                    bytesRead = reader.Read(array, 0, Math.Min(array.Length, count - copiedBytes));
                    writer.Write(array, 0, bytesRead);
                }
            }
            catch (Exception _) // no reason to throw exceptions here, we return the number of bytes copied so far
            {
                // ignored
            }
        }
        return copiedBytes;
    }

    /// <summary>
    ///     Reads the specified number of bytes from a stream and returns them in an array.
    /// </summary>
    /// <param name="source">the stream from which to read the bytes</param>
    /// <param name="length">the number of bytes to read</param>
    /// <returns>the bytes read in an array, of the length requested</returns>
    public static byte[] ReadBytes(this Stream source, int length)
    {
        var bytes = new byte[length];
        source.ReadAtLeast(bytes, bytes.Length, false);
        return bytes;
    }

    /// <summary>
    ///     Reads a LD structure from the specified stream based on the generic structure type.
    /// </summary>
    /// <param name="source">the stream from which to read the structure</param>
    /// <typeparam name="T">the LD structure type to read from the stream</typeparam>
    /// <returns>the structure read from the stream</returns>
    public static T ReadStruct<T>(this Stream source) where T : struct, ISupportByteArrayConversion
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var count = source.ReadAtLeast(bytes, bytes.Length, false);
        return TaldeFen.ByteArrayToStruct<T>(bytes);
    }

    public static (int, int, T) ReadStructWithSizes<T>(this Stream source) where T : struct, ISupportByteArrayConversion
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var count = source.ReadAtLeast(bytes, bytes.Length, false);
        return (bytes.Length, count, TaldeFen.ByteArrayToStruct<T>(bytes));
    }

    /// <summary>
    ///     Writes all bytes to the output stream that are required to create a corresponding structure in the calling context.
    /// </summary>
    /// <param name="source">the stream to be used to output the specified structure as a series of bytes</param>
    /// <param name="item">the structure to output to the stream</param>
    /// <typeparam name="T">the structure type whose instance is to be written as bytes to the provided stream</typeparam>
    /// <returns>the number of bytes emitted to the stream</returns>
    public static int WriteStruct<T>(this Stream source, T item) where T : struct, ISupportByteArrayConversion
    {
        var bytes = TaldeFen.StructToByteArray(item);
        source.Write(bytes, 0, bytes.Length);
        return bytes.Length;
    }

    [Obsolete]
    public static T BinaryDeserialize<T>(this Stream source)
    {
        var result = default(T);
        try
        {
            using(source)
            {
                result = System.Text.Json.JsonSerializer.Deserialize<T>(source);
                source.Close();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message + e.StackTrace);
        }
        return result;
    }

    [Obsolete]
    public static bool BinarySerialize<T>(this Stream dest, T obj)
    {
        bool success = false;
        
        try
        {
            if (obj != null)
            {
                using(dest)
                {
                    System.Text.Json.JsonSerializer.Serialize(dest, obj);
                    success = true;
                    dest.Close();
                }
            }

        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message + ex.StackTrace);
        }

        return success;

    }

    public static T XmlDeserialize<T>(this Stream source)
    {
        var result = default(T);
        TextReader reader = null;
        try
        {
            var serializer = new XmlSerializer(typeof(T));
            if (serializer != null) 
            {
                var streamReader = new StreamReader(source);
                reader = streamReader;
                using (streamReader)
                {
                    result = (T)serializer.Deserialize(reader);
                }
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }
        finally
        {
            reader?.Close();
        }
        return result;
    }

    public static bool XmlSerialize<T>(this Stream source, T obj)
    {
        bool success = false;
        TextWriter writer = null;
        try
        {
            var serializer = new XmlSerializer(typeof(T));
            if (serializer != null)
            {
                var streamWriter = new StreamWriter(source);
                writer = streamWriter;
                using (streamWriter)
                {
                    serializer.Serialize(writer, obj);
                    success = true;
                }
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }
        finally
        {
            writer?.Close();
        }

        return success;
    }
}
