/*
 * Declares two interfaces: one with a parameterless Test method, and one exposing a settable JSON
 * object.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IRough
    {
        void Test();
    }

    public interface IChartInfo
    {
        /// <summary>
        /// Implementers must allow the whole object to be replaced, not only read.
        /// </summary>
        JObject ChartData { get; set; }
    }
}
