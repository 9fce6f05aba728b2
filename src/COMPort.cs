using CTCOMMSSERVERLib;

namespace FenveZa.CommsServer
{
  public struct COMPort
  {
    /// <summary>
    /// Pairs a COM port number with an optional baud rate; a null baud rate means none has been
    /// given.
    /// </summary>
    public int PortNumber;
    public BaudRate.T_BAUD_RATE? BaudRate;
  }
}
