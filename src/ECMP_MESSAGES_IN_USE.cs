/*
 * Builds the outgoing byte payloads and parses the incoming frames for a set of ECMP message
 * pairs: object info, identify, the keep-alive info message, get-next-objects, and file exists,
 * open, read, write and info. Each request class holds the data the client wants to send. Its
 * ToBytes turns that data into a payload, and it declares its message id and, where it differs
 * from the base, its own timeout. Each response class has a static CreateFrom that walks a frame
 * from a start offset, advancing one shared cursor field by field through ByteManipulators
 * helpers, and fills a public response object. The file messages depend on call order: an open
 * response yields the handle that the read, write and info requests then carry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;

namespace FenveZa.CommsServer
{ 
//get object info message
/*****************************************************************************************************/
    internal class ECMPObjectInfoMessageRequest : ECMPMessageRequestBase//   REQ_OBJECT_INFO_MESSAGE_ID
    {
        /// <summary>
        /// The request data that ToBytes serializes; the constructor gives it defaults and the
        /// Create factories then overwrite the fields they need.
        /// </summary>
        public ECMPObjectInfoRequest Request {get;set;}

        public ECMPObjectInfoMessageRequest()
        {
            Request = new ECMPObjectInfoRequest();
        }

        /// <summary>
        /// Menu-level factory: only Menu and InfoType are set, and Parameter keeps its default of
        /// 0. ToBytes writes a zero parameter slot for this info type anyway.
        /// </summary>
        public static ECMPObjectInfoMessageRequest CreateMinInMenu (int TheMenu)
        {
            ECMPObjectInfoMessageRequest Request = new ECMPObjectInfoMessageRequest();
            Request.Request.Menu = TheMenu;                                 //Menu to read min in
            Request.Request.InfoType = T_INFO_TYPE.MIN_IN_MENU;             //request min in menu info
            return Request;
        }

        public static ECMPObjectInfoMessageRequest CreateMaxInMenu(int TheMenu)
        {
            ECMPObjectInfoMessageRequest Request = new ECMPObjectInfoMessageRequest();
            Request.Request.Menu = TheMenu;                                 //Menu to read max in
            Request.Request.InfoType = T_INFO_TYPE.MAX_IN_MENU;             //request max in menu info
            return Request;
        }

        /// <summary>
        /// This factory and the next three set both Menu and Parameter, because ToBytes writes both
        /// fields into the frame for PARAM_FORMAT, MIN_VALUE, MAX_VALUE and UNITS.
        /// </summary>
        public static ECMPObjectInfoMessageRequest CreateParamFormat(int TheMenu, int TheParameter)
        {
            ECMPObjectInfoMessageRequest Request = new ECMPObjectInfoMessageRequest();
            Request.Request.Menu = TheMenu;                                 //Parameter in Menu
            Request.Request.Parameter = TheParameter;                       //Parameter
            Request.Request.InfoType = T_INFO_TYPE.PARAM_FORMAT;            //request number of decimal places
            return Request;
        }

        public static ECMPObjectInfoMessageRequest CreateMinParamValue(int TheMenu, int TheParameter)
        {
            ECMPObjectInfoMessageRequest Request = new ECMPObjectInfoMessageRequest();
            Request.Request.Menu = TheMenu;                                 //Parameter in Menu
            Request.Request.Parameter = TheParameter;                       //Parameter
            Request.Request.InfoType = T_INFO_TYPE.MIN_VALUE;               //request min value
            return Request;
        }

        public static ECMPObjectInfoMessageRequest CreateMaxParamValue(int TheMenu, int TheParameter)
        {
            ECMPObjectInfoMessageRequest Request = new ECMPObjectInfoMessageRequest();
            Request.Request.Menu = TheMenu;                                 //Parameter in Menu
            Request.Request.Parameter = TheParameter;                       //Parameter
            Request.Request.InfoType = T_INFO_TYPE.MAX_VALUE;               //request max value
            return Request;
        }

        public static ECMPObjectInfoMessageRequest CreateUnits(int TheMenu, int TheParameter)
        {
            ECMPObjectInfoMessageRequest Request = new ECMPObjectInfoMessageRequest();
            Request.Request.Menu = TheMenu;                                 //Parameter in Menu
            Request.Request.Parameter = TheParameter;                       //Parameter
            Request.Request.InfoType = T_INFO_TYPE.UNITS;                   //request units
            return Request;
        }

        /// <summary>
        /// Writes into an oversized 50-byte scratch buffer, then copies out only the num_bytes
        /// actually used. The frame is always two addressing bytes and one info type byte, followed
        /// by two 16-bit slots. Only what goes into those slots changes. For example,
        /// CreateParamFormat(5, 12) produces the header, then 5 and then 12, each written by the
        /// big-endian INT16 helper.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[50];
            int num_bytes = 0;

            bytes[0] = 0;                   //MSB of the addressing scheme (Group-parameter) (0)
            bytes[1] = 1;                   //LSB of the addressing scheme (Menu-parameter)  (1)
            bytes[2] = (byte)Request.InfoType;      //the info type
            num_bytes = 3;

            // Chooses what fills the two 16-bit slots. Info types with no case here, such as
            // FIRST_MENU, LAST_MENU or DATABASE_VERSION_INFO, fall to default and get both slots
            // zeroed.
            switch (Request.InfoType)
            {
                case T_INFO_TYPE.PARAM_FORMAT:
                case T_INFO_TYPE.MIN_VALUE:
                case T_INFO_TYPE.MAX_VALUE:
                case T_INFO_TYPE.UNITS:
                case T_INFO_TYPE.DATA_TYPE:
                    //Add menu and parameter
                    ByteManipulators.ToBigEndianBytesINT16(bytes, ref num_bytes, Request.Menu);
                    ByteManipulators.ToBigEndianBytesINT16(bytes, ref num_bytes, Request.Parameter);
                    break;
                case T_INFO_TYPE.MIN_IN_MENU:
                case T_INFO_TYPE.MAX_IN_MENU:
                case T_INFO_TYPE.MENU_CUSTOMISATION_INFO:
                    //Add menu only
                    ByteManipulators.ToBigEndianBytesINT16(bytes, ref num_bytes, Request.Menu);
                    // The parameter slot is still written, as zero, so menu-level requests keep
                    // the same layout as parameter-level ones.
                    ByteManipulators.ToBigEndianBytesINT16(bytes, ref num_bytes, 0);
                    break;
                default:
                    //default to add Config file information
                    ByteManipulators.ToBigEndianBytesINT16(bytes, ref num_bytes, 0);
                    ByteManipulators.ToBigEndianBytesINT16(bytes, ref num_bytes, 0);
                    break;
            }

            //correctly load outgoing data
            byte[] my_bytes = new byte[num_bytes];
            // Trims the scratch buffer to the bytes written, so the returned payload has no
            // trailing zero padding from the 50-byte buffer.
            for (int i = 0; i < num_bytes; i++)
            {
                my_bytes[i] = bytes[i];
            }
            return my_bytes;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_OBJECT_INFO_MESSAGE_ID;
        }
        
    }

    internal class ECMPObjectInfoMessageResponse : ECMPMessageResponseBase//   RSP_OBJECT_INFO_MESSAGE_ID
    {
        public ECMPObjectInfoResponse Response {get;set;}

        public ECMPObjectInfoMessageResponse()
        {
            // The response object starts with a null Request link; CreateFrom fills only the
            // decoded fields, not the request.
            Response = new ECMPObjectInfoResponse(null);
        }

        /// <summary>
        /// Frame layout from From: an item count byte, a signed status byte, then, if the count is
        /// nonzero, an info type byte and a payload whose shape depends on that type. From is
        /// advanced past each field as it is read.
        /// </summary>
        public static ECMPObjectInfoMessageResponse CreateFrom (byte[] Frame, int From, int Length)
        {
            ECMPObjectInfoMessageResponse Response = new ECMPObjectInfoMessageResponse();


            int num_items = Frame[From];
            From++;

            // The (sbyte) cast turns bytes from 128 to 255 into negative numbers before the enum
            // cast, so 0xFF becomes -1 rather than 255.
            Response.Response.OverallStatus = (T_PARAMETER_ACCESS_STATUS)(sbyte)Frame[From];
            From++;

            // With a zero item count only OverallStatus is set; InfoType and all value fields keep
            // the defaults of ECMPObjectInfoResponse.
            if (num_items > 0)
            {
                //read info type
                T_INFO_TYPE info_type = (T_INFO_TYPE)Frame[From];
                From++;

                //set return data
                int int_value = 0;
                // InfoType is stored before the switch, so an info type with no case below is
                // still reported, just with no value filled in.
                Response.Response.InfoType = info_type;
                switch (info_type)
                {
                    case T_INFO_TYPE.PARAM_FORMAT:
                        // Parameter format arrives as a 32-bit field, while menu numbers below are
                        // 16-bit and the data type is 8-bit.
                        ByteManipulators.FromBigEndianBytesINT32(Frame, ref From, out int_value);
                        Response.Response.ParamFormat = int_value;
                        break;
                    case T_INFO_TYPE.MIN_VALUE:
                    case T_INFO_TYPE.MAX_VALUE:
                        // ParameterValue.CreateValue reads the value and moves From past it
                        // through the ref argument, so the cursor stays correct for whatever
                        // follows.
                        Response.Response.ParamValue = ParameterValue.CreateValue(Frame, ref From);
                        break;
                    case T_INFO_TYPE.MIN_IN_MENU:
                    case T_INFO_TYPE.MAX_IN_MENU:
                    case T_INFO_TYPE.FIRST_MENU:
                    case T_INFO_TYPE.LAST_MENU:
                        // First, last, min and max menu answers share one 16-bit field stored in
                        // MenuValue; InfoType tells which one it is.
                        ByteManipulators.FromBigEndianBytesINT16(Frame, ref From, out int_value);
                        Response.Response.MenuValue = int_value;
                        break;
                    case T_INFO_TYPE.DATA_TYPE:
                        ByteManipulators.FromBigEndianBytesINT8(Frame, ref From, out int_value);
                        Response.Response.DataType = (T_PARAMETER_ACCESS_DATA)int_value; 
                        break;
                    case T_INFO_TYPE.UNITS:
                        // Units start with one id byte. A string follows only when the id equals
                        // CUSTOM, so ParamUnits stays unset for every other units id.
                        Response.Response.ParamUnitsId = Frame[From];
                        From++;
                        if (Response.Response.ParamUnitsId == (int)T_PARAMETER_UNITS.CUSTOM)
                        {
                            string string_value = "";
                            ByteManipulators.FromBigEndianBytesSTRING(Frame, ref From, out string_value);
                            Response.Response.ParamUnits = string_value;
                        }
                        break;
                    case T_INFO_TYPE.MENU_CUSTOMISATION_INFO:
                        // Customisation info is a 16-bit version followed by a 32-bit CRC; reading
                        // them in this order keeps the cursor aligned.
                        ushort MenuVersion;
                        uint MenuCrc;
                        ByteManipulators.FromBigEndianBytesUINT16(Frame, ref From, out MenuVersion);
                        ByteManipulators.FromBigEndianBytesUINT32(Frame, ref From, out MenuCrc);
                        Response.Response.MenuVersion = MenuVersion;
                        Response.Response.MenuCRC = MenuCrc;
                        break;
                    case T_INFO_TYPE.DATABASE_VERSION_INFO:
                        // Four fields are read in a fixed order, 16-bit core version, 32-bit core
                        // CRC, 16-bit customisation version and 32-bit customisation CRC, into a
                        // fresh DatabaseVersionInfo. It is assigned to the response only after all
                        // four have been read.
                        ECMPObjectInfoResponse.DatabaseVersionInfo DatabaseVersion = new ECMPObjectInfoResponse.DatabaseVersionInfo();

                        ByteManipulators.FromBigEndianBytesUINT16(Frame, ref From, out DatabaseVersion.CoreVersion);
                        ByteManipulators.FromBigEndianBytesUINT32(Frame, ref From, out DatabaseVersion.CoreCRC);
                        ByteManipulators.FromBigEndianBytesUINT16(Frame, ref From, out DatabaseVersion.CustomisationVersion);
                        ByteManipulators.FromBigEndianBytesUINT32(Frame, ref From, out DatabaseVersion.CustomisationCRC);

                        Response.Response.DatabaseVersion = DatabaseVersion;
                        break;
                    // Unrecognised info types read nothing past the type byte.
                    default:
                        break;
                }
            }
            return Response;
        }
    }


    public class ECMPObjectInfoRequest : ECMPUserRequest
    {
        public T_INFO_TYPE InfoType { get; set; }
        public int Menu { get; set; }
        public int Parameter { get; set; }

        public ECMPObjectInfoRequest()
        {
            // Defaults mean that an untouched request asks for the maximum-in-menu value of menu
            // 0.
            InfoType = T_INFO_TYPE.MAX_IN_MENU;
            Menu = 0;
            Parameter = 0;
        }

        public ECMPObjectInfoRequest(T_INFO_TYPE TheInfoType, int TheMenu, int TheParameter)
        {
            InfoType = TheInfoType;
            Menu = TheMenu;
            Parameter = TheParameter;
        }
    };

