namespace BrireTo.SDK.MimeMex.Properties {
    /// <summary>
    ///A class of resources
    ///<summary>
	public partial class Resources {
        public static string GIDS_ωRepresentsfrequencyweighting {
            get {
                return ResourceManager.GetString("GIDS_ωRepresentsfrequencyweighting", resourceCulture);
            }
        }
    }
}
