/*
 * Extension helpers: one writes an ISendable's bytes to a BinaryWriter, the other builds a label
 * from the last dotted part of an object's string form plus the calling member's name.
 */
using SolreTix.Bluetooth;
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

        public static string GetCurrentMethodName(this object memberOf, [CallerMemberName]string name = default(string))
        {
            // For an object whose ToString gives "A.B.Node", a call made from Send returns
            // "Node.Send".
            return memberOf.ToString().Split('.').Last() + "." + name;
        }
    }
}
