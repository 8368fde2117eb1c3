namespace BrireTo.SDK.LDConnectionStd.Constants;

/// <summary>
/// Names of the meter's HTTP exchanges: the request kinds (GET.STAT: the status request) and the
/// keys of their JSON replies. Callers import it with `using static`.
/// </summary>
public static class HeaderKeys
{
    public enum GET
    {
        STAT,
    }

    public static class ResponseKeys
    {
        /// <summary>True in a status reply when the meter's serial list may be refreshed.</summary>
        public const string CanRefreshList = "CanRefreshList";
    }
}
