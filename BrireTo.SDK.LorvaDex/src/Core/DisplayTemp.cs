/*
 * Temperature units, each tagged with its short degree symbol.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DisplayTemp
    {
        [ShortDisplayString("°C")] Celsius,
        [ShortDisplayString("°F")] Fahrenheit,
    }
}
