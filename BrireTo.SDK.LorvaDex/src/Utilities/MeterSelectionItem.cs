using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// Display entry for a known meter; Id -1 means no meter.
/// </summary>
public class MeterSelectionItem
{
    public string Name { get; set; }
    public int Id { get; set; }

    public MeterSelectionItem()
    {
        Id = -1;
    }

    public MeterSelectionItem(KnownMeterEntry entry)
    {
        Id = entry.Id;
        // The host suffix is added only when an active host is set.
        var activeHostSuffix = string.IsNullOrEmpty(entry.ActiveHost) ? "" : $" - {entry.ActiveHost}:{entry.ActivePort}";
        // If it's a Fixed Site we always show the host
        if (entry.FixedSite)
        {
            // if no nickname, use host
            if (string.IsNullOrEmpty(entry.Nickname))
                // and ignore the fixed site flag
                Name = $"{entry.ActiveHost}:{entry.ActivePort}";
            // if nickname, use it and host
            else
                    Name = entry.Nickname + activeHostSuffix;
        }
        // If it's not a Fixed Site
        else
        {
            // Generate a meter key from its details
            var meterKey = MeterKeyProvider.GetMeterKey(entry.Type, entry.SerialNumber);
            // if no nickname or nickname matches meter key, use the meter key with host if connected
            if (string.IsNullOrEmpty(entry.Nickname) || meterKey == entry.Nickname)
            {
                // A nickname equal to the generated key adds nothing, so the key is shown.
                Name = meterKey + activeHostSuffix;
            }
            // if nickname, use it and host if connected
            else
            {
                Name = entry.Nickname + activeHostSuffix;
            }
        }
    }
}
