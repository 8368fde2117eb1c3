/*
 * Maps keys to lazily created PDF bridges. Reading a missing key returns null, and assigning adds
 * or replaces the entry.
 */
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.G4.Core
{
    public class SavePdfBridgeCollection : IPdfBridgeCollection
    {
        private Dictionary<string, Lazy<IPDFBridge>> _instances = new Dictionary<string, Lazy<IPDFBridge>>();
        public Lazy<IPDFBridge> this[string key] { get => _instances.GetValueOrDefault(key); set => _instances[key] = value; }

        public IEnumerable<string> Keys => _instances.Keys;
    }
}
