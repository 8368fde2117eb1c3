/*
 * Declares a disposable contract for objects that expose an editable header and nickname.
 */
using System;

using Newtonsoft.Json.Linq;

using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface ILegacyCompliant : IDisposable
    {
        String Header { get; set; }
        String Nickname { get; set; }
    }
}
