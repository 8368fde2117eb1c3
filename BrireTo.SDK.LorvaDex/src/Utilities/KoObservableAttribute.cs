/*
 * Attributes that choose how JavascriptBridgeBase declares a property in the generated JS object.
 * Each GetString returns one name:ko.observable... entry ending in a comma, optionally with extend
 * options. TwoWay appends a subscribeFluent handler that sends page-side changes back through
 * setProperty.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class KoObservableAttribute : Attribute
{
    public bool TwoWay = false;
    /// <summary>
    /// Page edits then call setProperty(name, target, v), which Invoke handles as set_name on that
    /// target.
    /// </summary>
    public string Subscribe(string name, string target) => TwoWay ? $".subscribeFluent(function(v){{setProperty(\"{name}\", \"{target}\", v);}})" : "";

    public virtual string GetString(string value, string target) => value + ":ko.observable(0)" + Subscribe(value, target) + ",\n";
}

public class KoObservableWithUnitsAttribute : KoObservableAttribute
{
    public string units = "";
    public int precision = 1;
    public float greaterThan = Single.PositiveInfinity;
    public string limitSource = "";

    /// <summary>
    /// Writes extend options in the order precision, limits, greaterThan, units. For example, units
    /// "V" with precision 2 gives Volts:ko.observable(0).extend({ precision: 2, units: 'V' }),.
    /// greaterThan is written only when it is finite, and it is formatted with the invariant
    /// culture.
    /// </summary>
    public override string GetString(string value, string target)
    {
        string returnValue = $"{value}:ko.observable(0).extend({{ precision: {precision}";

        if (!string.IsNullOrEmpty(limitSource))
        {
            returnValue += ", limits: '" + limitSource + "'";
        }

        if (!Single.IsInfinity(greaterThan))
        {
            returnValue += $", greaterThan: {greaterThan.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }

        if (!string.IsNullOrEmpty(units))
        {
            returnValue += ", units: '" + units + "'";
        }

        returnValue += " })" + Subscribe(value, target) + ",\n";
        return returnValue;
    }
}

public class KoObservableDateTimeAttribute : KoObservableAttribute
{
    public string format = "";

    /// <summary>
    /// format is inserted as it stands, so it must already be a valid JS expression such as a
    /// quoted string.
    /// </summary>
    public override string GetString(string value, string target) => $"{value}:ko.observable(0).extend({{ datetime: {format}}}){Subscribe(value, target)},\n";
}

public class KoObservableDurationAttribute : KoObservableAttribute
{
    public string format = "";

    public override string GetString(string value, string target) => $"{value}:ko.observable(0).extend({{ duration: {format}}}){Subscribe(value, target)},\n";

}

public class KoObservableArrayAttribute : KoObservableAttribute
{
    /// <summary>
    /// Declares an observable array with no initial contents instead of a 0-valued observable.
    /// </summary>
    public override string GetString(string value, string target) => value + ":ko.observableArray()" + Subscribe(value, target) + ",\n\t";
}
