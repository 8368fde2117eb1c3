/*
 * Extension helpers: one writes a sendable's serialized bytes to a BinaryWriter, and the other
 * builds a "Class.Method" label for the calling member.
 */
using SolreTix.Bluetooth;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SolreTix
{
    public static class BLEExtension
    {
        public static void WriteSendable(this BinaryWriter bw, ISendable sendable)
        {
            bw.Write(sendable.ToByteArray());
        }


        public static string GetCurrentMethodName(this object memberOf, [CallerMemberName] string name = "")
        {
            string cnam = memberOf.ToString();
            // Keeps only the text after the last dot, so an object whose ToString is
            // "SolreTix.Bluetooth.BleNodeWin7", called from Send, gives "BleNodeWin7.Send".
            string classname = cnam.Split('.').Last() + "." + name;

            return classname;
        }
    }
}
