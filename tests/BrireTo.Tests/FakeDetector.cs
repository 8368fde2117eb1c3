/*
 * Stands in for a USB device detector. Start and Stop only set Active, and the other lifecycle
 * methods do nothing.
 */
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.Tests;

/// <summary>A USB detector that the test attaches and detaches meters on.</summary>
internal sealed class FakeDetector : IDeviceDetector
{
    public event EventHandler<DeviceDetectionEventArgs>? Attached;
    public event EventHandler<DeviceDetectionEventArgs>? Detached;
    public ConnectionType ConnectionType => ConnectionType.USB;
    public bool Active { get; set; }
    public void Initialize() { }
    public Task<bool> Start() => Task.FromResult(Active = true);
    public void Stop() => Active = false;
    public void Refresh() { }
    public void Dispose() { }
    /// <summary>
    /// Attach and Detach raise their events on the caller's thread with the given entry; with no
    /// subscriber they do nothing.
    /// </summary>
    public void Attach(KnownMeterEntry entry) => Attached?.Invoke(this, new DeviceDetectionEventArgs { Entry = entry });
    public void Detach(KnownMeterEntry entry) => Detached?.Invoke(this, new DeviceDetectionEventArgs { Entry = entry });
}
