/*
 * CommNoiseResults holds the Lden and Ldn period levels plus a T_ copy of each.
 * CommunityNoiseMetric names the same periods plus whole-day ldn and lden.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public struct CommNoiseResults
    {
        public double LdenDay;
        public double LdenEve;
        public double LdenNight;
        public double LdnDay;
        public double LdnNight;

        public double T_LdenDay;
        public double T_LdenEve;
        public double T_LdenNight;
        public double T_LdnDay;
        public double T_LdnNight;
    }

    public enum CommunityNoiseMetric
    {
        ldn,
        ldnDay,
        ldnNight,
        lden,
        ldenDay,
        ldenEvening,
        ldenNight
    }
}
