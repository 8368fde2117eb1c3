/*
 * Option description record: id, flag, a raw uint option, type, unit type, label, length and
 * order.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public struct stTHOptionInfo_t
    {
        public THOptionId id;
        public THOptionFlag flag;
        public uint option;
        public THOptionType type;
        public UnitType unitType;
        public string label;
        public int length;
        public int order;
    }
}
