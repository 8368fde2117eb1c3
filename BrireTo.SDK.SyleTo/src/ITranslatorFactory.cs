using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.SyleTo
{
    /// <summary>
    /// Interface for getting concrete ILDTranslator objects.
    /// </summary>
    public interface ITranslatorFactory
    {
        /// <summary>
        /// Instantiates an ISlmTranslator.
        /// </summary>
        /// <param name="limitMeasHist">True to limit the number of measurement history records created; false
        /// if all should be used. Limit is used to facilitate 32-bit calculations of DDUs/range, TNO, and VEI</param>
        /// <returns>An ISlmTranslator instance</returns>
        ISlmTranslator GetSlmTranslator(bool limitMeasHist=true);

        /// <summary>
        /// Instantiates an IHvmTranslator
        /// </summary>
        /// <returns></returns>
        IHvmTranslator GetHvmTranslator();

        /// <summary>
        /// Spartan translation in the manager depends on this; the manager passes the path provider
        /// into the translator it returns.
        /// </summary>
        ISpartanTranslator GetSpartanTranslator();
    }
}
