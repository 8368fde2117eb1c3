/*
 * Lists Xducer units, with a kind in the bits above the low 16 and a unit within that kind in the
 * low 16 bits; Custom alone is 0.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum XducerUnitsList //  THIS IS THE LIST STORED WITH USER OPTINS IN THE SLM
    {
        Custom = 0

        ,  
        /// <summary>
        /// Example: Velocity_m_s is 0x20003, so value &gt;&gt; 16 gives kind 2 and value &amp;
        /// 0xFFFF gives unit 3, the same low index as Acceleration_ms2 and Displacement_m.
        /// </summary>
        Acceleration_g = 0x10000,
        Acceleration_fts2 = 0x10001,
        Acceleration_ins2 = 0x10002,
        Acceleration_ms2 = 0x10003,
        Acceleration_cms2 = 0x10004,
        Acceleration_mms2 = 0x10005,
        Velocity_mil_s = 0x20000, 
        Velocity_ft_s = 0x20001, 

        Velocity_in_s = 0x20002, 
        Velocity_m_s = 0x20003,  
        Velocity_cm_s = 0x20004, 
        Velocity_mm_s = 0x20005, 
        Displacement_mil = 0x30000, 
        Displacement_ft = 0x30001, 
        Displacement_in = 0x30002, 
        Displacement_m = 0x30003, 
        Displacement_cm = 0x30004, 
        Displacement_mm = 0x30005  
    }
}
