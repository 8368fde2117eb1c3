/*
 * Command-line tag names, kept lowercase as declared, with short forms such as v, ea, ex, el and
 * eu beside longer names.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public enum CmdLineTags
    {
        debug, 
        easyDevTools,
        showKitCfg,
        dbconsole,
        r,
        hld,
        m,
        verbose,
        v,
        exportAudio,
        ea,
        exportXlsx,
        ex,
        exportXml,
        el,
        exportUsb,
        eu
    };
}
