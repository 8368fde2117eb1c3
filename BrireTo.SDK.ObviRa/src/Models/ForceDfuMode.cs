namespace BrireTo.SDK.ObviRa.Models
{
    /// <summary>
    /// How a Spartan meter is sent into USB DFU mode. Command2 is the S133 command with the
    /// serial-number hash, the one method the models send.
    /// </summary>
    public enum ForceDfuMode
    {
        Command2
    }
}
