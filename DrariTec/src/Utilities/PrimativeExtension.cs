/*
 * XAML markup extension that yields a typed primitive value. Whichever of Bool, Int, Float or
 * Double is set last becomes the provided object, boxed as that type; if none is set, ProvideValue
 * returns null.
 */
using Microsoft.Maui.Controls.Xaml;
using System;

namespace DrariTec.Utilities
{
    public class PrimativeExtension : IMarkupExtension
    {
        object _value;

        /// <summary>
        /// Write-only setters; each one overwrites the value stored by any other.
        /// </summary>
        public bool Bool { set { this._value = value; } } 
        public int Int { set { this._value = value; } }
        public float Float { set { this._value = value; } }
        public double Double { set { this._value = value; } }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return _value;
        }
    }
}
