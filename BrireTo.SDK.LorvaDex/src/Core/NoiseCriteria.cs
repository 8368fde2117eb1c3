/*
 * Wraps an NC result for display. A count outside SlmConstants.MinNc to MaxNc is clamped and
 * marked, giving NC < or NC > before the limit, and an in-range count shows as NC- followed by the
 * number. IsInValidRange is true only when no clamping happened.
 */
#nullable enable

namespace BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Legacy;

public class NoiseCriteria
{
    public int NumNc { get; }
    public float Freq { get; }
    public float Sil { get; }
    public bool IsInValidRange { get; }
    public string Display { get; }

    /// <summary>
    /// Leaves Display null and all numbers zero.
    /// </summary>
    public NoiseCriteria()
    {

    }

    public NoiseCriteria(RaNcResult_t nc) : this(nc.NumNc, nc.Freq, nc.Sil)
    {

    }

    private NoiseCriteria(int numNc, float freq, float sil)
    {
        NumNc = numNc;
        Freq = freq;
        Sil = sil;
        string lt = (NumNc > SlmConstants.MaxNc) ? " >" : (NumNc < SlmConstants.MinNc) ? " <" : "-";
        int value = (NumNc > SlmConstants.MaxNc) ? SlmConstants.MaxNc : (NumNc < SlmConstants.MinNc) ? SlmConstants.MinNc : numNc;
        IsInValidRange = (NumNc == value);
        Display = $"NC{lt}{value}";
    }
}
