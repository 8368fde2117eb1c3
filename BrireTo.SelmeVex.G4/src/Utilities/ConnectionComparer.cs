/*
 * Treats connections as equal when meter type and serial number match, ignoring instance identity.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SelmeVex.G4.Utilities;

public class ConnectionComparer : EqualityComparer<ILDConnection>
{
    public override bool Equals(ILDConnection x, ILDConnection y)
    {
        return x.MeterType == y.MeterType && x.SerialNumber == y.SerialNumber;
    }

    public override int GetHashCode(ILDConnection obj)
    {
        // Uses exactly the fields Equals compares, keeping equal connections' hashes equal.
        return HashCode.Combine(obj.MeterType, obj.SerialNumber);
    }
}
