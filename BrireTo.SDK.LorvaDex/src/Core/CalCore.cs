/*
 * Declares an internal class whose only member is a parameterless constructor.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BrireTo.SDK.LorvaDex.Extension;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Core;

internal class CalCore
{
    public CalCore()
    {
    }
}
