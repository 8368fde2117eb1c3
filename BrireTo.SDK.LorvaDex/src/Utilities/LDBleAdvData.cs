/*
 * Decodes a packed meter advertisement payload into typed readings and settings. Callers create an
 * instance, optionally with a device address, then call Update with each payload; values a payload
 * does not carry keep what an earlier call left. Update also settles the model, inferring it from
 * the serial number when the current model is Unknown or in the 730 family. GetMeterType then maps
 * that model onto the legacy meter type enumeration.
 */
using System.Text;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LDBleAdvData
    {
        public ushort CompanyId { get; set; }
        public string Address { get; set; }
        public int Rssi { get; set; }
        public int Dose1Config { get; private set; }
        public int Dose1Mode { get; private set; } //Dose / Leq
        public int AlertState { get; private set; }
        public int Dose1Weight { get; private set; }
        public string SerialNumber { get; set; }
        private bool _hasModelIndex = false;
        public SpartanMeterType ModelIndex { get; private set; }
        [JsonIgnore]
        public TimeSpan Runtime { get; set; }
        /// <summary>
        /// Whole seconds of Runtime, truncated. Runtime itself is excluded from JSON, so this
        /// integer is the form that serializes.
        /// </summary>
        public int RunTime { get { return (int)this.Runtime.TotalSeconds; } }
        public double Dose { get; set; }
        public double ProjectedDose { get; private set; }
        public double Leq { get; set; }
        public byte BatteryPercent { get; set; }
        public byte RunState { get; private set; } // 0 - stopped, 1 - running, 2 - paused
        public bool AuthNeeded { get; set; }
        public int FileCountInd { get; set; } // 0 - no files have been recorded, 1 - <= 20, 2 - <= 60, 3 - >60
        public LDBleAdvData()
        { }

        public LDBleAdvData(string address)
        {
            this.Address = address;
        }
        /// <summary>
        /// Expects at least 21 bytes. The layout is: 0-1 company id, 2-8 serial text, 10-13 runtime
        /// seconds, 14-15 and 16-17 scaled readings, 18 battery, 19 run-state bits, 20 dose-setting
        /// bits, and an optional model byte at 21. A shorter payload returns false and changes
        /// nothing, and a null array throws.
        /// </summary>
        public bool Update(byte[] data)
        {
            bool ret = false;
            if (data.Length >= 21) // V2 format
            {
                this.CompanyId = BitConverter.ToUInt16(data, 0);
                this.SerialNumber = Encoding.UTF8.GetString(data, 2, 7).ToPrintableString();
                this.Runtime = TimeSpan.FromSeconds(BitConverter.ToInt32(data, 10));
                var scaledDose = BitConverter.ToUInt16(data, 14);
                var scaledProjDose = BitConverter.ToUInt16(data, 16);
                this.BatteryPercent = data[18];
                var rs = data[19];
                var ds = data[20];
                // The model byte is applied only when present. Otherwise ModelIndex and the
                // has-model flag keep whatever a previous Update or the initial state left.
                if (data.Length >= 22)
                {
                    this.ModelIndex  = (SpartanMeterType)data[21]; // <= iOS 2.5.x firmware only sets this value when meter record uploads
                    this._hasModelIndex = true;
                }
                // If the serial does not parse, ModelIndex stays as it is. For example, "A012345"
                // parses to 12345, which is below 100000, giving MWD730; "0123456" parses to
                // 123456, giving M730IS.
                if (this.ModelIndex == SpartanMeterType.Unknown ||
                    this.ModelIndex == SpartanMeterType.M730 ||
                    this.ModelIndex == SpartanMeterType.M730IS)
                { // Some older versions of firmware put garbage there -> next best thing to do -> assume 730 or 730IS
                    var isIS = this.SerialNumber.StartsWith("A");
                    if (int.TryParse(isIS ? this.SerialNumber.Substring(1) : this.SerialNumber, out int serialAsInt))
                    {
                        this.ModelIndex = serialAsInt < 100000
                            ? (isIS ? SpartanMeterType.MWD730 : SpartanMeterType.M730)
                            : SpartanMeterType.M730IS;
                        this._hasModelIndex = true;
                    }
                }
                // Worked example: ds = 0xB6 gives config 5, mode 1, alert 1 and weight 2.
                this.Dose1Config = ((ds & 0xE0) >> 5);  // 11100000
                this.Dose1Mode = ((ds & 0x10) >> 4);    // 00010000 Dose = 0,  Leq = 1
                this.AlertState = ((ds & 0x0C) >> 2);   // 00001100
                this.Dose1Weight = ds & 0x03;           // 00000011
                // In Dose mode both readings are in tenths, so a raw 1234 becomes 123.4. Leq keeps
                // its previous value.
                if (this.Dose1Mode == 0)
                {
                    this.Dose = Convert.ToDouble(scaledDose) / 10;
                    this.ProjectedDose = Convert.ToDouble(scaledProjDose) / 10;
                }
                else
                {
                    // In Leq mode the level comes from bytes 16-17 in hundredths, so 8512 becomes
                    // 85.12. Dose and ProjectedDose keep their previous values.
                    this.Leq = Convert.ToDouble(scaledProjDose) / 100;
                }
                // Worked example: rs = 0xC1 gives run state 1, file-count indicator 2 and
                // AuthNeeded true. The low five bits allow run states 0-31.
                this.RunState = (byte)(rs & 0x1F);
                this.FileCountInd = ((rs & 0x60) >> 5);
                this.AuthNeeded = (rs & 0x80) > 0;
                ret = true;
            }
            return ret;
        }

        public SDK.LorvaDex.Legacy.MeterType GetMeterType()
        {
            return this.GetMeterTypeFromBLEModelIndex(this.ModelIndex);
        }

        /// <summary>
        /// The result depends on this instance's has-model flag, not only on the argument. Until
        /// Update has set a model, it returns M730 whatever modelIndex is passed. After that,
        /// listed models map one to one and any other value gives Unknown.
        /// </summary>
        public SDK.LorvaDex.Legacy.MeterType GetMeterTypeFromBLEModelIndex(SpartanMeterType modelIndex)
        {
            SDK.LorvaDex.Legacy.MeterType ret = SDK.LorvaDex.Legacy.MeterType.Unknown;
            if (this._hasModelIndex)
            {
                switch (modelIndex)
                {
                    case SpartanMeterType.M730:
                        ret = SDK.LorvaDex.Legacy.MeterType.M730;
                        break;
                    case SpartanMeterType.M730IS:
                        ret = SDK.LorvaDex.Legacy.MeterType.M730IS;
                        break;
                    case SpartanMeterType.MWD730:
                        ret = SDK.LorvaDex.Legacy.MeterType.MWD730;
                        break;
                    case SpartanMeterType.M821:
                        ret = SDK.LorvaDex.Legacy.MeterType.M821;
                        break;
                    case SpartanMeterType.M721:
                        ret = SDK.LorvaDex.Legacy.MeterType.M721;
                        break;
                    case SpartanMeterType.M821SE:
                        ret = SDK.LorvaDex.Legacy.MeterType.M821SE;
                        break;
                    case SpartanMeterType.M721SE:
                        ret = SDK.LorvaDex.Legacy.MeterType.M721SE;
                        break;
                    case SpartanMeterType.Pro616:
                        ret = SDK.LorvaDex.Legacy.MeterType.Pro616;
                        break;
                    default:
                        ret = SDK.LorvaDex.Legacy.MeterType.Unknown;
                        break;
                }
            }
            else
            {
                ret = SDK.LorvaDex.Legacy.MeterType.M730;
            }
            return ret;
        }

        /// <summary>
        /// Returns the serial number, which is null until an Update succeeds or the property is set
        /// directly.
        /// </summary>
        public override string ToString()
        {
            return this.SerialNumber;
        }
    }

}
