/*
 * Lists the serial ports Windows reports as present and turns their names into ComPortInformation
 * values. EnumerateDevices uses the SetupAPI to map a device class name to its GUID, open the set
 * of present devices in that class, and read the friendly name, or failing that the description,
 * of the device at one index. GetPorts walks the indexes of the "Ports" class from 0 until an
 * empty name comes back, keeping only names that contain COM followed by digits.
 * ComPortInformation splits such a name into a description and a port number, orders ports by
 * number, and treats two ports as equal when both number and description match.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace FenveZa.CommsServer
{
    public static class ComPortHelper
    {

        #region Constant
        /// <summary>
        /// Flag for SetupDiGetClassDevsA that limits the returned set to devices currently present.
        /// </summary>
        private const int DigcfPresent = 2; 
        /// <summary>
        /// Used both as the StringBuilder capacity and as the buffer size passed to the registry
        /// property calls.
        /// </summary>
        private const int MaxDevLen = 1000; 
        /// <summary>
        /// Registry property codes: the friendly name is read first and the device description is
        /// the fallback.
        /// </summary>
        private const int SpdrpFriendlyname = 12;
        private const int SpdrpDevicedesc = 0;
        #endregion

        #region Private methods
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiClassGuidsFromNameA(
            string className,
            ref Guid guids,
            uint classNameSize,
            ref uint reqSize);

        [DllImport("setupapi.dll")]
        private static extern IntPtr SetupDiGetClassDevsA(
            ref Guid classGuid,
            uint enumerator,
            IntPtr hwndParent,
            uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet,
            uint memberIndex,
            SpDevinfoData deviceInfoData);

        [DllImport("setupapi.dll")]
        private static extern bool SetupDiDestroyDeviceInfoList(
            IntPtr deviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyA(
            IntPtr deviceInfoSet,
            SpDevinfoData deviceInfoData,
            uint property,
            uint propertyRegDataType,
            StringBuilder propertyBuffer,
            uint propertyBufferSize,
            IntPtr requiredSize);

        [StructLayout(LayoutKind.Sequential)]
        private class SpDevinfoData
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public ulong Reserved;
        }

        /// <summary>
        /// Gets the name of the device at the given index within the given device class
        /// </summary>
        /// <param name="deviceIndex">The index of the device</param>
        /// <param name="className">The device class name</param>
        /// <returns>The device name, or an empty string if there is no device at the index</returns>
        /// <exception cref="ArgumentException">Thrown if the class name is incorrect. </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the device registry information is not accessible, or if
        /// the device name is not in the registry, or if the registry access fails
        /// </exception>
        private static string EnumerateDevices(uint deviceIndex, string className)
        {
            uint requiredSize = 0;
            var guid = new Guid[1];
            var deviceInfoData = new SpDevinfoData();
            var devName = new StringBuilder();

            // The first call passes a list size of 0 to learn how many GUIDs the class name maps
            // to. requiredSize stays 0 when the name maps to none, and that case is rejected
            // below.
            bool stat = SetupDiClassGuidsFromNameA(className, ref guid[0], requiredSize, ref requiredSize);

            // handling exceptions may have been better
            if (requiredSize == 0)
            {
                throw (new ArgumentException("Invalid class name", "className"));
            }

            if (!stat)
            {
                // If the first call failed for lack of room, the array is regrown to requiredSize
                // entries and the call repeated; only guid[0] is used afterwards.
                guid = new Guid[(int) requiredSize];
                stat = SetupDiClassGuidsFromNameA(className, ref guid[0], requiredSize, ref requiredSize);
                if (!stat || requiredSize == 0)
                {
                    throw (new ArgumentException("Invalid class name", "className"));
                }
            }
            
            // Opens the set of present devices in the first matching class; -1 is the invalid
            // handle value.
            IntPtr info = SetupDiGetClassDevsA(ref guid[0], 0, IntPtr.Zero, DigcfPresent);
            if (info.ToInt32() == -1)
            {
                throw (new InvalidOperationException(
                    string.Format("Device information is unavailable for device {0}", guid[0])));
            }

            // The size of the native structure: 4 + 16 + 4 + 4 bytes on 32-bit Windows, and 32 on
            // 64-bit, where the pointer-sized Reserved field is 8 bytes and aligned to 8.
            deviceInfoData.cbSize = IntPtr.Size == 8 ? 32 : 28;
            deviceInfoData.DevInst = 0;
            deviceInfoData.ClassGuid = System.Guid.Empty;
            deviceInfoData.Reserved = 0;

            // A failure here is taken as running past the last device. The set is closed and an
            // empty string returned, which is the signal GetPorts uses to stop.
            if (!SetupDiEnumDeviceInfo(info, deviceIndex, deviceInfoData))
            {
                SetupDiDestroyDeviceInfoList(info);
                return (string.Empty);
            }

            devName.Capacity = MaxDevLen;

            // The && short-circuits, so the description is read only when the friendly name cannot
            // be. The set is closed and an exception thrown only when both reads fail.
            if (!SetupDiGetDeviceRegistryPropertyA(info,
                                                   deviceInfoData,
                                                   SpdrpFriendlyname,
                                                   0,
                                                   devName,
                                                   MaxDevLen,
                                                   IntPtr.Zero)
                && !SetupDiGetDeviceRegistryPropertyA(info,
                                                      deviceInfoData,
                                                      SpdrpDevicedesc,
                                                      0,
                                                      devName,
                                                      MaxDevLen,
                                                      IntPtr.Zero))
            {
                SetupDiDestroyDeviceInfoList(info);
                throw (new InvalidOperationException(string.Format("Incorrect device name {0}", devName)));
            }

            SetupDiDestroyDeviceInfoList(info);
            return (devName.ToString());
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the information for all serial ports present
        /// </summary>
        public static List<ComPortInformation> GetPorts()
        {
            // Indexes start at 0 and rise by one per device. The walk ends at the first empty
            // name, and exceptions from EnumerateDevices are not caught here.
            uint portsIndex = 0;
            string comPort = EnumerateDevices(portsIndex++, "Ports");
            var comPortsList = new List<ComPortInformation>();

            while (!comPort.Equals(""))
            {
                // A name such as "USB Serial Port (COM3)" is kept; a device whose name lacks COM
                // and digits is skipped without ending the walk.
                if(ComPortInformation.IsValidFriendlyName(comPort))
                    comPortsList.Add(new ComPortInformation(comPort));
                comPort = EnumerateDevices(portsIndex++, "Ports");
            }

            return comPortsList;
        }

        /// <summary>
        /// This is an iterator, so the device walk runs only when the result is first enumerated.
        /// Ports are sorted through CompareTo, i.e. by number, so COM3 is yielded before COM10.
        /// </summary>
        public static IEnumerable<string> GetComPortNumbers()
        {
            var filteredPortInfoList = new List<ComPortInformation>(10);

            foreach (var portInfo in GetPorts())
            {
                filteredPortInfoList.Add(portInfo);
            }
            filteredPortInfoList.Sort();
            foreach (var portInfo in filteredPortInfoList)
            {
                yield return portInfo.PortName;
            }
        }

        /// <summary>
        /// Walks all devices again on every call and returns the first port with that number, or
        /// null when none matches.
        /// </summary>
        public static ComPortInformation GetInformationForPort(int portNumber)
        {
            foreach (var comPortInformation in GetPorts())
            {
                if(comPortInformation.PortNumber == portNumber)
                    return comPortInformation;
            }
            return null;
        }

        #endregion
    }

    public class ComPortInformation : IComparable<ComPortInformation>
    {
        #region Private members

        private int _portNumber;

        #endregion

        #region Public members

        public string Description { get; private set; }
        public int PortNumber
        {
            get { return _portNumber; }
            // Negative numbers throw InvalidDataException, so a -1 parse result can never be
            // stored.
            private set
            {
                if (value < 0)
                    throw (new System.IO.InvalidDataException("Port number cannot be less than zero"));
                _portNumber = value;
            }
        }

        public string PortName
        {
            get { return string.Format(@"COM{0}", PortNumber); }
        }

        /// <summary>
        /// Example: description "USB Serial Port" and port 3 give "USB Serial Port (COM3)", which
        /// the friendly-name constructor parses back into the same two values.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                return string.Format(@"{0} ({1})", Description, PortName);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The name is validated before parsing. IsValidFriendlyName matches exactly the strings
        /// the parsing pattern matches, so the parser's -1 result is not reached from here.
        /// </summary>
        public ComPortInformation(string friendlyName)
        {
            if(!IsValidFriendlyName(friendlyName))
                throw (new System.IO.InvalidDataException("Port friendly name not in correct format"));
            string description;
            PortNumber = GetPortNumberAndDescriptionFromFriendlyName(friendlyName, out description);
            Description = description;
        }

        public ComPortInformation(string description, int portNumber)
        {
            Description = description;
            PortNumber = portNumber;
        }

        #endregion

        #region Public methods

        #region Static methods
        /// <summary>
        /// Friendly name in the form of
        /// Com Device Name (COM1)
        /// </summary>
        public static bool IsValidFriendlyName(string friendlyName)
        {
            // The pattern is unanchored, so COM followed by one to three digits anywhere in the
            // name is enough; the brackets of the documented form are not required.
            return Regex.IsMatch(friendlyName, @".*COM\d{1,3}");
        }

        /// <summary>
        /// Friendly name in the form of
        /// Com Device Name (COM1)
        /// </summary>
        public static int GetPortNumberAndDescriptionFromFriendlyName(string friendlyName, out string description)
        {
            // The greedy Description group moves the match to the last COM followed by digits, and
            // at most three digits are read. Trace: "USB Serial Port (COM12)" gives "USB Serial
            // Port (", which is trimmed of trailing '(' and spaces to "USB Serial Port", with port
            // 12. With no match, this returns -1 and an empty description.
            var regex = new Regex(@"(?<Description>.*)COM(?<PortNumber>\d{1,3})");

            if (regex.IsMatch(friendlyName))
            {
                var match = regex.Match(friendlyName);
                description = match.Groups["Description"].Value.TrimEnd(new[]{'(', ' '});
                return int.Parse(match.Groups["PortNumber"].Value);
            }
            description = string.Empty;
            return -1;
    
        }

        #endregion

        #region Standard overrides
        /// <summary>
        /// Ordering uses the port number only, so two ports with the same number but different
        /// descriptions compare as 0 even though Equals is false. A null other compares as greater,
        /// which sorts nulls after every port.
        /// </summary>
        public int CompareTo(ComPortInformation other)
        {
            if(other==null)
                return -1;
            if (Equals(other))
                return 0;
            if (PortNumber < other.PortNumber)
            {
                return -1;
            }
            if (PortNumber > other.PortNumber)
            {
                return 1;
            }
            return 0;

        }

        public bool Equals(ComPortInformation other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Descriptions are compared with static Equals, so two null descriptions count as
            // equal.
            return other._portNumber == _portNumber && Equals(other.Description, Description);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type is required, so an instance of a derived class never equals a
            // ComPortInformation.
            return obj.GetType() == typeof (ComPortInformation) && Equals((ComPortInformation) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiplication wrap instead of throwing. The hash mixes the
                // same two fields that Equals compares, so equal ports get equal hashes.
                return (_portNumber*397) ^ Description.GetHashCode();
            }
        }

        /// <summary>
        /// Static Equals handles null on either side before calling the overridden Equals, so two
        /// nulls compare equal.
        /// </summary>
        public static bool operator ==(ComPortInformation left, ComPortInformation right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ComPortInformation left, ComPortInformation right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            return FriendlyName;
        }

        #endregion
 

        #endregion
    }
}
