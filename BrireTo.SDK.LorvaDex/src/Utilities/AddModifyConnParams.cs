using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Struct for lower-level AddNickname/UpdateNickname.
    /// Note that this field ordering must be the same as the corresponding
    /// fields in the C++ END pack/unpack code or else disaster.
    /// </summary>
    public struct AddModifyConnParams
    {
        /// <summary>
        /// The field order must match the native pack and unpack order described above. Reordering
        /// breaks the exchange.
        /// </summary>
        public string nickName;
        public MeterType type;
        public string serial;
        public string oldHost;
        public ushort oldPort;
        public string newHost;
        public ushort newPort;
        public bool useSecure;
        public bool useDefaultPort;
        public bool fixedSite;
        /// <summary>
        /// Used only for bootloader login, as noted above.
        /// </summary>
        public string password; // Used for bootloader login
    }
}
