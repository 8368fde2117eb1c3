/*
 * Declares an enumeration with the two members Measurement and System.
 */
namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// With no explicit values, Measurement is 0 and System is 1.
    /// </summary>
    public enum PropertyType {  Measurement, System }
}
