/*
 * Zero is Ok, and the values 1 to 7 each name one failure, from unrecognised format through to
 * timeout.
 */
namespace FenveZa.CommsServer
{
    public enum SmlProcessingResult
    {
        Ok = 0x00,
        FailedUnrecognisedFormat = 0x01,
        FailedUnsupportedVersion = 0x02,
        FailedCrc = 0x03,
        SectionCountMismatch = 0x4,
        InvalidSectionResponse = 0x5,
        FailedNotRegistered = 0x6,
        Timeout= 0x7
    }
}
