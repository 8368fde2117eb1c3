/*
 * A XAML markup extension that resolves a UI string. Literal, when set, is returned as is;
 * otherwise Key is looked up through Lang.Get.
 */
using BrireTo.SDK.MimeMex;
using System;
using System.Windows.Markup;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class UIString : MarkupExtension
    {
        public string Key { get; set; }
        public string Literal { get; set; }

        public UIString()
        {
            
        }

        public UIString(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Literal ?? Lang.Get(Key);
        }
    }
}
