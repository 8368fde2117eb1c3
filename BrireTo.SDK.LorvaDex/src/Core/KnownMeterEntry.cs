/*
 * Holds one remembered meter: model, serial, nickname, connection host, port and secure flag,
 * project, flags, last-seen time, sort place and download settings. Newtonsoft.Json skips
 * DisplayName and ComPortNumber. Identity depends on FixedSite: fixed-site entries match by host
 * and port, and others match by serial and model, also needing the same Id when the serial is
 * empty. The operators, Equals(object) and KnownMeterEntryComparer all route to
 * Equals(KnownMeterEntry). ToString, and with it DisplayName, prefers the nickname, then model
 * plus serial, then host.
 */
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.CompilerServices;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Equals goes through the == operator and so follows KnownMeterEntry.Equals. GetHashCode
    /// returns 0 for every entry, so hash lookups with this comparer decide by Equals alone.
    /// </summary>
    public class KnownMeterEntryComparer : IEqualityComparer<KnownMeterEntry>
    {
        public bool Equals(KnownMeterEntry x, KnownMeterEntry y)
        {
            return (x == y);
        }

        public int GetHashCode(KnownMeterEntry obj)
        {
            return 0;
        }
    }

    public class KnownMeterEntry : IHasId, IEquatable<KnownMeterEntry>
    {
        public int Id
        {
            get; set;
        }
        public string Nickname { get; set; }
        public MeterType Type { get; set; }
        public string SerialNumber { get; set; }
        public string ActiveHost { get; set; }
        public ushort ActivePort { get; set; }
        public bool? ActiveSecure { get; set; }
        public int ProjectId { get; set; }
        public bool Hidden { get; set; }
        public long LastSeen { get; set; }
        public bool FixedSite { get; set; }
        /// <summary>
        /// Place of the meter in the device panel's order (lower first).
        /// </summary>
        public int SortPriority { get; set; }
        public DownloadEvent AutoDownload { get; set; }
        public bool DeleteStaleFiles { get; set; }
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                return this.ToString();
            }
        }
        [JsonIgnore]
        public int ComPortNumber { get; set; }

        public void UpdateLastSeen()
        {
            // Stores whole seconds since SlmConstants.Epoch, cast through int before widening to
            // long.
            LastSeen = (int)(DateTime.Now - SlmConstants.Epoch).TotalSeconds;
        }

        public bool IsUnresolved()
        {
            // True only when neither the model nor the serial is known yet.
            return Type == MeterType.Unknown && string.IsNullOrEmpty(SerialNumber);
        }

        public override string ToString()
        {
            // A nickname of only spaces passes the IsNullOrEmpty test but then fails
            // IsNullOrWhiteSpace, so the host is shown. The model-plus-serial text falls to the
            // host only when both parts are empty or whitespace.
            var nickOrHost = string.IsNullOrEmpty(Nickname) ? TaldeFen.GetModelFromMeterType(Type) + " " + SerialNumber : Nickname;
            if (string.IsNullOrWhiteSpace(nickOrHost))
                nickOrHost = this.ActiveHost;

            return nickOrHost;
        }

        public static bool operator ==(KnownMeterEntry obj1, KnownMeterEntry obj2)
        {
            // This reference check runs first, so two null entries compare equal.
            if (ReferenceEquals(obj1, obj2))
                return true;

            if (ReferenceEquals(obj1, null))
                return false;

            if (ReferenceEquals(obj2, null))
                return false;

            return obj1.Equals(obj2);
        }

        public static bool operator !=(KnownMeterEntry obj1, KnownMeterEntry obj2)
        {
            return !(obj1 == obj2);
        }

        public bool Equals(KnownMeterEntry other)
        {
            var ret = false;

            // This uses the overloaded ==, which settles null by reference checks before calling
            // Equals, so the check does not recurse.
            if (other == null)
            {
                ret = false;
            }
            else if (ReferenceEquals(this, other))
            {
                ret = true;
            }
            else if (other.FixedSite && this.FixedSite)
            {
                ret = other.ActiveHost == this.ActiveHost && other.ActivePort == this.ActivePort;
            }
            else if ((!other.FixedSite && !this.FixedSite))
            {
                // When the serial is empty, the Ids must also match, so two unidentified entries
                // of the same model with Ids 3 and 4 stay distinct.
                ret = other.SerialNumber == SerialNumber && other.Type == Type
                && (!string.IsNullOrEmpty(other.SerialNumber) || other.Id == Id);
            }

            // An entry with FixedSite set never equals one without it, whatever the other fields
            // hold, because neither branch above applies and ret stays false.
            return ret;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as KnownMeterEntry);
        }

        public override int GetHashCode()
        {
            int hashCode = 2108858624;
            hashCode = hashCode + Id.GetHashCode();
            return hashCode;
        }
    }
}
