namespace BrireTo.SDK.LorvaDex.Legacy;

// A decimal number into which is encoded the device type and SN characters
public enum IDTag
{
    /// <summary>
    /// Packs four ASCII chars into an int. For example, MLX01 = 0x4C583031.
    /// </summary>
    MLX01 = (((int)'L') << 24 | ((int)'X') << 16 | ((int)'0') << 8 | ((int)'1')),
    MLX02 = (((int)'L') << 24 | ((int)'X') << 16 | ((int)'0') << 8 | ((int)'2')),
    MLXSE = (((int)'L') << 24 | ((int)'X') << 16 | ((int)'S') << 8 | ((int)'E')),
    /// <summary>
    /// The first char is the high byte.
    /// </summary>
    M831A = (((int)'8') << 24 | ((int)'3') << 16 | ((int)'1') << 8 | ((int)'A')),     // M831, FW version A
    M831C = (((int)'8') << 24 | ((int)'3') << 16 | ((int)'1') << 8 | ((int)'C'))      // M831, FW version C
}
