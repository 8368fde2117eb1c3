using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Class attribute naming a file block version; repeatable per class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FileVersionAttribute : Attribute
    {
        public SpartanFileBlockVersion Version;
    }
}
