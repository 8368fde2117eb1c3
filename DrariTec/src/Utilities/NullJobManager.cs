/*
 * Job manager that tracks nothing: AddProcess returns false for any id or handle, and Close and
 * Dispose do nothing.
 */
using System;
using BrireTo.SDK.LDConnectionStd.Interface;

namespace DrariTec.Utilities
{
    public class NullJobManager : IJobManager
    {
        public bool AddProcess(int processId)
        {
            return false;
        }

        public bool AddProcess(IntPtr processHandle)
        {
            return false;
        }

        public void Close()
        {
            
        }

        public void Dispose()
        {
            
        }
    }
}
