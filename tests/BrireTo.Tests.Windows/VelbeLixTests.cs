using System.Runtime.InteropServices;
using BrireTo.Modules.VelbeLix;
using BrireTo.Modules.VelbeLix.DataAccess;
using BrireTo.SDK.LorvaDex.Core;
using Xunit;

namespace BrireTo.Tests.Windows;

public class VelbeLixTests
{
    // The calibration database is created and written through EF6 and System.Data.SQLite on this machine.
    [Fact]
    public void CalibrationDatabaseIsCreatedAndWritten()
    {
        var path = Path.Combine(Path.GetTempPath(), $"audcal-{Guid.NewGuid():N}.db");
        using (var db = new AudCalContext(path))
        {
            db.Customers.Add(new Customer { Id = 7, Name = "Acme Hearing" });
            db.Locations.Add(new Location { Id = 8, Name = "Lab", CustomerId = 7 });
            db.SaveChanges();
        }
        using (var db = new AudCalContext(path))
        {
            Assert.Equal("Lab", Assert.Single(db.Customers.Find(7L).Locations).Name);
            db.Locations.Add(new Location { Id = 9, Name = "Orphan", CustomerId = 99 });
            Assert.Throws<System.Data.Entity.Infrastructure.DbUpdateException>(() => db.SaveChanges());
        }
    }

    // The import reads each legacy blob (after its 20-byte header) into CalData by marshalling, a
    // blob shorter than the record reading zero-filled. The import itself (Import/Extract*), and the
    // date, FFT, SPL-to-HL and RETSPL conversions only it reaches, cannot run here: the method that
    // asks "Continue Import" with a WPF MessageBox needs PresentationFramework to be compiled at all.
    [Fact]
    public void LegacyCalDataBlobIsReadByItsLayout()
    {
        var blob = new byte[Marshal.SizeOf<CalData>() - 100];
        BitConverter.GetBytes(42).CopyTo(blob, 0);
        BitConverter.GetBytes((int)LegacyTestResult.Fail).CopyTo(blob, 4);
        var spl = (int)Marshal.OffsetOf<CalData>(nameof(CalData.HLfreqR)) + (int)Marshal.OffsetOf<HearingLevelData>(nameof(HearingLevelData.MeasuredSpl));
        BitConverter.GetBytes(65.5f).CopyTo(blob, spl + 4);
        var name = (int)Marshal.OffsetOf<CalData>(nameof(CalData.Setup)) + (int)Marshal.OffsetOf<TestSetupData>(nameof(TestSetupData.Customer));
        "Acme Hearing"u8.CopyTo(blob.AsSpan(name));

        var data = TaldeFen.ByteArrayToStruct<CalData>(blob);

        Assert.Equal(42, data.TestID);
        Assert.Equal(LegacyTestResult.Fail, (LegacyTestResult)data.TestResults[0]);
        Assert.Equal(AuditConstants.NUMTRANSDUCERS, data.HLfreqR.Length);
        Assert.Equal(65.5f, data.HLfreqR[0].MeasuredSpl[1]);
        Assert.Equal(0f, data.HLfreq[0].MeasuredSpl[1]);
        Assert.Equal("Acme Hearing", data.Setup.Customer.Name);
    }
}
