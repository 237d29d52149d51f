/*
 * Keeps a descriptor for each parameter id and converts values between text and bytes according to
 * the descriptor's display type. AddParameter registers a descriptor, SetParameterValue parses
 * text into bytes, keeps them and writes them to the parameter's address, and
 * GetStringParameterValue turns the kept bytes back into text. Both value methods find the
 * descriptor through GetParameterField, which throws on an unknown id. Numeric bytes are kept in
 * the simulator's configured byte order, and _inByteOrder converts them to and from machine order.
 * Every access to paramMap takes that map's monitor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ByteOrder = NemesisCore.ConnectionManager.ConnByteOrder;

namespace NemesisCore
{
    public partial class DataManager
    {
        /// <summary>
        /// Registering an id that already exists replaces its descriptor, so any value that was set
        /// earlier is dropped. The new descriptor has no value until SetParameterValue succeeds.
        /// </summary>
        public void AddParameter(UInt32 paramId, String name, DisplayDataType dataType, UInt32 address, String description)
        {
            ParameterDescriptor descriptor = new ParameterDescriptor();
            descriptor.Name = name;
            descriptor.DataType = dataType;
            descriptor.Address = address;
            descriptor.Description = description;
            Monitor.Enter(paramMap);
            paramMap[paramId] = descriptor;
            Monitor.Exit(paramMap);
        }

        /// <summary>
        /// Turns the text into the parameter's bytes by its type, keeps them as its value and
        /// writes them into memory at its address. False when the text does not fit the type.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean SetParameterValue(UInt32 paramId, String value, String returnMessage)
        {
            // An unknown id throws here, before any parsing, so nothing is written.
            ParameterDescriptor descriptor = GetParameterField(paramId);
            Byte[] bytes = null;
            CultureInfo culture = CultureInfo.InvariantCulture;
            // A data type with no case below leaves bytes null, and the method then returns false.
            switch (descriptor.DataType)
            {
                case DisplayDataType.Boolean:
                    // The parsed flag is kept as a single byte, 1 for true and 0 for false.
                    bytes = Boolean.TryParse(value, out Boolean flag) ? new Byte[] { (Byte)(flag ? 1 : 0) } : null;
                    break;
                case DisplayDataType.String:
                    bytes = (null != value) ? Encoding.UTF8.GetBytes(value) : null;
                    break;
                case DisplayDataType.Block:
                    // Spaces are stripped first, so "DE AD" becomes the bytes DE AD. Odd-length or
                    // non-hex text makes FromHexString throw, and the catch leaves bytes null.
                    try { bytes = Convert.FromHexString(value.Replace(" ", "")); }
                    catch (FormatException) { }
                    break;
                case DisplayDataType.Integer:
                case DisplayDataType.Enumeration:
                    // Example: "1" gives 01 00 00 00 on a little-endian machine, and with MSB
                    // order _inByteOrder reverses it to 00 00 00 01.
                    bytes = Int32.TryParse(value, NumberStyles.Integer, culture, out Int32 integer) ? _inByteOrder(BitConverter.GetBytes(integer)) : null;
                    break;
                case DisplayDataType.UnsignedInt:
                    bytes = UInt32.TryParse(value, NumberStyles.Integer, culture, out UInt32 unsignedInt) ? _inByteOrder(BitConverter.GetBytes(unsignedInt)) : null;
                    break;
                case DisplayDataType.Float:
                    bytes = Single.TryParse(value, NumberStyles.Float, culture, out Single single) ? _inByteOrder(BitConverter.GetBytes(single)) : null;
                    break;
                case DisplayDataType.Double:
                    bytes = Double.TryParse(value, NumberStyles.Float, culture, out Double number) ? _inByteOrder(BitConverter.GetBytes(number)) : null;
                    break;
                case DisplayDataType.DateTime:
                    // The time is kept as the 8 bytes of DateTime.ToBinary. RoundtripKind keeps
                    // the kind that was parsed, so reading it back preserves it.
                    bytes = DateTime.TryParse(value, culture, DateTimeStyles.RoundtripKind, out DateTime time) ? _inByteOrder(BitConverter.GetBytes(time.ToBinary())) : null;
                    break;
            }

            // On a failed parse the old value and the memory at the address stay unchanged.
            if (null == bytes)
                return false;
            descriptor.Value = bytes;
            SetAddressValue(descriptor.Address, bytes);
            return true;
        }

        /// <summary>
        /// The parameter's value as text; empty while no value has been set.
        /// </summary>
        public String GetStringParameterValue(UInt32 paramId)
        {
            ParameterDescriptor descriptor = GetParameterField(paramId);
            if (null == descriptor.Value)
                return String.Empty;

            CultureInfo culture = CultureInfo.InvariantCulture;
            // Only numeric types are reordered. The stored array is cloned first because
            // _inByteOrder reverses in place, and the kept value must stay in simulator order.
            Byte[] bytes = (descriptor.DataType == DisplayDataType.String || descriptor.DataType == DisplayDataType.Block || descriptor.DataType == DisplayDataType.Boolean) ? descriptor.Value : _inByteOrder((Byte[])descriptor.Value.Clone());
            switch (descriptor.DataType)
            {
                case DisplayDataType.Boolean:
                    // Any nonzero first byte reads as "True".
                    return (0 != bytes[0]).ToString(culture);
                case DisplayDataType.String:
                    return Encoding.UTF8.GetString(bytes);
                case DisplayDataType.Block:
                    return Convert.ToHexString(bytes);
                case DisplayDataType.UnsignedInt:
                    return BitConverter.ToUInt32(bytes, 0).ToString(culture);
                case DisplayDataType.Float:
                    return BitConverter.ToSingle(bytes, 0).ToString(culture);
                case DisplayDataType.Double:
                    return BitConverter.ToDouble(bytes, 0).ToString(culture);
                case DisplayDataType.DateTime:
                    // The "o" format writes the round-trip form of the time.
                    return DateTime.FromBinary(BitConverter.ToInt64(bytes, 0)).ToString("o", culture);
                default:
                    // Integer and Enumeration, and any type without its own case, are read as a
                    // 4-byte signed integer.
                    return BitConverter.ToInt32(bytes, 0).ToString(culture);
            }
        }

        ParameterDescriptor GetParameterField(UInt32 paramId)
        {
            ParameterDescriptor descriptor;
            Monitor.Enter(paramMap);
            Boolean found = paramMap.TryGetValue(paramId, out descriptor);
            Monitor.Exit(paramMap);
            // The lock is released before the throw, so an unknown id never leaves paramMap
            // locked.
            if (!found)
                throw new NemesisException("Unknown parameter id", NemesisExceptionCode_t.NEMESIS_ERR_INVALID_PARAM, NemesisErrorType_t.NEMESIS_ERR_INVALID_DATA, "DataManager.cpp", 70);
            return descriptor;
        }

        /// <summary>
        /// Numbers are kept in the simulator's byte order; this turns machine order into it and back.
        /// </summary>
        Byte[] _inByteOrder(Byte[] bytes)
        {
            // Bytes are reversed when the machine is little-endian and the order is MSB, or the
            // machine is big-endian and the order is not MSB. A reversal undoes itself, so the
            // same call converts in both directions.
            if (BitConverter.IsLittleEndian == (ByteOrder.CONN_BO_MSB == byteOrder_))
                Array.Reverse(bytes);
            return bytes;
        }
    }
}
