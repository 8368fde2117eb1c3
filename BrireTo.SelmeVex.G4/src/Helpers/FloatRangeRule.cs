/*
 * A WPF validation rule that accepts text parsing as a float within the inclusive range from Min
 * to Max.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Helpers;

public class FloatRangeRule : ValidationRule
{
  private float _min;
  private float _max;

  public FloatRangeRule()
  {
  }

  public float Min
  {
    get => _min;
    set => _min = value;
  }

  public float Max
  {
    get => _max;
    set => _max = value;
  }

  public override ValidationResult Validate(object value, CultureInfo cultureInfo)
  {
    float floatValue = 0;

    try
    {
      string? stringValue = (string)value;
      // Empty text leaves the value at 0, so it passes only when 0 is in range. With Min 1, an
      // empty box fails.
      if (stringValue.Length > 0)
      {
        // Parses with the current thread culture, not the cultureInfo argument. Parse errors, null
        // input and non-string values all end in the catch.
        floatValue = float.Parse((string)value);
      }
    }
    catch (Exception e)
    {
      return new ValidationResult(false, "Illegal characters or " + e.Message);
    }

    // Both bounds are inclusive: with Min 0 and Max 10, 10 passes and 10.01 fails.
    if ((floatValue < Min) || (floatValue > Max))
    {
      return new ValidationResult(false, string.Format("Invalid! Range is {0:F2} - {1:F2}", Min, Max));
    }

    return new ValidationResult(true, null);
  }
}
