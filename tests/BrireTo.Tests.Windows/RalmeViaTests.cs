/*
 * Drives MultiMeterOptionsUploaderViewModel through a folder scan and through meter availability
 * events raised via a DispatchProxy fake. Options files move between the Available, Ready and
 * Completed lists. The fake records the event handler the view model hooks, and the test calls
 * that handler directly. Nested fakes stand for meters with a given type, serial and link.
 */
using System.Collections.Concurrent;
using System.Reflection;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using RalmeVia;
using Xunit;

namespace BrireTo.Tests.Windows;

public class RalmeViaTests
{
    // Answers property reads from a table and keeps the handler of the one event the uploader hooks.
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// Keys are property names without the "get_" prefix.
        /// </summary>
        public Dictionary<string, object?> Values = new();
        public EventHandler<MeterAvailabilityChangedEventArgs>? Handler;

        public static T Make<T>(params (string, object?)[] values) where T : class
        {
            var o = Create<T, Fake>();
            // T is the proxy itself, so the cast goes through object to reach the Fake.
            foreach (var (k, v) in values) ((Fake)(object)o).Values[k] = v;
            return o;
        }

        /// <summary>
        /// Hooking and unhooking MeterAvailabilityChanged update Handler. A getter with a key in
        /// Values returns that value. Anything else returns a default.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            if (m!.Name == "add_MeterAvailabilityChanged") Handler += (EventHandler<MeterAvailabilityChangedEventArgs>)args![0]!;
            else if (m.Name == "remove_MeterAvailabilityChanged") Handler -= (EventHandler<MeterAvailabilityChangedEventArgs>)args![0]!;
            else if (m.Name.StartsWith("get_") && Values.TryGetValue(m.Name[4..], out var v)) return v;
            // An unlisted getter of a value type returns that type's default, for example false
            // for a bool; reference types and void return null.
            return m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
        }
    }

    /// <summary>
    /// The connection and the model share one key from MeterKeyProvider, so the view model can
    /// match a meter to an options file by key.
    /// </summary>
    static IMeterViewModel Meter(MeterType type, string serial, ConnectionType link)
    {
        var key = MeterKeyProvider.GetMeterKey(type, serial);
        var conn = Fake.Make<ILDConnection>(("MeterType", type), ("ConnectionType", link), ("ModelKey", key));
        var model = Fake.Make<IMeterModel>(("ModelKey", key), ("Connection", conn));
        return Fake.Make<IMeterViewModel>(("Model", model));
    }

    [Fact]
    public void FolderScanAndMeterArrivalMoveOptionsFilesBetweenTheLists()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Only the two files with a model, a hyphen, a serial and an options extension are listed.
        // For the 730 file, the text after the serial is dropped from the key.
        foreach (var f in new[] { "831C-1234.op831c", "730-777 spare.op730", "readme.txt", "831C-55.fw831c", "nohyphen.opt" })
            File.WriteAllText(Path.Combine(dir, f), "x");
        var container = Fake.Make<IDeviceContainer>(("ViewModelDictionary", new ConcurrentDictionary<int, IMeterViewModel>()));
        var fake = (Fake)(object)container;
        // With archiving on, a completed item's file is moved to a Completed subfolder.
        var vm = new MultiMeterOptionsUploaderViewModel(container) { ArchiveCompletedOptions = true };

        vm.ProcessFolder(dir);
        Assert.Equal(new[] { "730 777", "831C 1234" }, vm.Available.Select(o => o.ModelKey).Order());
        var op831c = vm.Available.Single(o => o.ModelKey == "831C 1234");

        // A 730 counts only over BLE; an 831C over any link; another serial is ignored.
        var m730usb = Meter(MeterType.M730, "777", ConnectionType.USB);
        // A 730 on USB does not make its item Ready.
        fake.Handler!(container, new(m730usb, ConnectionAggregationType.FoundConnection));
        fake.Handler!(container, new(Meter(MeterType.M831C, "9", ConnectionType.USB), ConnectionAggregationType.FoundConnection));
        var m831c = Meter(MeterType.M831C, "1234", ConnectionType.USB);
        fake.Handler!(container, new(m831c, ConnectionAggregationType.FoundConnection));
        Assert.Same(op831c, Assert.Single(vm.Ready));
        Assert.Same(m831c, op831c.MeterViewModel);
        Assert.True(op831c.IsPresent);
        // Moving the 730 to BLE makes it Ready; moving it back to USB removes it.
        fake.Handler!(container, new(Meter(MeterType.M730, "777", ConnectionType.BLE), ConnectionAggregationType.ChangeConnection));
        Assert.Equal(2, vm.Ready.Count);
        fake.Handler!(container, new(m730usb, ConnectionAggregationType.ChangeConnection));
        Assert.Same(op831c, Assert.Single(vm.Ready));

        // A meter lost mid-upload stays in Ready; when the upload ends the item and its file move to Completed.
        vm.MeterInProgress("831C 1234");
        fake.Handler!(container, new(m831c, ConnectionAggregationType.LostConnection));
        Assert.Single(vm.Ready);
        // Clearing InProgress moves the item to Completed and archives its file.
        op831c.InProgress = false;
        Assert.Empty(vm.Ready);
        Assert.Same(op831c, Assert.Single(vm.Completed));
        Assert.Equal(Path.Combine(dir, "Completed", "831C-1234.op831c"), op831c.FilePath);
        Assert.True(File.Exists(op831c.FilePath));
        Assert.Equal("831C-1234.op831c", op831c.FileName);

        // The arrival of a meter with nothing Available and the loss of one not in Ready change nothing.
        fake.Handler!(container, new(m831c, ConnectionAggregationType.FoundConnection));
        // Only the 730 item is still Available.
        Assert.Single(vm.Available);

        // Scanning the folder again leaves an item in Ready there, with its file in place.
        fake.Handler!(container, new(Meter(MeterType.M730, "777", ConnectionType.BLE), ConnectionAggregationType.FoundConnection));
        var op730 = Assert.Single(vm.Ready);
        // The rescan neither duplicates the Ready item nor changes its path.
        vm.ProcessFolder(dir);
        Assert.Same(op730, Assert.Single(vm.Ready));
        Assert.Equal(Path.Combine(dir, "730-777 spare.op730"), op730.FilePath);
        vm.Dispose();
        // Dispose unhooks the handler, leaving the fake's delegate null.
        Assert.Null(fake.Handler);
        Directory.Delete(dir, true);
    }
}
