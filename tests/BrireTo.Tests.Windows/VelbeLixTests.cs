using BrireTo.Modules.VelbeLix.DataAccess;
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
}
