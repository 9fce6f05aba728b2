using System.Linq;

namespace FenveZa.Comms
{
  #region ParameterAccessStatus
  /// <summary>
  /// The types of status that can be returned from read/write responses
  /// </summary>
  /// <remarks>You must not insert things into the middle of this list unless you intend to change the
  /// official status values</remarks>
  public enum ParameterAccessStatus
  {
    /// <summary>
    /// Values are fixed; zero and positives mean success, negatives mean failure.
    /// </summary>
    OK = 0,
    Converted = 1,
    Clamped = 2,
    InvalidAddressType = -1,
    Timeout = -2,
    AccessDenied = -3,
    DoesNotExist = -4,
    InvalidDataType = -5,
    ReadFail = -6,
    WriteFail = -7,
    NotReadable = -8,
    NotWritable = -9,
    OverRange = -10,
    InvalidRequest = -11,
    ResponseTooBig = -12,
    InvalidDecimalPlaces = -13,
  }
  #endregion
}
