/*
 * A XAML markup extension that supplies a bool, int, float or double as a typed value.
 */
using System;
using System.Windows.Markup;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class PrimativeExtension : MarkupExtension
    {
        /// <summary>
        /// Each setter overwrites this, so when several are set the last one applied wins. If none
        /// is set, ProvideValue returns null.
        /// </summary>
        private object _value;

        public bool Bool {set => _value = value;}
        public int Int { set => _value = value; }
        public float Float { set => _value = value; }
        public double Double { set => _value = value; }

		
		public PrimativeExtension()
		{
			
		}
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _value;
        }
    }
}