/*****************************************************************************************************/
//identify Drive message
/*****************************************************************************************************/
    internal class ECMPIdentifyMessageRequest : ECMPMessageRequestBase//   REQ_IDENTIFY_MESSAGE_ID
    {
        /// <summary>
        /// The attribute list that ToBytes sends, one byte per attribute.
        /// </summary>
        public ECMPIdentifyRequest Request { get; set; }

        public ECMPIdentifyMessageRequest()
        {
            Request = new ECMPIdentifyRequest();
        }

        /// <summary>
        /// The list is appended to the one the constructor already made, and that list starts with
        /// PRODUCT_FAMILY. Passing [X] therefore produces a request holding PRODUCT_FAMILY followed
        /// by X.
        /// </summary>
        public static ECMPIdentifyMessageRequest CreateIdentify(IEnumerable<T_IDENTIFY_ATTRIBUTE> attributes)
        {
            ECMPIdentifyMessageRequest Request = new ECMPIdentifyMessageRequest();
            foreach (T_IDENTIFY_ATTRIBUTE attrib in attributes)
            {
                Request.Request.Attributes.Add(attrib);
            }
            return Request;
        }

        /// <summary>
        /// The payload is a count byte followed by one byte per attribute. For example, two
        /// attributes A and B give the 3 bytes 2, A, B. The count is cast to a single byte, so a
        /// count of 256 would be written as 0.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[1 + Request.Attributes.Count];
            bytes[0] = (byte)Request.Attributes.Count;
            for (int index = 0; index < Request.Attributes.Count; index++)
            {
                bytes[index + 1] = (byte)Request.Attributes[index];
            }
            return bytes;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_IDENTIFY_MESSAGE_ID;
        }

        /// <summary>
        /// Identify requests use their own IdentifyTimeout instead of the base timeout.
        /// </summary>
        public override int TimeoutMs()
        {
            return Timeouts().IdentifyTimeout;
        }
    }

    /// <summary>
    /// This class converts the bytes from the drive to a message
    /// </summary>
    internal class ECMPIdentifyMessageResponse : ECMPMessageResponseBase//   REQ_IDENTIFY_MESSAGE_ID
    {
        public ECMPIdentifyResponse Response { get; set; }

        public ECMPIdentifyMessageResponse()
        {
            // Attributes and AttributesData are not created here; CreateFrom assigns fresh
            // collections before it fills them.
            Response = new ECMPIdentifyResponse(null);
        }

        public static ECMPIdentifyMessageResponse CreateFrom(byte[] frame, int from, int length)
        {
            // The frame holds a category byte and one skipped byte. Product type and derivative
            // follow only for a DRIVE. Then come a 16-bit option id, the attribute count, and
            // an id and value for each attribute.
            ECMPIdentifyMessageResponse response = new ECMPIdentifyMessageResponse
            {
                Response = { Category = (T_IDENTIFY_CATEGORY)frame[from] }
            };
            from++;

            //skip dummy byte 
            from++;

            // Product type and derivative bytes are present only for the DRIVE category. For other
            // categories both stay 0, and the next bytes are already the option id.
            if (response.Response.Category == T_IDENTIFY_CATEGORY.DRIVE)
            {
                response.Response.ProductType = frame[from];
                from++;
                response.Response.DriveDerivative = frame[from];
                from++;
            }

            ushort optionId;
            ByteManipulators.FromBigEndianBytesUINT16(frame, ref from, out optionId);
            response.Response.OptionID = optionId;

            //now get number of attributes of data
            int number_of_attribs = frame[from];
            from++;

            // New collections are created on each parse and kept parallel: AttributesData[i] holds
            // the value of Attributes[i].
            response.Response.Attributes = new Collection<T_IDENTIFY_ATTRIBUTE>();
            response.Response.AttributesData = new Collection<string>();

            for (int index = 0; index < number_of_attribs; index++)
            {
                // Reads the attribute id byte and moves past it in one step; the id decides how
                // its value is encoded.
                T_IDENTIFY_ATTRIBUTE attribute = (T_IDENTIFY_ATTRIBUTE)frame[from++];
                response.Response.Attributes.Add(attribute);
                string string_value;
                // COLOUR_CODES carries two 32-bit integers instead of a string; every other
                // attribute carries a string.
                if (attribute == T_IDENTIFY_ATTRIBUTE.COLOUR_CODES)
                {
                    Int32 primary_colour;
                    Int32 secondary_colour;
                    ByteManipulators.FromBigEndianBytesINT32(frame, ref from, out primary_colour);
                    ByteManipulators.FromBigEndianBytesINT32(frame, ref from, out secondary_colour);
                    // Only the low 24 bits are used, as red, green and blue, and the top byte is
                    // ignored. For example, 0x00FF8000 gives R 255, G 128, B 0, and the
                    // three-argument Color.FromArgb sets alpha to 255.
                    response.Response.PrimaryColour = Color.FromArgb((primary_colour >> 16) & 0xFF, (primary_colour >> 8) & 0xFF, primary_colour & 0xFF);
                    response.Response.SecondaryColour = Color.FromArgb((secondary_colour >> 16) & 0xFF, (secondary_colour >> 8) & 0xFF, secondary_colour & 0xFF);
                    // The colours are also stored as text, so AttributesData gets one entry for
                    // this attribute and stays aligned with Attributes.
                    string_value = string.Format("{0},{1}",response.Response.PrimaryColour, response.Response.SecondaryColour);
                }
                else
                {
                    ByteManipulators.FromBigEndianBytesSTRING(frame, ref from, out string_value);
                }
                response.Response.AttributesData.Add(string_value);
            }

            return response;
        }
    }

    public class ECMPIdentifyRequest : ECMPUserRequest
    {
        /// <summary>
        /// Shortcut for the first attribute. The getter throws ApplicationException when the list
        /// is empty; the setter replaces the whole list with just this one value.
        /// </summary>
        public T_IDENTIFY_ATTRIBUTE Attribute
        {
            get
            {
                if (Attributes.Count > 0)
                {
                    return Attributes[0];
                }
                throw new ApplicationException("No Attribute Set");
            }
            set
            {
                Attributes.Clear();
                Attributes.Add(value);
            }
        }

        public Collection<T_IDENTIFY_ATTRIBUTE> Attributes { get; set; }

        /// <summary>
        /// Seeds PRODUCT_FAMILY, so a request built this way never starts with an empty list.
        /// </summary>
        public ECMPIdentifyRequest()
        {
            Attributes = new Collection<T_IDENTIFY_ATTRIBUTE>
            {
                T_IDENTIFY_ATTRIBUTE.PRODUCT_FAMILY
            };
        }

        public ECMPIdentifyRequest(T_IDENTIFY_ATTRIBUTE attribute)
        {
            Attributes = new Collection<T_IDENTIFY_ATTRIBUTE> { attribute };
        }

        /// <summary>
        /// Copies the attributes into a new collection, so later changes to the source sequence do
        /// not affect this request.
        /// </summary>
        public ECMPIdentifyRequest(IEnumerable<T_IDENTIFY_ATTRIBUTE> attributes)
        {
            Attributes = new Collection<T_IDENTIFY_ATTRIBUTE>();
            foreach (T_IDENTIFY_ATTRIBUTE attribute in attributes)
            {
                Attributes.Add(attribute);
            }
        }
    }

    public class ECMPIdentifyResponse : ECMPUserResponse
    {
        public ECMPIdentifyRequest Request { get; set; }                                    //Parameter to write
        public T_IDENTIFY_CATEGORY Category { get; set; }                                   //is the product software or solution
        /// <summary>
        /// ProductType and DriveDerivative are filled only when Category is DRIVE; otherwise they
        /// stay 0.
        /// </summary>
        public int ProductType { get; set; }                                                //is the drive family derivative
        public int DriveDerivative { get; set; }                                            //is the drive family derivative
        public int OptionID { get; set; }                                                   //the option id
        public Color PrimaryColour { get; set; }
        public Color SecondaryColour { get; set; }
        public Collection<T_IDENTIFY_ATTRIBUTE> Attributes { get; set; }                    //the list of attributes requested
        /// <summary>
        /// Same rules as the request's Attribute: it throws on an empty list, and setting it
        /// replaces the list.
        /// </summary>
        public T_IDENTIFY_ATTRIBUTE Attribute
        {
            get
            {
                if (Attributes.Count > 0)
                {
                    return Attributes[0];
                }
                throw new ApplicationException("No Attribute Set");
            }
            set
            {
                Attributes.Clear();
                Attributes.Add(value);
            }
        }

        public Collection<string> AttributesData { get; set; }                              //the list of values of attributes read

        /// <summary>
        /// Unlike Attribute, this returns null for an empty list instead of throwing; setting it
        /// replaces the list with one value.
        /// </summary>
        public string AttributeData
        {
            get
            {
                if (AttributesData.Count > 0)
                {
                    return AttributesData[0];
                }
                return null;
            }
            set
            {
                AttributesData.Clear();
                AttributesData.Add(value);
            }
        }

        /// <summary>
        /// Only Request is set. Attributes and AttributesData stay null until assigned, and both
        /// single-item shortcuts need those collections before use.
        /// </summary>
        public ECMPIdentifyResponse(ECMPIdentifyRequest TheRequest)
        {
            Request = TheRequest;
        }
    };

