using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Attribute carrying one integer index, set only through its constructor.
    /// </summary>
    public class IndexOfAttribute : Attribute
    {
	    public virtual int Index { get; }

	    public IndexOfAttribute(int index)
	    {
		    Index = index;
	    }
    }
}
