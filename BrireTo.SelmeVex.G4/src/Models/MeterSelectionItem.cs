/*
 * Builds a meter picker entry: Key comes from the meter type and serial number, and Name shows the
 * nickname ahead of the key.
 */
using System;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Core = BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.MimeMex;

namespace BrireTo.SelmeVex.G4.Models
{
    public class MeterSelectionItem
    {
        public string Name { get; set; }
        public string Key { get; set; }

        public MeterSelectionItem( Core.KnownMeterEntry entry )
        {
            Key = MeterKeyProvider.GetMeterKey(entry.Type, entry.SerialNumber);

            // An empty nickname, or one equal to the key, leaves Name as the key alone.
            if ( !String.IsNullOrEmpty( entry.Nickname ) && Key != entry.Nickname )
                Name = (entry.Nickname + " - " + Key );
            else
                Name = Key;       
        }
    }

}
