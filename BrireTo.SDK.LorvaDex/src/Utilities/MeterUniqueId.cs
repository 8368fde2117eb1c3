/*
 * Describes one known meter: how it is identified and reached, and its current connection status,
 * with two notions of equality. IsSameMeter decides whether two entries refer to the same physical
 * meter, while IsIdenticalTo, which Equals also uses, compares the stored fields. The copy
 * constructor duplicates an entry but starts it unverified.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class MeterUniqueId : IEquatable<MeterUniqueId>
{
    /// <summary>
    /// These are flags, so a meter may list both USB and TCP/IP; IsAvailConnection tests for them.
    /// </summary>
    [Flags]
    public enum AvailConnTypes
    {
        USB = 0x0001,
        TCPIP = 0x0002
    }

    public enum ConnectionStates
    {
        TcpConnected = 0,
        UsbConnected = 1,
        SerialConnected = 2,
        AnalogConnected = 3,
        TcpVisible = 4,
        UsbVisible = 5,
        Known = 6,
        Unknown = 7,
        TcpUpgrading = 8,
        UsbUpgrading = 9
    }

    /// <summary>
    /// Creates a default entry: unknown model, empty strings and the Known state.
    /// </summary>
    public MeterUniqueId()
    {
        MeterName = String.Empty;
        Model = MeterType.Unknown;
        SerialNumber = String.Empty;
        IpAddress = String.Empty;
        Port = 0;
        Password = String.Empty;
        LastConnected = String.Empty;
        AvailConnections = 0;
        ConnectionState = ConnectionStates.Known;
        Favored = false;
        IpAddressVerified = false;
    }

    public MeterUniqueId(MeterType type, string serNum, string ipAddress, ushort port)
    {
        MeterName = String.Empty;
        Model = type;
        SerialNumber = serNum;
        IpAddress = ipAddress;
        Port = port;
        Password = String.Empty;
        LastConnected = String.Empty;
        AvailConnections = 0;
        ConnectionState = ConnectionStates.Known;
        Favored = false;
        IpAddressVerified = false;
    }

    public MeterUniqueId(string meterName, MeterType type, string serNum, string ipAddress, ushort port,
                         string password, AvailConnTypes availConns, ConnectionStates connState, bool favored)
    {
        MeterName = meterName;
        Model = type;
        SerialNumber = serNum;
        IpAddress = ipAddress;
        Port = port;
        Password = password;
        LastConnected = String.Empty;
        // AvailConnections starts at 0, so this simply assigns availConns.
        AvailConnections |= availConns;
        ConnectionState = connState;
        Favored = favored;
        IpAddressVerified = false;
    }

    /// <summary>
    /// Copies every field except UsbId, which stays 0, and IpAddressVerified, which is reset to
    /// false.
    /// </summary>
    public MeterUniqueId(MeterUniqueId meter)
    {
        ID = meter.ID;
        MeterName = meter.MeterName;
        Model = meter.Model;
        SerialNumber = meter.SerialNumber;
        IpAddress = meter.IpAddress;
        Port = meter.Port;
        Password = meter.Password;
        LastConnected = meter.LastConnected;
        AvailConnections = meter.AvailConnections;
        ConnectionState = meter.ConnectionState;
        Favored = meter.Favored;
        IpAddressVerified = false;
    }

    public int ID { get; set; }
    public string MeterName { get; set; }
    public MeterType Model { get; set; }
    public string SerialNumber { get; set; }
    public string IpAddress { get; set; }
    public ushort Port { get; set; }
    public string Password { get; set; }
    public int UsbId { get; set; }
    public AvailConnTypes AvailConnections { get; set; }
    public ConnectionStates ConnectionState { get; set; }
    public bool Favored { get; set; }
    public string LastConnected { get; set; }
    public bool IpAddressVerified { get; set; } = false;

    /// <summary>
    /// Two entries are the same meter when their models match and either their serial numbers match
    /// or their address and port match. Two entries with the same model and empty serials therefore
    /// count as the same meter.
    /// </summary>
    public bool IsSameMeter(MeterUniqueId other)
    {
        var match = false;

        // Fundamentally, meters are uniquely defined by 
        // model and serial #
        if (Model == other.Model)
        {
            // otherwise they match by their network address and port
            if (SerialNumber == other.SerialNumber || (IpAddress == other.IpAddress && Port == other.Port))
                match = true;
        }

        return match;
    }

    /// <summary>
    /// Compares ID, name, model, serial, address, port, password, last connection, available
    /// connections and Favored. ConnectionState, UsbId and IpAddressVerified are not compared, so
    /// entries differing only in those count as identical.
    /// </summary>
    public bool IsIdenticalTo(MeterUniqueId other)
    {
        var compare = true;

        compare = ID == other.ID ? compare : false;
        compare = MeterName == other.MeterName ? compare : false;
        compare = Model == other.Model ? compare : false;
        compare = SerialNumber == other.SerialNumber ? compare : false;
        compare = IpAddress == other.IpAddress ? compare : false;
        compare = Port == other.Port ? compare : false;
        compare = Password == other.Password ? compare : false;
        compare = LastConnected == other.LastConnected ? compare : false;
        compare = AvailConnections == other.AvailConnections ? compare : false;
        compare = Favored == other.Favored ? compare : false;

        return compare;
    }

    // IEquitable implementation
    public bool Equals(MeterUniqueId other)
    {
        return IsIdenticalTo(other);
    }

    /// <summary>
    /// True only when every bit of connType is set; asking for USB | TCPIP needs both.
    /// </summary>
    public bool IsAvailConnection(MeterUniqueId.AvailConnTypes connType)
    {
        return (AvailConnections & connType) == connType;
    }
}
