using System;

namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// The clock the view models read the local time from.
/// </summary>
public interface IDateTimeProvider
{
    DateTime LocalNow { get; }
}

/// <summary>
/// The machine's own clock.
/// </summary>
public class SystemDateTimeProvider : IDateTimeProvider
{
    public DateTime LocalNow => DateTime.Now;
}
