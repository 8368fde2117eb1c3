/************************************************************************
** DESCRIPTION: This library file has several smart data, IO, dytpe and structure conversion utilites.
*************************************************************************/

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
   /// <summary>
   /// Bundle layout, written by BundleFileSet and parsed by the two readers: the raw file bytes
   /// back to back, then a manifest. The manifest is "BNDL", an Int32 count, and for each file a
   /// length-prefixed BinaryWriter name, an Int32 offset and an Int32 size. It ends in an 8-byte
   /// tail: the manifest's Int32 start position, then "BNDL".
   /// </summary>
   public class FileBundles
   {
      // The only dependencies for ALL these funcs below ... System.IO Linq and Text

      const int SIZE_OF_TAIL = 8;

      /// <summary>
      /// Appends each existing file starting at the stream's current position, and records offsets
      /// as absolute stream positions. Missing files and files that fail to copy are skipped. It
      /// throws if none were included, otherwise returns true.
      /// </summary>
      public static bool BundleFileSet(string root, Stream output, params string[] fileNames)
      {
         if (output == null || root == null || fileNames == null || fileNames.Length == 0)
         {
            throw new ArgumentException("BundleFileSet does not accept any null parameters, and a list of file names must be provided.");
         }
         if (!output.CanWrite)
         {
            throw new ArgumentException("The stream output must be writeable.");
         }

         bool success = false;

         int start = (int)output.Position;
         List<string> names = new List<string>();
         List<int> offsets = new List<int>();
         List<int> sizes = new List<int>();

         foreach (var name in fileNames)
         {
            string path = name, relative = name;
            // The prefix test ignores case. A name already starting with root is read as given and
            // stored with root and one leading slash removed: root "C:\d" and name "C:\d\a.bin"
            // store "a.bin". Any other name is read from root combined with it and stored
            // unchanged.
            if (!name.ToLower().StartsWith(root.ToLower()))
            {
               path = Path.Combine(root, name);
            }
            else
            {
               relative = path.Substring(root.Length);
               if (relative.StartsWith("/") || relative.StartsWith("\\"))
               {
                  relative = relative.Substring(1);
               }
            }

            if (File.Exists(path))
            {
               try
               {
                  offsets.Add((int)output.Position);
                  var contents = File.ReadAllBytes(path);
                  output.Write(contents, 0, contents.Length);
                  sizes.Add(contents.Length);
                  names.Add(relative);
               }
               catch
               {
                  // A failed copy drops the offset, and the size if it was added, for this file.
                  // This keeps the three lists the same length before output.Position is reset.
                  while (offsets.Count > names.Count)
                     offsets.RemoveAt(names.Count);
                  while (sizes.Count > names.Count)
                     sizes.RemoveAt(names.Count);
                  output.Position = start + offsets.LastOrDefault() + sizes.LastOrDefault();
               }
            }
         }

         if (names.Count == 0)
         {
            throw new ArgumentException("None of the provided files names were able to be included. (" + string.Join(", ", fileNames) + ")");
         }

         try
         {
            // The manifest's start position, written into the tail so readers can find the
            // manifest from the end of the stream.
            start = (int)output.Position;
            var writer = new BinaryWriter(output);
            writer.Write(Encoding.ASCII.GetBytes("BNDL"), 0, 4);
            writer.Write(names.Count); //file count
            for (int i = 0; i < names.Count; i++)
            {
               writer.Write(names[i]);    //file name
               writer.Write(offsets[i]);  //file offset
               writer.Write(sizes[i]);    //file length
            }
            writer.Write(start); //position of this output in terms of the stream
            writer.Write(Encoding.ASCII.GetBytes("BNDL"), 0, 4);

            success = true;
         }
         catch
         {
            success = false;
            // On a manifest write failure the position is set to 0 and the exception is passed on
            // to the caller.
            output.Position = 0;
            throw;
         }

         return success;
      }

      /// <summary>
      /// Reads the 8-byte tail, checks both signatures, and checks that the recorded start lies
      /// inside the stream. It then appends count entries to the caller's lists without clearing
      /// them, so entries read before an exception stay in the lists. Any exception yields false,
      /// and the stream position is restored in every case.
      /// </summary>
      public static bool ReadBundleManifest(Stream bundle, IList<string> names, IList<int> offsets, IList<int> sizes)
      {
         if (bundle == null || names == null || offsets == null || sizes == null)
         {
            throw new ArgumentException("ReadBundleManifest does not accept any null parameters.");
         }
         if (!bundle.CanRead || !bundle.CanSeek)
         {
            throw new ArgumentException("The stream bundle must be seekable and readable.");
         }

         bool success = false;
         int start = (int)bundle.Position;

         try
         {
            // The last 8 bytes are the Int32 manifest start followed by the closing signature.
            bundle.Seek(-SIZE_OF_TAIL, SeekOrigin.End);
            var reader = new BinaryReader(bundle);

            int offset = reader.ReadInt32();
            var sig = Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (sig == "BNDL" && bundle.Length > offset)
            {
               bundle.Seek(offset, SeekOrigin.Begin);
               sig = Encoding.ASCII.GetString(reader.ReadBytes(4));
               // A second "BNDL" at the recorded start confirms the tail pointed at a real
               // manifest.
               success = (sig == "BNDL");
            }
            if (success)
            {
               int count = reader.ReadInt32();
               for (int i = 0; i < count; i++)
               {
                  names.Add(reader.ReadString());
                  offsets.Add(reader.ReadInt32());
                  sizes.Add(reader.ReadInt32());
               }
            }
         }
         catch
         {
            success = false;
         }
         finally
         {
            bundle.Position = start;
         }

         return success;
      }



      /// <summary>
      /// Reads the manifest, then seeks to each absolute offset and appends that file's bytes to
      /// blocks in manifest order, in step with names. It returns false without reading any content
      /// when the manifest check fails.
      /// </summary>
      public static bool UnBundleFileSet(Stream bundle, IList<byte[]> blocks, IList<string> names)
      {
         if (bundle == null || blocks == null || names == null)
         {
            throw new ArgumentException("UnBundleFileSet does not accept any null parameters.");
         }
         if (!bundle.CanRead || !bundle.CanSeek)
         {
            throw new ArgumentException("The stream bundle must be seekable and readable.");
         }

         bool success = false;
         var offsets = new List<int>();
         var sizes = new List<int>();

         if (ReadBundleManifest(bundle, names, offsets, sizes))
         {
            var reader = new BinaryReader(bundle);
            for (int i = 0; i < names.Count; i++)
            {
               //read the content out of the bundle
               bundle.Position = offsets[i];
               blocks.Add(reader.ReadBytes(sizes[i]));
            }
            success = true;
         }

         return success;
      }
   }
}
