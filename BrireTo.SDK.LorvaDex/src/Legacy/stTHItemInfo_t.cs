/*
 * Plain record of an item's index, id, type, unit type, label and order.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public struct stTHItemInfo_t
    {
        public int ndx;
        public THOptionId id;
        public THOptionType type;
        public UnitType unitType;
        public string label;
        public int order;
    }
}
