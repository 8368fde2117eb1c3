using System;
using System.Linq;
using BrireTo.Modules.VelbeLix.DataAccess;

namespace BrireTo.Modules.VelbeLix {
    public partial class AuditImport : IDisposable {
        /// <summary>
        /// Retrieves a mastoid that is compatible with the transducers used in a given test result.
        /// </summary>
        /// <param name="db">The database context for accessing calibration data.</param>
        /// <param name="tsr">The test result for which the mastoid is being retrieved.</param>
        /// <param name="coup">The selected Coupler</param>
        /// <returns>The mastoid object that matches the specified criteria, or null if no match is found.</returns>
        Mastoid GetMastoidUsedInTest(AudCalContext db, TestSuiteResult tsr, Coupler coup) {
            // Uses only the Local caches, so entities not yet loaded into the context are never
            // matched. EquipmentType 2 is the type filtered for, and the mastoid must also belong
            // to the chosen coupler.
            var dt = (from e in db.EquipmentUsedInTests.Local
                      join m in db.Mastoids.Local on e.EquipmentId equals m.Id
                      select new { e, m }).Where(e => e.e.TestResultId == tsr.Id && e.e.EquipmentType == 2 && e.m.CouplerId == coup.Id).Select(e => e.m);
            // A LINQ query expression never yields null, so this check never returns.
            if (dt == null)
                return null;
            // FirstOrDefault returns null when nothing matches. When several match, the first in
            // cache order is taken.
            return (dt.FirstOrDefault());
        }
    }
}