/*****************************************************************************************************/
//message to register that the comms layer is still active on the network
/*****************************************************************************************************/
    internal class ECMPInfoMessageRequest : ECMPMessageRequestBase//   REQ_INFO_MESSAGE_ID
    {
        public ECMPInfoMessageRequest()
        {
        }

        /// <summary>
        /// The message carries no payload; sending its message id is the whole request.
        /// </summary>
        internal override byte[] ToBytes()
        {
            return new byte[0];
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_INFO_MESSAGE_ID;
        }
    }

    internal class ECMPInfoMessageResponse : ECMPMessageResponseBase//   REQ_INFO_MESSAGE_ID
    {
        public ECMPInfoResponse Info { get; set; }

        public ECMPInfoMessageResponse()
        {
            Info = new ECMPInfoResponse(null);
        }

        /// <summary>
        /// Needs at least 6 bytes and returns null for a shorter frame, so callers must check for
        /// null. Each value is a big-endian 16-bit number built as high*256 + low; bytes 0x02, 0x00
        /// give a BufferSizeBytes of 512.
        /// </summary>
        public static ECMPInfoMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            if(Length >= 6)
            {
                ECMPInfoMessageResponse Response = new ECMPInfoMessageResponse();
                Response.Info.BufferSizeBytes = Frame[From]*256 + Frame[From + 1];
                Response.Info.MaxResponseTimeMs = Frame[From + 2] * 256 + Frame[From + 3];
                Response.Info.MaxHandlePeriods = Frame[From + 4] * 256 + Frame[From + 5];
                return Response;
            }
            return null;
        }
    }

    public class ECMPInfoRequest : ECMPUserRequest
    {
        public ECMPInfoRequest()
        {
        }
    };

    public class ECMPInfoResponse : ECMPUserResponse
    {
        public ECMPInfoRequest Request { get; set; }                     //Parameter to write
        public int BufferSizeBytes { get; set; }                        //max buffer size
        public int MaxResponseTimeMs { get; set; }                      //max response time
        public int MaxHandlePeriods { get; set; }                       //handle period

        public ECMPInfoResponse(ECMPInfoRequest TheRequest)
        {
            Request = TheRequest;
        }
    };

