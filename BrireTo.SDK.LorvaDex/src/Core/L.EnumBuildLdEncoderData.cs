namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Picks how a measurement label is rendered.
/// </summary>
public enum LabelFormat
{
    /// <summary>Values expressed with unit, (Hz optional).</summary>
    NoHz,
    /// <summary>Values expressed with unit and Hz</summary>
    WithHz,
    /// <summary>Abreviated label format (all caps).</summary>
    Abreviated,
    /// <summary>Values expressed in count / minute units.</summary>
    CPM
}

public enum LegacyTabViewType { Collection, Project, Meter }
