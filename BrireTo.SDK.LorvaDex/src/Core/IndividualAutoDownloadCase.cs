/*
 * Extends a meter selection item with automatic-download settings copied from a known meter entry.
 * Equality depends on Id alone, so two instances for the same meter compare equal through Equals,
 * IEquatable and the == and != operators.
 */
using System;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class IndividualAutoDownloadCase : MeterSelectionItem,
        IEquatable<IndividualAutoDownloadCase>
    {
	    public IndividualAutoDownloadCase() { }

	    public IndividualAutoDownloadCase(KnownMeterEntry entry)
		    : base(entry)
	    {
            Id = entry.Id;
		    DownloadFileTrigger = entry.AutoDownload;
		    DeleteStaleFiles = entry.DeleteStaleFiles;
	    }

        public override bool Equals(object other)
        {
		    var retVal = false;
		    if (other is IndividualAutoDownloadCase entry)
		    {
			    retVal = Id == entry.Id;
		    }
  
		    return retVal;
	    }

        public bool Equals(IndividualAutoDownloadCase other)
        {
		    return Equals((object) other);
	    }

	    public override int GetHashCode()
	    {
		    return base.GetHashCode();
	    }

	    public static bool operator ==(IndividualAutoDownloadCase a, IndividualAutoDownloadCase b)
	    {
            // The reference check makes two nulls equal. Otherwise, a null left side yields false
            // through the null-conditional, and a null right side fails the type test in Equals.
            return (ReferenceEquals(a, b) || a?.Equals(b) == true);
	    }

	    public static bool operator !=(IndividualAutoDownloadCase a, IndividualAutoDownloadCase b)
	    {
		    return !(a == b);
	    }

	    public DownloadEvent DownloadFileTrigger { get; set; } = DownloadEvent.ManualOnly;

	    public bool DeleteStaleFiles { get; set; }
    }
}
