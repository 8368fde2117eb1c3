/*
 * Lists the supported meter models as enum values, numbered 0 to 5 in declared order.
 */
namespace BrireTo.SelmeVex.G4.ViewModels
{
    public enum MeterModelTypes
    {
        Model831C,
        Model831,
        ModelLxT,
        ModelLxTSE,
        ModelHVM200,
        ModelHVM100
    }
}
