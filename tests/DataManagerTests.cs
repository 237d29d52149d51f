/*
 * Checks a simulator's DataManager: raw memory read and written by address, and typed parameters
 * that parse text into memory at their address. The stored byte order follows the simulator's MSB
 * or LSB setting. A failed parse reports false and leaves memory untouched.
 */
using NemesisCore;
using Xunit;

namespace NemesisCore.Tests
{
    public class DataManagerTests : SimulatorTest
    {
        [Fact]
        public void MemoryReadsBackAcrossBlockBoundary()
        {
            // The four bytes at 0x10FE span 0x10FE to 0x1101 and cross 0x1100; reading 6 bytes
            // from 0x10FD adds one unset byte on each side, which reads as zero.
            data.SetAddressValue(0x10FE, new byte[] { 1, 2, 3, 4 });
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 0 }, data.GetValueAtAddress(0x10FD, 6));
        }

        [Fact]
        public void ParameterValueIsKeptAndWrittenInSimulatorByteOrder()
        {
            // A second, LSB simulator, so the same parameter can be compared with the fixture's
            // MSB one.
            int lsbSim = ConnectionManager.Instance.StartSimulator(ConnectionManager.ConnInstructionProtocol.CONN_INST_UDS, ConnectionManager.ConnByteOrder.CONN_BO_LSB, null);
            DataManager lsb = ConnectionManager.Instance.GetDataManager(lsbSim);
            foreach (DataManager manager in new[] { data, lsb })
            {
                manager.AddParameter(1, "Speed", DataManager.DisplayDataType.UnsignedInt, 0x200, "km/h");
                // 305419896 is 0x12345678, so MSB memory holds 12 34 56 78 and LSB memory holds 78
                // 56 34 12, while the text reads back unchanged from both.
                Assert.True(manager.SetParameterValue(1, "305419896"));
                Assert.Equal("305419896", manager.GetStringParameterValue(1));
            }
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, data.GetValueAtAddress(0x200, 4));
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, lsb.GetValueAtAddress(0x200, 4));
            Assert.Equal("Speed", data.GetParameterName(1));

            // A String parameter is stored as its ASCII bytes, with no byte-order swap.
            data.AddParameter(2, "VIN", DataManager.DisplayDataType.String, 0x300, "");
            Assert.True(data.SetParameterValue(2, "WDB123"));
            Assert.Equal("WDB123", data.GetStringParameterValue(2));
            Assert.Equal(System.Text.Encoding.ASCII.GetBytes("WDB123"), data.GetValueAtAddress(0x300, 6));
        }

        [Fact]
        public void ParameterRefusesUnknownIdAndTextThatDoesNotFit()
        {
            // An unknown id throws INVALID_PARAM when reading its name; setting its value throws
            // as well.
            var error = Assert.Throws<NemesisException>(() => data.GetParameterName(9));
            Assert.Equal(NemesisExceptionCode_t.NEMESIS_ERR_INVALID_PARAM, error.getExceptionCode());
            Assert.Throws<NemesisException>(() => data.SetParameterValue(9, "1"));

            data.AddParameter(1, "Speed", DataManager.DisplayDataType.Integer, 0x200, "");
            data.AddParameter(2, "Ratio", DataManager.DisplayDataType.Double, 0x210, "");
            data.AddParameter(3, "Enabled", DataManager.DisplayDataType.Boolean, 0x220, "");
            // Text that does not parse as the parameter's type returns false rather than throwing;
            // afterwards the value reads as "" and the memory at 0x200 stays zero.
            Assert.False(data.SetParameterValue(1, "fast"));
            Assert.False(data.SetParameterValue(2, "1,5,6"));
            Assert.False(data.SetParameterValue(3, "maybe"));
            Assert.Equal("", data.GetStringParameterValue(1));
            Assert.Equal(new byte[4], data.GetValueAtAddress(0x200, 4));
        }
    }
}
