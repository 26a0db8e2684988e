using System;
using System.Linq;
using Communication.Devices;
using Communication.Devices.Comtel;
using Communication.Protocols.IPMI;
using CommunicationModule;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    public class BoardBridgeTests : IDisposable
    {
        private readonly PtyPair m_pty;
        private readonly BridgeBoardStandIn m_board;
        private readonly StandInHost m_host;
        private readonly BoardBridge m_bridge;

        public BoardBridgeTests()
        {
            // The pty pair comes first: the host serves its Far end and the bridge's module opens
            // the Near end by name.
            m_pty = new PtyPair();
            m_board = new BridgeBoardStandIn();
            m_host = StandInHost.Serial(m_board, m_pty.Far);
            m_bridge = Modules.Join(new BoardBridge { Addr = new Device.Address(0x30) }, m_pty.Near, ModuleType.IPMI_Serial);
        }

        public void Dispose()
        {
            // The host is stopped before the pty it serves is taken away.
            m_host.Dispose();
            m_pty.Dispose();
        }

        [Fact]
        public void ReadsFirmwareVersionAndSignatures()
        {
            // Each version byte is shown in decimal and joined by dots, so 0xA5 becomes 165 and
            // 0x1B becomes 27.
            m_board.FirmwareVersion = new byte[] { 2, 0, 0xA5, 0x1B };
            Assert.Equal("2.0.165.27", m_bridge.ReadBridgeFirmwareVersion());
            // The version read also stores its text in Description.
            Assert.Equal("2.0.165.27", m_bridge.Description);

            uint imc, isc;
            m_bridge.ReadBoardSignatures(out imc, out isc);
            Assert.Equal((0x1E9502u, 0x1E9705u), (imc, isc));

            // A reply after stray bytes, escapes among them, is read from its start character,
            // also when its second half comes after a pause longer than the read timeout.
            m_board.FirmwareVersion = new byte[] { 3, 1, 0, 9 };
            m_board.Preamble = new byte[] { 0xA0, 0x20, 0xAA, 0xBA, 0xAA, 0xB5 };
            Assert.Equal("3.1.0.9", m_bridge.ReadBridgeFirmwareVersion());
            m_board.FirmwareVersion = new byte[] { 4, 2, 0, 1 };
            m_board.Preamble = new byte[] { 0x55 };
            m_board.PauseMs = 200;
            Assert.Equal("4.2.0.1", m_bridge.ReadBridgeFirmwareVersion());
        }

        [Fact]
        public void ChecksWhetherCypressIsConnected()
        {
            // The check sends one record and must not leave the board in programming mode.
            Assert.True(m_bridge.IsCypressConnected());
            // The record's last byte makes all seven bytes sum to zero mod 256: 0x02 + 0x0C =
            // 0x0E, and 0x0E + 0xF2 = 0x100.
            Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x0C, 0xF2 }, m_board.Records.Last());
            Assert.False(m_board.Programming);

            m_board.CypressConnected = false;
            Assert.False(m_bridge.IsCypressConnected());
            Assert.False(m_board.Programming);
        }

        [Fact]
        public void SwitchesResetAndProgramsRecordsWithTheirChecksum()
        {
            // The argument is inverted on the board: false sets the switch to 1 and true sets it
            // to 0.
            m_bridge.SwitchImcIscReset(false);
            Assert.Equal((byte)1, m_board.ResetSwitch);
            m_bridge.SwitchImcIscReset(true);
            Assert.Equal((byte)0, m_board.ResetSwitch);

            m_bridge.ProgramStart(true);
            Assert.True(m_board.Programming);
            // The bridge appends the checksum byte. The seven bytes sum to 0x169, whose low byte
            // is 0x69, and 0x69 + 0x97 = 0x100, so the whole record sums to zero mod 256.
            m_bridge.ProgramData(new byte[] { 0x03, 0x01, 0x00, 0x00, 0xA0, 0xAA, 0x1B });
            Assert.Equal(new byte[] { 0x03, 0x01, 0x00, 0x00, 0xA0, 0xAA, 0x1B, 0x97 }, m_board.Records.Single());
            m_bridge.ProgramStart(false);
            Assert.False(m_board.Programming);
        }

        [Fact]
        public void ReadsAllFruBytes()
        {
            // XOR with 0x5A makes each byte differ from its index, so a shifted or short read
            // fails the comparison over all 256 bytes.
            for (int i = 0; i < 256; i++) m_board.Fru[i] = (byte)(i ^ 0x5A);
            Assert.Equal(m_board.Fru, m_bridge.ReadFRU());
        }

        [Fact]
        public void WritesAndReadsBackMasterData()
        {
            m_bridge.WriteMasterData(0x0120, new byte[] { 0xA5, 0x10, 0x20, 0xAA });
            Assert.Equal(new byte[] { 0xA5, 0x10, 0x20, 0xAA }, m_board.MasterData.Skip(0x120).Take(4).ToArray());
            m_board.MasterData[0x124] = 0x33;
            // The 0x33 was written on the board side only, so seeing it in the five-byte read
            // shows the read goes to the board.
            Assert.Equal(new byte[] { 0xA5, 0x10, 0x20, 0xAA, 0x33 }, m_bridge.ReadMasterData(0x0120, 5));
            Assert.Equal(0x33, m_board.MasterData[0x124]);
            // A reply without data leaves no data from the read before it.
            Assert.Null(m_bridge.WriteMasterData(0x0300, new byte[] { 0x5E, 0x5F }));
            // This read fills reply data that the zero-length read after it must not hand back.
            m_bridge.ReadMasterData(0x0120, 5);
            Assert.Null(m_bridge.ReadMasterData(0x0120, 0));
            // The request names the board's address; another address does not answer.
            m_board.MasterAddress = 0x31;
            Assert.Throws<IPMIOperationException>(() => m_bridge.ReadMasterData(0x0120, 5));
        }

        [Fact]
        public void CompletionCodeBecomesIpmiOperationException()
        {
            // The failure is spent on one request: the ProgramStart further down succeeds.
            m_board.FailNextWith = IPMIProtocolResult.PROTOCOL_IPMI_FIRMWARE_INVALID_CHECKSUM;
            var e = Assert.Throws<IPMIOperationException>(() => m_bridge.ProgramData(new byte[] { 1 }));
            // Code names the operation that failed, while the board's completion code is kept
            // separately in ProtocolException.
            Assert.Equal(IPMIOperationResult.CODE_CONTINUE_FIRMWARE_UPGRADE_EX, e.Code);
            Assert.Equal(IPMIProtocolResult.PROTOCOL_IPMI_FIRMWARE_INVALID_CHECKSUM, e.ProtocolException);
            Assert.Equal("Cannot continue FW upgrade", e.CodeMessage);
            // ProtocolExceptionMessage starts with the IPMIProtocolResult text for the same code,
            // and the exception's ToString includes that message.
            Assert.StartsWith(new IPMIProtocolResult(IPMIProtocolResult.PROTOCOL_IPMI_FIRMWARE_INVALID_CHECKSUM).ToString(), e.ProtocolExceptionMessage);
            Assert.Contains(e.ProtocolExceptionMessage, e.ToString());

            m_bridge.ProgramStart(true);
            // Even inside programming mode an empty record fails, with 0xC7 carried in
            // ProtocolException.
            var empty = Assert.Throws<IPMIOperationException>(() => m_bridge.ProgramData(new byte[0]));
            Assert.Equal(0xC7, empty.ProtocolException);
        }

        [Fact]
        public void WrongCounterAndNoAnswer()
        {
            m_board.WrongCounter = true;
            var counter = Assert.Throws<IPMIOperationException>(() => m_bridge.ReadBridgeFirmwareVersion());
            Assert.Equal(IPMIProtocolResult.PROTOCOL_IPMI_WRONG_COUNTER, counter.ProtocolException);

            m_board.WrongCounter = false;
            // WrongCounter is cleared first so that only silence is tested; with no answer the
            // call ends in a response timeout.
            m_board.Silent = true;
            var silent = Assert.Throws<IPMIOperationException>(() => m_bridge.SwitchImcIscReset(true));
            Assert.Equal(IPMIProtocolResult.RESPONSE_TIMEOUT_ERROR, silent.ProtocolException);
        }
    }
}
