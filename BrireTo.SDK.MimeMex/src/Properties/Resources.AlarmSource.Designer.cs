namespace BrireTo.SDK.MimeMex.Properties {
    // Keys named by 024's AlarmSource (SR = this class).
    public partial class Resources {
        public static string Dose {
            get {
                return ResourceManager.GetString("Dose", resourceCulture);
            }
        }

        public static string DoiseMeasured {
            get {
                return ResourceManager.GetString("DoiseMeasured", resourceCulture);
            }
        }

        public static string Twa {
            get {
                return ResourceManager.GetString("Twa", resourceCulture);
            }
        }

        public static string TwaMeasured {
            get {
                return ResourceManager.GetString("TwaMeasured", resourceCulture);
            }
        }

        public static string LepD {
            get {
                return ResourceManager.GetString("LepD", resourceCulture);
            }
        }

        public static string LepDMeasured {
            get {
                return ResourceManager.GetString("LepDMeasured", resourceCulture);
            }
        }

        public static string LAeq {
            get {
                return ResourceManager.GetString("LAeq", resourceCulture);
            }
        }

        public static string Lavg {
            get {
                return ResourceManager.GetString("Lavg", resourceCulture);
            }
        }

        public static string C_Peak {
            get {
                return ResourceManager.GetString("C_Peak", resourceCulture);
            }
        }

        public static string Z_Peak {
            get {
                return ResourceManager.GetString("Z_Peak", resourceCulture);
            }
        }
    }
}
