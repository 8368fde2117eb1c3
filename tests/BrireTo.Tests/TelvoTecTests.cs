using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec;
using Xunit;

namespace BrireTo.Tests;

public class TelvoTecTests
{
    [Fact]
    public void HvmRepairReplacesInfinityAndLeavesCleanFilesAlone()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var broken = Path.Combine(dir, "broken.hvm");
        var clean = Path.Combine(dir, "clean.hvm");
        File.WriteAllText(broken, "{\"AmaxX\":∞,\"AeqX\":1.5}");
        File.WriteAllText(clean, "{\"AeqX\":1.5}");
        var repair = new HvmFileErrorRepairUtilities();

        Assert.True(repair.ProcessFile(broken, Path.Combine(dir, "fixed.hvm")));
        Assert.Equal("{\"AmaxX\":" + float.MaxValue + ",\"AeqX\":1.5}", File.ReadAllText(Path.Combine(dir, "fixed.hvm")));

        Assert.False(repair.ProcessFile(clean, Path.Combine(dir, "clean2.hvm")));
        Assert.False(File.Exists(Path.Combine(dir, "clean2.hvm")));
    }

    [Fact]
    public void Hvm200FileWrittenByHvmRecordTranslatesBack()
    {
        var start = SlmConstants.Epoch.AddSeconds(1_600_000_000);
        var written = new HvmRecord
        {
            DeviceType = HvmType.HVM200, Model = "HVM200", SerialNumber = "01234", FwVersion = "1.100",
            MeasStartTime = start, User = "tester", OvAeqX = 0.5f,
            HVMSampleData = new List<H1IntervalData>
            {
                new H2IntervalData { TimeStamp = start, RmsX = 0.25f },
                new H2IntervalData { TimeStamp = start.AddSeconds(1), RmsX = 0.75f },
            },
        };
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.hvm");
        using (var w = new StreamWriter(file)) written.SaveToStream(w);

        var (reply, info) = new Hvm200Translator().TranslateFileComplete(file);

        Assert.Equal(ServiceResponse.Success, reply.Response);
        var read = Assert.IsType<HvmRecord>(Assert.Single(info.RecordList).Record);
        Assert.Equal(("HVM200", "01234", "tester", start), (read.Model, read.SerialNumber, read.User, read.MeasStartTime));
        Assert.Equal(2, read.NumberOfTimeSlots);
        Assert.Equal(0.75f, read.HVMSampleData[1].RmsX, 4);
        Assert.Equal(0.5f, read.OvAeqX, 4);
    }
}
