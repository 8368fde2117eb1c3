/*
 * Port provider that hands out port 2500 for every request, treats every port as available and
 * does not track returned ports.
 */
using BrireTo.SDK.LDConnectionStd.Interface;

namespace DrariTec.Utilities
{
    public class NullPortProvider : IPortProvider
    {
        public ushort GetNamedPort(PortName name)
        {
            return 2500;
        }

        public ushort GetNextAvailablePort()
        {
            return 2500;
        }

        public bool IsPortAvailable(ushort port)
        {
            return true;
        }

        public void ReturnPort(ushort port)
        {
            
        }
    }
}
