/*
 * Describes a communications link as either RTU serial (a COM port and a baud rate) or Ethernet.
 * Equality and hashing follow that split: Ethernet ignores the serial settings, while RTU compares
 * both of them. PortManager uses Equals to find an existing shared port for a protocol, and it
 * keeps its own Clone of the caller's instance. Serialization writes and reads the three
 * properties under named keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Set the protocol
  /// </summary>
  [Serializable]
  [System.Diagnostics.DebuggerDisplay("{Value},{ComPort},{BaudRate}")]
  public class Protocol : ISerializable, ICloneable
  {
    public enum T_PROTOCOL
    {
      RTU,
      ETHERNET
    }

    public Protocol()
    {
      // The defaults give RTU on COM1 at 19200 baud.
      Value = T_PROTOCOL.RTU;
      BaudRate = global::FenveZa.CommsServer.BaudRate.T_BAUD_RATE.BAUD_19200;
      ComPort = 1;
    }

    public override bool Equals(object obj)
    {
      if (obj == null || !(obj is Protocol))
      {
        return false;
      }

      var other = obj as Protocol;
      // Any two Ethernet protocols match, even when their stored baud rates or COM ports differ.
      if (Value == Protocol.T_PROTOCOL.ETHERNET && other.Value == Protocol.T_PROTOCOL.ETHERNET)
      {
        return true;
      }
      // This is reached only when at most one side is Ethernet, so a mixed pair returns false
      // here.
      if (Value != Protocol.T_PROTOCOL.RTU || other.Value != Protocol.T_PROTOCOL.RTU)
      {
        return false;
      }

      return BaudRate == other.BaudRate && ComPort == other.ComPort;
    }

    public static Protocol EthernetProtocol()
    {
      return new Protocol { Value = T_PROTOCOL.ETHERNET };
    }

    public static Protocol RTUProtocol(int comPort, global::FenveZa.CommsServer.BaudRate.T_BAUD_RATE baudRate)
    {
      return new Protocol { Value = T_PROTOCOL.RTU, BaudRate = baudRate, ComPort = comPort };
    }

    public static Protocol DefaultRTUProtocol()
    {
      // Takes the first entry of the sorted port list, or port 0 when no ports are reported.
      var list = new List<ComPortInformation>(ComPortHelper.GetPorts());

      list.Sort();

      int port;
      if (list.Count > 0)
      {
        port = list[0].PortNumber;
      }
      else                
      {
        port = 0;
      }

      return RTUProtocol(port, global::FenveZa.CommsServer.BaudRate.T_BAUD_RATE.BAUD_19200);
    }

    /// <summary>
    /// Chains to the default constructor, then overwrites all three values from the keys that
    /// GetObjectData writes.
    /// </summary>
    protected Protocol(SerializationInfo info, StreamingContext context) : this()
    {
      if (info == null)
      {
        throw new ArgumentNullException("info");
      }

      BaudRate = (global::FenveZa.CommsServer.BaudRate.T_BAUD_RATE)info.GetValue("BaudRate", typeof(global::FenveZa.CommsServer.BaudRate.T_BAUD_RATE));
      Value = (T_PROTOCOL)info.GetValue("Protocol", typeof(T_PROTOCOL));
      ComPort = (int)info.GetValue("ComPort", typeof(int));
    }

    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      if (info == null)
      {
        throw new ArgumentNullException("info");
      }

      info.AddValue("BaudRate", this.BaudRate, typeof(global::FenveZa.CommsServer.BaudRate.T_BAUD_RATE));
      info.AddValue("Protocol", Value, typeof(T_PROTOCOL));
      info.AddValue("ComPort", ComPort);
    }

    public object Clone()
    {
      // All three properties are value types, so the shallow copy is fully independent of the
      // original.
      return MemberwiseClone();
    }
    public override int GetHashCode()
    {
      // Ethernet hashes on its kind alone, as Equals ignores BaudRate and ComPort there.
      int hash = Value.GetHashCode();
      if (Value == T_PROTOCOL.ETHERNET)
      {
        return hash;
      }
      hash = (hash * 397) ^ BaudRate.GetHashCode();
      hash = (hash * 397) ^ ComPort;

      return hash;
    }

    public override string ToString()
    {
      if (Value == T_PROTOCOL.ETHERNET)
      {
        return "Ethernet";
      }

      // For example, an RTU protocol on port 3 gives text starting "RTU;COM3;", followed by the
      // baud rate.
      return string.Format("RTU;COM{0};{1}", ComPort, BaudRate);
    }

    public T_PROTOCOL Value { get; set; }

    public BaudRate.T_BAUD_RATE BaudRate { get; set; }

    public int ComPort { get; set; }
  }
}
