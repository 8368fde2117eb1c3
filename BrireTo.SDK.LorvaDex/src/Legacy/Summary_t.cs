using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Pack = 1 together with every nu padding field fixes each value at its device offset; keep
    /// the fields in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Summary_t : BrireTo.SDK.LorvaDex.Interface.ISupportByteArrayConversion
    {
	    /// <summary>
	    /// The nu fields are private and unused, but each one still takes two bytes in the record.
	    /// </summary>
	    Int16    nu0;

	    // round trip present in this: packet is dumped from history state.
	    // after we return, we do the MAXPERFREQ read of step[] to load new data
	    // SimpleClass calls us with the org of dec flag.  We emit a Summary
	    // then we bail early instead of updating step[].  This allows our
	    // caller to be the party who arranges for the operation.
	    // this data goes to HI -> computer.  dont mix up with HGET_RESPONSE.
	    // the data received by HI comes from computer via HAPILIB not via serial
	    public Int16	TimeHistoryIndex;

	    // stats flags.  bit0 = th wraparound, bit1 = STAT support, bit2 = remote
	    public Int16	NumberofWraps;

	    Int16    nu1;
	    Int16    nu2;

	    public Int16    Year;
	    public Int16    Month;
	    public Int16    Day;
	    public Int16	Hour;
	    public Int16    Minute;
	    public Int16    Second;
	    Int16    nu3;
	    Int16    nu4;
	    Int16    nu5;
	    Int16    nu6;
	    Int16    nu7;
	    Int16    nu8;
	    Int16    nu9;
	    Int16    nu10;
	    Int16    nu11;
	    Int16    nu12;

	    /// <summary>
	    /// Each axis block holds Amin and Amax, eight reserved shorts, Amp and Aeq, then twelve
	    /// reserved shorts.
	    /// </summary>
	    public Int16	AminXaxis;
	    public Int16	AmaxXaxis;
	    Int16    nu13;
	    Int16    nu14;
	    Int16    nu15;
	    Int16    nu16;
	    Int16    nu17;
	    Int16    nu18;
	    Int16    nu19;
	    Int16    nu20;
	    public Int16	AmpXaxis;
	    public Int16    AeqXaxis;
	    Int16    nu21;
	    Int16    nu22;
	    Int16    nu23;
	    Int16    nu24;
	    Int16    nu25;
	    Int16    nu26;
	    Int16    nu27;
	    Int16    nu28;
	    Int16    nu29;
	    Int16    nu30;
	    Int16    nu31;
	    Int16    nu32;

	    public Int16    AminYaxis;
	    public Int16    AmaxYaxis;
	    Int16    nu33;
	    Int16    nu34;
	    Int16    nu35;
	    Int16    nu36;
	    Int16    nu37;
	    Int16    nu38;
	    Int16    nu39;
	    Int16    nu40;
	    public Int16	AmpYaxis;
	    public Int16	AeqYaxis;
	    Int16    nu41;
	    Int16    nu42;
	    Int16    nu43;
	    Int16    nu44;
	    Int16    nu45;
	    Int16    nu46;
	    Int16    nu47;
	    Int16    nu48;
	    Int16    nu49;
	    Int16    nu50;
	    Int16    nu51;
	    Int16    nu52;

	    public Int16    AminZaxis;
	    public Int16    AmaxZaxis;
	    Int16    nu53;
	    Int16    nu54;
	    Int16    nu55;
	    Int16    nu56;
	    Int16    nu57;
	    Int16    nu58;
	    Int16    nu59;
	    Int16    nu60;
	    public Int16    AmpZaxis;
	    public Int16    AeqZaxis;
	    Int16    nu61;
	    Int16    nu62;
	    Int16    nu63;
	    Int16    nu64;
	    Int16    nu65;
	    Int16    nu66;
	    Int16    nu67;
	    Int16    nu68;
	    Int16    nu69;
	    Int16    nu70;
	    Int16    nu71;
	    Int16    nu72;

	    public Int16    AminSum;
	    public Int16    AmaxSum;
	    Int16    nu73;
	    Int16    nu74;
	    Int16    nu75;
	    Int16    nu76;
	    Int16    nu77;
	    Int16    nu78;
	    Int16    nu79;
	    Int16    nu80;
	    public Int16    AmpSum;
	    public Int16    AeqSum;
	    Int16    nu81;
	    Int16    nu82;
	    Int16    nu83;
	    Int16    nu84;
	    Int16    nu85;

	    /// <summary>
	    /// Each avdv value is followed by three reserved shorts, except AvdvSum, which goes
	    /// straight on to the run time.
	    /// </summary>
	    public Int16    AvdvX;
	    Int16    nu86;
	    Int16    nu87;
	    Int16    nu88;

	    public Int16    AvdvY;
	    Int16    nu89;
	    Int16    nu90;
	    Int16    nu91;

	    public Int16    AvdvZ;
	    Int16    nu92;
	    Int16    nu93;
	    Int16    nu94;

	    public Int16    AvdvSum;

	    /// <summary>
	    /// The run time is split into seconds, minutes and hours, each in its own 16-bit field.
	    /// </summary>
	    public Int16    RunSeconds;
	    public Int16    RunMinutes;
	    public Int16    RunHours;
	    public Int16    RunInterrupted;

	    Int16    nu95;
	    Int16    nu96;
	    /// <summary>
	    /// FileID is the last field, so it marks where the record ends.
	    /// </summary>
	    public Int16	FileID;
    };
}
