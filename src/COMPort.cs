/*
 * Pairs a serial port number with an optional baud rate.
 */
using CTCOMMSSERVERLib;

namespace FenveZa.CommsServer
{
  public struct COMPort
  {
    public int PortNumber;
    public BaudRate.T_BAUD_RATE? BaudRate;
  }
}
