/*
 * Holds a host, port and secure flag for an endpoint, built directly or copied from an
 * ILDConnection; equality and hashing use host and port only.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LDConnectionStd.Models
{
   public class EndpointEntry : IEquatable<EndpointEntry>
   {
      public string Host { get; set; }
      public ushort Port { get; set; }
      public bool Secure { get; set; }

      public EndpointEntry(string host, ushort port = SlmConstants.DefaultNonSecurePort, bool secure = false)
      {
         Host = host;
         Port = port;
         Secure = secure;
      }

      public EndpointEntry(ILDConnection conn)
      {
         if (conn is not null)
         {
            Host = conn.Host;
            Port = conn.Port;
            Secure = conn.IsSecure;
         }
      }

      public bool Equals(EndpointEntry? other)
      {
         return (Host == other?.Host) && (Port == (other?.Port ?? 0));
      }

      public override string ToString()
      {
         // The port is shown only when it differs from the default non-secure port, e.g. "host"
         // versus "host:9000".
         return Host + (Port != BrireTo.SDK.LorvaDex.Core.SlmConstants.DefaultNonSecurePort ? $":{Port}" : "");
      }

      public override int GetHashCode()
      {
         // Hashes the same host:port text that Equals compares, so entries differing only in
         // Secure share a hash and count as equal.
         return ($"{Host}:{Port}").GetHashCode();
      }
   }
}