/*****************************************************************************************************/
//
//  Read(Get) Next Parameters Message Switch (MENUS)
//
/*****************************************************************************************************/
    internal class ECMPGetNextObjectsMessageRequest : ECMPMessageRequestBase//   REQ_GET_NEXT_OBJECTS_MESSAGE_ID
    {
        public ECMPGetNextObjectsRequest Request { get; set; }

        public ECMPGetNextObjectsMessageRequest()
        {
            Request = new ECMPGetNextObjectsRequest();
        }

        /// <summary>
        /// This overload builds the id from menu and parameter; the next one also takes a slot.
        /// </summary>
        public static ECMPGetNextObjectsMessageRequest CreateMessage(int TheMenu, int TheParameter)
        {
            ECMPGetNextObjectsMessageRequest Request = new ECMPGetNextObjectsMessageRequest();
            Request.Request.ParameterID = new ParameterID(TheMenu, TheParameter);
            return Request;
        }

        public static ECMPGetNextObjectsMessageRequest CreateMessage(int slot, int TheMenu, int TheParameter)
        {
            ECMPGetNextObjectsMessageRequest Request = new ECMPGetNextObjectsMessageRequest();
            Request.Request.ParameterID = new ParameterID(slot, TheMenu, TheParameter);
            return Request;
        }

        /// <summary>
        /// The buffer holds one scheme byte, the id's NumberOfTxBytes, and one trailing byte.
        /// Writing the id starts at index 1, and ParameterID.ToBytes advances num_bytes past the
        /// id, so num_bytes then points at the final slot.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[2 + Request.ParameterID.NumberOfTxBytes];
            //set the addressing scheme
            bytes[0] = (byte)Request.ParameterID.AddressingScheme;

            //write the parameter number to the buffer
            int num_bytes = 1;
            Request.ParameterID.ToBytes(bytes, ref num_bytes);
            bytes[num_bytes] = 1;   //add a byte for the extra empty byte at the end of the frame
            return bytes;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_GET_NEXT_OBJECTS_MESSAGE_ID;
        }
    }

    internal class ECMPGetNextObjectsMessageResponse : ECMPMessageResponseBase
    {
        public ECMPGetNextObjectsResponse Response {get;set;}

        public ECMPGetNextObjectsMessageResponse()
        {
            Response = new ECMPGetNextObjectsResponse(null);
        }

        /// <summary>
        /// Frame layout: addressing scheme byte, item count byte, signed status byte, then the next
        /// parameter id when the count is nonzero. The scheme has to be read first because
        /// ParameterID.FromBytes needs it to decode the id.
        /// </summary>
        public static ECMPGetNextObjectsMessageResponse CreateFrom (byte[] Frame, int From, int Length)
        {
            ECMPGetNextObjectsMessageResponse Response = new ECMPGetNextObjectsMessageResponse();
            T_PARAMETER_ADDRESSING_SCHEME scheme = (T_PARAMETER_ADDRESSING_SCHEME)(sbyte)Frame[From];
            From++;
            int num_items = Frame[From];
            From++;
            Response.Response.OverallStatus = (T_PARAMETER_ACCESS_STATUS)(sbyte)Frame[From];
            From++;
            // ValueReturned tells callers whether ParameterID was decoded. When it is false, the
            // id keeps its default of (0, 0).
            if (num_items > 0)
            {
                Response.Response.ValueReturned = true;
                Response.Response.ParameterID = ParameterID.FromBytes(Frame, ref From, scheme);
            }
            else
            {
                Response.Response.ValueReturned = false;
            }
            return Response;
        }
    }

    //this is the message client wants to send
    public class ECMPGetNextObjectsRequest : ECMPUserRequest
    {
        public ParameterID ParameterID { get; set; }

        public ECMPGetNextObjectsRequest()
        {
            // Defaults to menu 0, parameter 0 when no id is supplied.
            ParameterID = new ParameterID(0, 0);
        }

        public ECMPGetNextObjectsRequest(ParameterID TheParameter)
        {
            ParameterID = TheParameter;
        }
    };

    public class ECMPGetNextObjectsResponse : ECMPUserResponse
    {
        public ECMPGetNextObjectsRequest Request { get; set; }
        public bool ValueReturned { get; set; }
        public ParameterID ParameterID { get; set; }
        public T_PARAMETER_ACCESS_STATUS OverallStatus { get; internal set; }

        /// <summary>
        /// Starts with ValueReturned false and a (0, 0) id, so callers see a zero id rather than
        /// null when the device returns nothing.
        /// </summary>
        public ECMPGetNextObjectsResponse(ECMPGetNextObjectsRequest TheRequest)
        {
            Request = TheRequest;
            ValueReturned = false;
            ParameterID = new ParameterID(0, 0);
        }
    };

    #region ECMPFileExistsMessage

    /// <summary>
    /// File exists request
    /// </summary>
    internal class ECMPFileExistsMessageRequest : ECMPMessageRequestBase//   REQ_FILE_EXISTS_MESSAGE_ID
    {
        public string FileName { get; set; }

        public ECMPFileExistsMessageRequest()
        {
            FileName = "";
        }

        public static ECMPFileExistsMessageRequest CreateFileExistsMessage(string FileName)
        {
            ECMPFileExistsMessageRequest Request = new ECMPFileExistsMessageRequest();
            Request.FileName = FileName;
            return Request;
        }

        /// <summary>
        /// Sized as the file name length plus two for the string helper, and returned whole rather
        /// than trimmed. For example, a 10-character name gives a 12-byte buffer.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[FileName.Length + 2];
            int bytes_written = 0;
            ByteManipulators.ToBigEndianBytesSTRING(bytes, ref bytes_written, FileName);
            return bytes;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_FILE_EXISTS_MESSAGE_ID;
        }
    }


    /// <summary>
    /// File exists response
    /// </summary>
    internal class ECMPFileExistsMessageResponse : ECMPMessageResponseBase//   REQ_FILE_EXISTS_MESSAGE_ID
    {
        public T_FILE_STATUS Status { get; set; }

        /// <summary>
        /// Broader than Exists: OK_EOF and OK_MORE_DATA also count as success here, but only a
        /// plain OK means the file exists.
        /// </summary>
        public bool OK 
        {
            get
            {
                return Status == T_FILE_STATUS.OK || Status == T_FILE_STATUS.OK_EOF || Status == T_FILE_STATUS.OK_MORE_DATA;
            }
        }

        public bool Exists { get { return Status == T_FILE_STATUS.OK; } }
        
    
        public ECMPFileExistsMessageResponse()
        {
            // Starts as FAIL_BLOCKED, so a response that was never parsed reads as a failure.
            Status = T_FILE_STATUS.FAIL_BLOCKED;
        }

        public static ECMPFileExistsMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPFileExistsMessageResponse FileExistsResponse = new ECMPFileExistsMessageResponse();
      
            // The whole payload is one signed status byte, cast through sbyte like the other
            // statuses.
            FileExistsResponse.Status = (T_FILE_STATUS)(sbyte)Frame[From];
            From++;
            
            return FileExistsResponse;
      
        }
    }

    #endregion

    #region ECMPFileOpenMessage

    /// <summary>
    /// File open request
    /// </summary>
    internal class ECMPFileOpenMessageRequest : ECMPMessageRequestBase//   REQ_FILE_OPEN_MESSAGE_ID
    {
        public string FileName { get; set; }

        public FileAccessMode AccessMode { get; set; }

        public int RelativeToFileHandle { get; set; }

        public ECMPFileOpenMessageRequest()
        {
            FileName = "";
            AccessMode = new FileAccessMode();
            RelativeToFileHandle = 0;
        }

        /// <summary>
        /// The three factories differ only in Mode (READ, CREATE or INFO); all of them open in
        /// blocking, non-relative mode.
        /// </summary>
        public static ECMPFileOpenMessageRequest CreateFileReadMessage (string FileName)
        {
            ECMPFileOpenMessageRequest Request = new ECMPFileOpenMessageRequest();
            FileAccessMode Mode = new FileAccessMode();
            Mode.NonBlocking = false;
            Mode.Relative = false;
            Mode.Mode = T_FILE_MODE.READ;

            Request.FileName = FileName;
            Request.AccessMode = Mode;
            Request.RelativeToFileHandle = 0;
            return Request;
        }

        public static ECMPFileOpenMessageRequest CreateFileWriteMessage(string FileName)
        {
            ECMPFileOpenMessageRequest Request = new ECMPFileOpenMessageRequest();
            FileAccessMode Mode = new FileAccessMode();
            Mode.NonBlocking = false;
            Mode.Relative = false;
            Mode.Mode = T_FILE_MODE.CREATE;

            Request.FileName = FileName;
            Request.AccessMode = Mode;
            Request.RelativeToFileHandle = 0;
            return Request;
        }


        public static ECMPFileOpenMessageRequest CreateFileInfoMessage(string FileName)
        {
            ECMPFileOpenMessageRequest Request = new ECMPFileOpenMessageRequest();
            FileAccessMode Mode = new FileAccessMode();
            Mode.NonBlocking = false;
            Mode.Relative = false;
            Mode.Mode = T_FILE_MODE.INFO;

            Request.FileName = FileName;
            Request.AccessMode = Mode;
            Request.RelativeToFileHandle = 0;
            return Request;
        }

        /// <summary>
        /// Layout: the access mode packed into one byte by ToByte, a zero byte, then the file name.
        /// A 1024-byte scratch buffer is used and then trimmed to the bytes written.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[1024];
            int bytes_written = 0;
            bytes[bytes_written] = AccessMode.ToByte();
            bytes_written++;
            bytes[bytes_written] = 0;
            bytes_written++;
            ByteManipulators.ToBigEndianBytesSTRING(bytes, ref bytes_written, FileName);

            byte[] my_bytes = new byte[bytes_written];
            for (int i = 0; i < bytes_written; i++)
            {
                my_bytes[i] = bytes[i];
            }
            return my_bytes;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_FILE_OPEN_MESSAGE_ID;
        }

        /// <summary>
        /// Opening with CREATE uses FileCreateTimeout. Any other mode, or a null AccessMode, falls
        /// back to the base timeout.
        /// </summary>
        public override int TimeoutMs()
        {
            if(AccessMode != null)
            {
                if(AccessMode.Mode == T_FILE_MODE.CREATE)
                {
                    return Timeouts().FileCreateTimeout;
                }
            }
            return base.TimeoutMs();
        }
    }


    /// <summary>
    /// File open response
    /// </summary>
    internal class ECMPFileOpenMessageResponse : ECMPMessageResponseBase//   REQ_FILE_OPEN_MESSAGE_ID
    {
        public T_FILE_STATUS Status { get; set; }
        /// <summary>
        /// The handle that read, write and info requests must carry for this open file.
        /// </summary>
        public int FileHandle { get; set; }
        
        public bool OK 
        {
            get
            {
                return Status == T_FILE_STATUS.OK || Status == T_FILE_STATUS.OK_EOF || Status == T_FILE_STATUS.OK_MORE_DATA;
            }
        }
        
        public ECMPFileOpenMessageResponse()
        {
            Status = T_FILE_STATUS.FAIL_BLOCKED;
            FileHandle = 0;
        }

        /// <summary>
        /// The status byte is followed by a 16-bit handle. The handle is read whatever the status
        /// is, so check OK before using FileHandle.
        /// </summary>
        public static ECMPFileOpenMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPFileOpenMessageResponse FileOpenResponse = new ECMPFileOpenMessageResponse();
      
            FileOpenResponse.Status = (T_FILE_STATUS)(sbyte)Frame[From];
            From++;
            UInt16 Handle;
            ByteManipulators.FromBigEndianBytesUINT16(Frame, ref From, out Handle);
            FileOpenResponse.FileHandle = Handle;
            
            return FileOpenResponse;
      
        }
    }
    #endregion

    #region ECMPFileReadMessageResponse
            
    /// <summary>
    /// File read request
    /// </summary>
    internal class ECMPFileReadMessageRequest : ECMPMessageRequestBase//   REQ_FILE_READ_MESSAGE_ID
    {
        private int mRequestedBytes;
        public int RequestedBytes
        {
            get
            {
                return mRequestedBytes;
            }
            set
            {
                if (value > 64 || value < 0)
                {
                    //we can only support 64bytes as contiguous memory is a pain
                    mRequestedBytes = 96;
                }
                else
                {
                    mRequestedBytes = value;
                }
                mRequestedBytes = ECMPTxRxLayer.MaxTransmitBuffer;
            }
        }
        public int FileHandle { get; set; }

        public ECMPFileReadMessageRequest()
        {
            RequestedBytes = ECMPTxRxLayer.MaxTransmitBuffer;
            FileHandle = 0;
        }

        /// <summary>
        /// The payload is the file handle and then the requested byte count, each as an unsigned
        /// 16-bit value, 4 bytes in all, which matches RequestLength. The casts keep only the low
        /// 16 bits, so a handle of 70000 would be sent as 4464.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[4];
            int bytes_written = 0;
            ByteManipulators.ToBigEndianBytesUINT16(bytes, ref bytes_written, (UInt16)(FileHandle));
            ByteManipulators.ToBigEndianBytesUINT16(bytes, ref bytes_written, (UInt16)(RequestedBytes));


            return bytes;
        }

        /// <summary>
        /// FileHandle should come from a successful ECMPFileOpenMessageResponse.
        /// </summary>
        public static ECMPFileReadMessageRequest CreateFileRead (int FileHandle, int RequestedBytes)
        {
            ECMPFileReadMessageRequest Request = new ECMPFileReadMessageRequest();
            Request.FileHandle = FileHandle;
            Request.RequestedBytes = RequestedBytes;

            return Request;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_FILE_READ_MESSAGE_ID;
        }
        public override int TimeoutMs()
        {
            
            // The timeout grows by one millisecond per requested byte. For example, a
            // FileReadTimeout of 1000 with 96 requested bytes gives 1096.
            return Timeouts().FileReadTimeout + RequestedBytes;
        }

        /// <summary>
        /// The fixed size of the read request payload: a 16-bit handle and a 16-bit count.
        /// </summary>
        public static int RequestLength
        {
            get
            {
                return 4;
            }
        }
    }

    /// <summary>
    /// File read response
    /// </summary>
    internal class ECMPFileReadMessageResponse : ECMPMessageResponseBase//   REQ_FILE_READ_MESSAGE_ID
    {
        
        public T_FILE_STATUS Status { get; set; }

        /// <summary>
        /// Stays null when the device reports zero bytes or when the reported count does not fit in
        /// the frame.
        /// </summary>
        public byte[] BytesRead { get; set; }


        public bool OK 
        { 
            get
            {
                return Status == T_FILE_STATUS.OK || Status == T_FILE_STATUS.OK_EOF || Status == T_FILE_STATUS.OK_MORE_DATA;
            }
        }

        public ECMPFileReadMessageResponse()
        {
            Status = T_FILE_STATUS.FAIL_BLOCKED;
            BytesRead = null;
        }

        public static ECMPFileReadMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPFileReadMessageResponse FileReadResponse = new ECMPFileReadMessageResponse();
            // end is clamped to the array length so the bounds check below cannot look past the
            // frame. For example, From 10, Length 8 and a 30-byte frame give an end of 18.
            int end = Math.Min(From + Length, Frame.Length);
      
            FileReadResponse.Status = (T_FILE_STATUS)(sbyte)Frame[From];
            From++;
            UInt16 BytesRead = 0;
            ByteManipulators.FromBigEndianBytesUINT16(Frame, ref From, out BytesRead);
            // Compares the reported count with the bytes left after the status and count fields.
            // If From has reached 13 and end is 18, 5 bytes remain, so a reported count of 6 sets
            // FAIL_CRC and copies nothing.
            if (BytesRead > end - From)
            {
                //the frame does not hold as many bytes as it reports
                FileReadResponse.Status = T_FILE_STATUS.FAIL_CRC;
            }
            else if (BytesRead > 0)
            {
                // Copies exactly the reported number of bytes, starting right after the count
                // field.
                FileReadResponse.BytesRead = new byte[BytesRead];
                for (int i = 0; i < BytesRead; i++)
                {
                    FileReadResponse.BytesRead[i] = Frame[From];
                    From++;
                }
            }
            

            return FileReadResponse;
      
        }
    }
    #endregion

    #region ECMPFileWriteMessageResponse
            
    /// <summary>
    /// File write request
    /// </summary>
    internal class ECMPFileWriteMessageRequest : ECMPMessageRequestBase//   REQ_FILE_WRITE_MESSAGE_ID
    {
        public int FileHandle { get; set; }

        /// <summary>
        /// A null value is allowed; it is sent as a zero-length write.
        /// </summary>
        public byte[] DataToWrite { get; set; }
        
        public ECMPFileWriteMessageRequest()
        {
            FileHandle = 0;
            DataToWrite = null;
        }

        /// <summary>
        /// The payload is a 16-bit handle, a 16-bit data length and then the data bytes, so the
        /// frame is 4 + data length bytes. Null data gives a 4-byte frame with a length of 0.
        /// </summary>
        internal override byte[] ToBytes()
        {
            int num_bytes_requested = 0;
            if (DataToWrite != null)
            {
                num_bytes_requested = DataToWrite.Length;
            }

            byte[] bytes = new byte[4 + num_bytes_requested];
            int bytes_written = 0;
            ByteManipulators.ToBigEndianBytesUINT16(bytes, ref bytes_written, (UInt16)(FileHandle));
            ByteManipulators.ToBigEndianBytesUINT16(bytes, ref bytes_written, (UInt16)(num_bytes_requested));

            // The data bytes follow the 4-byte header in their original order.
            for (int i = 0; i < num_bytes_requested; i++)
            {
                bytes[bytes_written] = DataToWrite[i];
                bytes_written++;
            }

            return bytes;
        }

        public static ECMPFileWriteMessageRequest CreateFileWrite (int FileHandle, byte[] Data)
        {
            ECMPFileWriteMessageRequest Request = new ECMPFileWriteMessageRequest();
            Request.FileHandle = FileHandle;
            Request.DataToWrite = Data;

            return Request;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_FILE_WRITE_MESSAGE_ID;
        }

        public override int TimeoutMs()
        {
            // Writes use FileWriteTimeout, which does not depend on the data length.
            return Timeouts().FileWriteTimeout;
        }

        /// <summary>
        /// Covers only the 4-byte header; the data bytes come on top of it.
        /// </summary>
        public static int RequestLength
        {
            get
            {
                return 4;
            }
        }
    }


    /// <summary>
    /// File write response
    /// </summary>
    internal class ECMPFileWriteMessageResponse : ECMPMessageResponseBase//   REQ_FILE_WRITE_MESSAGE_ID
    {
        
        public T_FILE_STATUS Status { get; set; }
        
        public bool OK 
        { 
            get
            {
                // Stricter than the other file responses: only a plain OK counts as success here.
                return Status == T_FILE_STATUS.OK;
            }
        }

        public ECMPFileWriteMessageResponse()
        {
            Status = T_FILE_STATUS.FAIL_BLOCKED;
        }

        public static ECMPFileWriteMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPFileWriteMessageResponse FileWriteResponse = new ECMPFileWriteMessageResponse();
      
            FileWriteResponse.Status = (T_FILE_STATUS)(sbyte)Frame[From];
            From++;
            
            return FileWriteResponse;
      
        }
    }
    #endregion

    #region ECMPFileInfoMessage

    /// <summary>
    /// File info request
    /// </summary>
    internal class ECMPFileInfoMessageRequest : ECMPMessageRequestBase//   REQ_FILE_INFO_MESSAGE_ID
    {
        public ECMPFileInfoRequest Request { get; set; }
        /// <summary>
        /// The handle is kept on the message itself, while the attribute to select sits in Request.
        /// </summary>
        public int FileHandle { get; set; }

        public ECMPFileInfoMessageRequest()
        {
            Request = new ECMPFileInfoRequest();
        }

        /// <summary>
        /// The payload is the 16-bit handle, an attribute count fixed at 1, and the attribute id
        /// byte. A 120-byte scratch buffer is used and then trimmed to the bytes written.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[120];
            int num_bytes = 0;

            ByteManipulators.ToBigEndianBytesUINT16(bytes, ref num_bytes, (UInt16)FileHandle);
            bytes[num_bytes] = 1;            //we want to select one attribute
            num_bytes++;
            bytes[num_bytes] = (byte)Request.RequestedAttribute;  //add the file attribute to select
            num_bytes++;

            byte[] my_bytes = new byte[num_bytes];
            for (int i = 0; i < num_bytes; i++)
            {
                my_bytes[i] = bytes[i];
            }
            return my_bytes;
        }

        public static ECMPFileInfoMessageRequest CreateFileInfo(int FileHandle, T_FILE_ATTRIBUTE_TYPE AttribType)
        {
            ECMPFileInfoMessageRequest Request = new ECMPFileInfoMessageRequest();
            Request.FileHandle = FileHandle;
            Request.Request.RequestedAttribute = AttribType;

            return Request;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_FILE_INFO_MESSAGE_ID;
        }
    }


    /// <summary>
    /// File info response
    /// </summary>
    internal class ECMPFileInfoMessageResponse : ECMPMessageResponseBase//   REQ_FILE_INFO_MESSAGE_ID
    {
        public ECMPFileInfoResponse Response {get;set;}
        
        public bool OK 
        { 
            get
            {
                // Reads the status stored inside Response, which is FAIL_CRC until CreateFrom sets
                // it.
                return Response.Status == T_FILE_STATUS.OK || Response.Status == T_FILE_STATUS.OK_EOF || Response.Status == T_FILE_STATUS.OK_MORE_DATA;
            }
        }

        public ECMPFileInfoMessageResponse()
        {
            Response = new ECMPFileInfoResponse(null);
        }

        /// <summary>
        /// Layout: signed status byte, attribute count byte, then each attribute decoded by
        /// FileAttributeValue.FromBytes, which advances From.
        /// </summary>
        public static ECMPFileInfoMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPFileInfoMessageResponse FileInfoResponse = new ECMPFileInfoMessageResponse();
      
            FileInfoResponse.Response.Status = (T_FILE_STATUS)(sbyte)Frame[From];
            From++;
            int num_attribs = Frame[From];
            From++;

            if (num_attribs > 0)
            {
                // Each pass replaces FileAttribute, so after the loop it holds the last attribute
                // decoded. With a count of 0 it keeps the empty default.
                for (int i = 0; i < num_attribs; i++)
                {
                    FileInfoResponse.Response.FileAttribute = FileAttributeValue.FromBytes(Frame, ref From);
                }
            }
            
            return FileInfoResponse;
      
        }
    }
    
    /// <summary>
    /// File info request class
    /// </summary>
    public class ECMPFileInfoRequest
    {
        /// <summary>
        /// the file attribute we want
        /// </summary>
        public T_FILE_ATTRIBUTE_TYPE RequestedAttribute{ get; set;}
    
        public ECMPFileInfoRequest()
        {
            // Defaults to the ATTRIB attribute type when the caller does not choose one.
            RequestedAttribute = T_FILE_ATTRIBUTE_TYPE.ATTRIB;
        }
    }

    /// <summary>
    /// file info response class gets returned to the client
    /// </summary>
    public class ECMPFileInfoResponse
    {
        public ECMPFileInfoRequest Request { get; set; }                                    //Parameter we requested
        public T_FILE_STATUS Status{ get; set;}                                             //was the info read successful
        public FileAttributeValue FileAttribute{ get; set;}                                 //the file attribute

        /// <summary>
        /// Starts with a failing FAIL_CRC status and an empty FileAttributeValue, so a response
        /// that was never parsed or carries no attributes has no null attribute.
        /// </summary>
        public ECMPFileInfoResponse(ECMPFileInfoRequest TheRequest) 
        {
            Request = TheRequest;
            Status = T_FILE_STATUS.FAIL_CRC;
            FileAttribute = new FileAttributeValue();
        }
    };

    #endregion
}
