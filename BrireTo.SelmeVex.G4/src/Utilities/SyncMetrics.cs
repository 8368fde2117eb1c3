/*
 * Holds a status flag and integer counts of items added or updated on the PC, and added, updated
 * or deleted on the other side.
 */
namespace BrireTo.SelmeVex.G4.Utilities
{
    public class SyncMetrics
    {
        public bool Status { get; set; }
        public int AddedOnPC { get; set; }
        public int UpdatedOnPC { get; set; }

        public int AddedOnOther { get; set; }
        public int UpdatedOnOther { get; set; }
        public int DeletedFromOther { get; set; }
    }

}
