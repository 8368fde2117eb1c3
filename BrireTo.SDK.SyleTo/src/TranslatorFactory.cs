using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.SyleTo
{
    /// <summary>
    /// Factory for getting concrete ILDTranslator instances; created as a SOLID method and facilitate
    /// unit testing.
    /// </summary>
    public class TranslatorFactory : ITranslatorFactory
    {
        /// <inheritdoc />
        public ISlmTranslator GetSlmTranslator(bool limitMeasHist)
        {
            // Returns a new translator on each call, so no state is shared between translations.
            return new SlmTranslator(limitMeasHist);
        }

        /// <inheritdoc />
        public IHvmTranslator GetHvmTranslator()
        {
            // A new instance per call, as for the other translators.
            return new Hvm200Translator();
        }

        public ISpartanTranslator GetSpartanTranslator()
        {
            return new SpartanTranslator();
        }
    }
}
