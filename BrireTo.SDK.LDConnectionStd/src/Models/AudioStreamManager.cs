/*
 * An empty class whose only member is a parameterless constructor, so it holds no state.
 */
using Microsoft.Win32;

namespace BrireTo.SDK.LDConnectionStd.Models
{
    public class AudioStreamManager
    {
        public AudioStreamManager()
        {

        } // constructor
       
    } // class
}
