/*
 * Band limits given as Frequency values: Lo is Freq_50 (11) and Hi is Freq_10000 (34).
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FrequencyLimit
{
    Lo = Frequency.Freq_50,
    Hi = Frequency.Freq_10000
}
