/*
 * Marker attribute that carries no data, applies only to methods, may appear several times on one
 * method, and is not inherited by overrides.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public sealed class UsedByJSAttribute : Attribute
{
        public UsedByJSAttribute()
        {

        }
    }

}
