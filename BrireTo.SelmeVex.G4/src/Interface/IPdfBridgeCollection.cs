/*
 * Looks up PDF bridges by string key, each wrapped in Lazy, and lists the available keys.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SelmeVex.G4.Interface
{
    public interface IPdfBridgeCollection
    {
        /// <summary>
        /// Lazy defers building a bridge until its Value is first read.
        /// </summary>
        Lazy<IPDFBridge> this[string key] { get; }

        IEnumerable<string> Keys { get; }
    }
}
