using System;
using System.Linq;
using Communication.Devices;
using Communication.Devices.LormeRex;
using Communication.Protocols.Modbus;
using CommunicationModule;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    public class BackplaneTests : IDisposable
    {
        private readonly BackplaneStandIn m_stand_in;
        private readonly StandInHost m_host;
        private readonly Backplane m_backplane;

        public BackplaneTests()
        {
            // Backplane address 1 with ID 0x0A0B0C, which ReadStatus must report back as
            // m_backplane.ID.
            m_stand_in = new BackplaneStandIn(1, 0x0A0B0C);
            // Trays are added at addresses 1, 3 and 4 and address 2 stays empty; the later
            // arguments are meter addresses, giving tray 1 meters 1 and 2, tray 3 meter 5, and
            // tray 4 no meters.
            m_stand_in.AddTray(1, 0x000101, 1, 2);
            m_stand_in.AddTray(3, 0x000303, 5);
            // This HwStatus of 13 shows up as hw[3], the slot for address 4.
            m_stand_in.AddTray(4, 0x000404).HwStatus = 13;
            // Port 0 takes a free port that is not reused in this process, so each test's endpoint
            // names a new module.
            m_host = StandInHost.Tcp(m_stand_in);
            m_backplane = Modules.Join(new Backplane(1), m_host.Endpoint, ModuleType.ModbusRTU_LormeRex_TCP);
        }

        public void Dispose()
        {
            m_host.Dispose();
        }

        // Reads the statuses and makes trays and meters from them, as a caller does.
        private void Scan()
        {
            var logic = new uint[4];
            var hw = new byte[4];
            m_backplane.ReadStatus(logic, hw);
            // One logic word and one hardware byte per tray slot; CreateTrays builds Tray children
            // from the slots that hold a tray.
            m_backplane.CreateTrays(logic, hw);
            m_backplane.ReadAllTraysId();
            // Meters are reached through a second module, plain Modbus RTU over TCP on the same
            // endpoint, whose id is handed to CreateMeters.
            int meter_module = CommunicationModule.CommunicationModule.ShareIfPossibleOrCreate(m_host.Endpoint, ModuleType.ModbusRTU_TCP);
            foreach (Tray tray in m_backplane.Children.Cast<Tray>())
            {
                // Sixteen meter slots per tray.
                var meter_logic = new uint[16];
                var meter_hw = new byte[16];
                tray.ReadStatus(meter_logic, meter_hw);
                tray.CreateMeters(meter_logic, meter_hw, meter_module);
            }
        }

        [Fact]
        public void ScanCreatesTraysAndMetersFromStatuses()
        {
            var logic = new uint[4];
            var hw = new byte[4];
            m_backplane.ReadStatus(logic, hw);
            Assert.Equal(0x0A0B0Cu, m_backplane.ID);
            Assert.NotEqual(0u, m_backplane.LogicStatus & LogicStatuses.DLS_STANDART_MODE);
            // Slot index is address minus one: 0 for tray 1, 12 for the empty address 2, 0 for
            // tray 3, and 13 for tray 4.
            Assert.Equal(new byte[] { 0, 12, 0, 13 }, hw);

            Scan();
            // Children come back in address order with the IDs given to AddTray.
            Assert.Equal(new uint[] { 1, 3, 4 }, m_backplane.Children.Select(t => t.Addr.Value).ToArray());
            Assert.Equal(new uint[] { 0x000101, 0x000303, 0x000404 }, m_backplane.Children.Select(t => t.ID).ToArray());
            Assert.Equal(new uint[] { 1, 2 }, m_backplane.Children.Get(1).Children.Select(m => m.Addr.Value).ToArray());
            // 3 meters in all: 2 on tray 1, 1 on tray 3 and none on tray 4.
            Assert.Equal(3, m_backplane.MeterCount);

            // Removing the tray at address 3 and rescanning drops that child.
            m_stand_in.Trays[2] = null;
            m_backplane.ReadStatus(logic, hw);
            m_backplane.CreateTrays(logic, hw);
            Assert.Null(m_backplane.Children.Get(3));

            // Clearing the backplane info leaves it at address 9 with ID 0xFFFFFFFE, as the next
            // two assertions check.
            m_backplane.ClearBP_Inf(9);
            Assert.Equal(9u, m_backplane.Addr.Value);
            Assert.Equal(0xFFFFFFFEu, m_backplane.ID);
        }

        [Fact]
        public void ReadsRevisions()
        {
            m_backplane.ReadRevision();
            // The revision is the COP string followed by the PSoC string, here "COP-0102" and
            // "P2".
            Assert.Equal("COP-0102P2", m_backplane.Revision);
            m_stand_in.CopRevision = "COP-0200";
            m_stand_in.PsocRevision = "P9";
            m_backplane.BP_B9(1);
            Assert.Equal("COP-0200P9", m_backplane.Revision);
        }

        [Fact]
        public void ModeCommandsChangeTheBackplane()
        {
            // Scan has to run first, because RegisterAllTrays and Children.Get(4) need the trays.
            Scan();
            m_backplane.GoToConfigMode();
            m_backplane.ReadStatus();
            Assert.Equal(BackplaneMode.BP_CONFIGURATION_MODE, m_backplane.HwStatus);
            Assert.NotEqual(0u, m_backplane.LogicStatus & LogicStatuses.DLS_CONFIGURATION_MODE);

            m_backplane.StartProcess();
            m_backplane.ReadStatus();
            Assert.Equal(1, m_backplane.CurrentAction);
            m_backplane.StopProcess();
            m_backplane.ReadStatus();
            Assert.Equal(0, m_backplane.CurrentAction);

            m_backplane.RegisterAllTrays();
            m_backplane.ReadStatus();
            // Tray 4 started with HwStatus 13 and reads 0 once it is registered.
            Assert.Equal(0, ((Tray)m_backplane.Children.Get(4)).HWStatus);

            m_backplane.GoTo_Production_Mode();
            Assert.Equal(BackplaneMode.BP_PRODUCTION_MODE, m_stand_in.HwStatus);
            m_backplane.Reset();
            m_backplane.ReadStatus();
            Assert.Equal(BackplaneMode.BP_STANDART_MODE, m_backplane.HwStatus);
        }

        [Fact]
        public void PsocIspStepsRunInIspMode()
        {
            m_backplane.ReadStatus();
            var refused = Assert.Throws<ModbusOperationException>(() => m_backplane.Init_Target_PSoC_Check_Silicon_ID());
            Assert.Equal(ConnectionCodes.EXCEPTION, refused.ProtocolException);

            m_backplane.GoTo_ISP_Mode();
            m_backplane.Init_Target_PSoC_Check_Silicon_ID();
            Assert.True(m_stand_in.SiliconIdChecked);
            // Seeding a block shows that the erase clears every block.
            m_stand_in.PsocBlocks[9] = new byte[] { 1 };
            m_backplane.Erase_Target_PSoC_Flash();
            Assert.Empty(m_stand_in.PsocBlocks);
            m_backplane.Program_Flash_Block(3, new byte[] { 0xDE, 0xAD, 0xBE, 0xEF });
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, m_stand_in.PsocBlocks[3]);
            m_backplane.Write_Security_Data_Check_Checksum(new byte[] { 0x11, 0x22 });
            Assert.Equal(new byte[] { 0, 0, 0x11, 0x22 }, m_stand_in.SecurityData);
        }

        [Fact]
        public void ConfigurationEepromAndChipMemory()
        {
            m_backplane.ReadStatus();
            // The EEPROM order is the second argument first: bytes 1, 2, 3, 0x40, then 0x1234 and
            // 0x5678 high byte first. ReadConfiguration maps them back to PowerControl 1 and
            // ComType 2.
            m_backplane.WriteConfiguration(2, 1, 3, 0x40, 0x1234, 0x5678);
            Assert.Equal(new byte[] { 1, 2, 3, 0x40, 0x12, 0x34, 0x56, 0x78 }, m_stand_in.Eeprom.Skip(Backplane.BP_CFG_DATA_ADDRESS).Take(8).ToArray());
            m_stand_in.Eeprom[Backplane.BP_CFG_DATA_ADDRESS + 3] = 0x41;
            m_backplane.ReadConfiguration();
            Assert.Equal((1, 2, 3, 0x41, 0x1234, 0x5678), (m_backplane.PowerControl, m_backplane.ComType, m_backplane.TrayType, m_backplane.XRes, m_backplane.LowThreshold, m_backplane.HighThreshold));

            // 300 bytes of i * 7 wrapped to a byte; they differ at each of the first 256 offsets,
            // so a misplaced chunk would show.
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            m_backplane.WriteEEPROM(0x20, data);
            Assert.Equal(data, m_stand_in.Eeprom.Skip(0x20).Take(300).ToArray());
            Assert.Equal(data, m_backplane.ReadEEPROM(0x20, 300));

            // Trays[0], [2] and [3] are the trays at addresses 1, 3 and 4, every tray present.
            m_backplane.WriteAllTraysEEPROM(0x10, new byte[] { 9, 8 });
            Assert.All(new[] { 0, 2, 3 }, t => Assert.Equal(new byte[] { 9, 8 }, m_stand_in.Trays[t].Eeprom.Skip(0x10).Take(2).ToArray()));

            m_stand_in.ChipMemory[0x40] = 0x77;
            Assert.Equal(new byte[] { 0x77, 0 }, m_backplane.Read_RAM(0x40, 2));
            // A zero-length read is refused with CODE_INCORRECT_REQUEST_DATA_EX.
            Assert.Equal(ModbusOperationResult.CODE_INCORRECT_REQUEST_DATA_EX, Assert.Throws<ModbusOperationException>(() => m_backplane.ReadEEPROM(0, 0)).Code);
            var outside = Assert.Throws<ModbusOperationException>(() => m_backplane.ReadEEPROM(0x3F0, 0x20));
            Assert.Equal(ModbusOperationResult.CODE_READ_EEPROM_EX, outside.Code);
            Assert.Equal(ConnectionCodes.INVALID_ADDRESS, outside.ProtocolException);
        }

        [Fact]
        public void TrayStatusConfigurationAndEeprom()
        {
            Scan();
            var tray = (Tray)m_backplane.Children.Get(1);
            tray.WriteConfiguration(4, 1);
            Assert.Equal(new byte[] { 1, 4, 0 }, m_stand_in.Trays[0].Eeprom.Skip(Tray.TRAY_CFG_DATA_ADDRESS).Take(3).ToArray());
            tray.PowerUpAfterReset(true);
            Assert.Equal(1, m_stand_in.Trays[0].Eeprom[Tray.RESET_ACTION_VAR_ADDRESS]);
            // Writing the configuration again leaves the reset-action byte set by
            // PowerUpAfterReset at 1.
            tray.WriteConfiguration(4, 1);
            Assert.Equal(1, m_stand_in.Trays[0].Eeprom[Tray.RESET_ACTION_VAR_ADDRESS]);
            m_stand_in.Trays[0].Eeprom[Tray.TRAY_TYPE_TRAY_ADDRESS] = 6;
            m_stand_in.Trays[0].Eeprom[Tray.TRAY_CFG_DATA_ADDRESS + 1] = 5;
            // TrayType comes from its own EEPROM address, ComType from the configuration's second
            // byte, and PowerControl stays 1 from the first byte.
            tray.ReadConfiguration();
            Assert.Equal((1, 5, 6), (tray.PowerControl, tray.ComType, tray.TrayType));

            // 250 bytes running down from 255 to 6.
            byte[] data = Enumerable.Range(0, 250).Select(i => (byte)(255 - i)).ToArray();
            tray.WriteEEPROM(0x0, data);
            Assert.Equal(data, tray.ReadEEPROM(0x0, 250));
            Assert.Equal(data, m_stand_in.Trays[0].Eeprom.Take(250).ToArray());

            // Meters are listed by address minus one, so this removes meter 2: its slot reads
            // TRAY_NOT_INSTALL and DLS_IS_NOT_INSTALLED, and CreateMeters makes only meter 1.
            m_stand_in.Trays[0].Meters[1] = null;
            var logic = new uint[16];
            var hw = new byte[16];
            tray.ReadStatus(logic, hw);
            Assert.Equal(TrayHwStatus.TRAY_NOT_INSTALL, hw[1]);
            Assert.Equal(LogicStatuses.DLS_FREE, logic[0]);
            Assert.Equal(LogicStatuses.DLS_IS_NOT_INSTALLED, logic[1]);
            tray.CreateMeters(logic, hw, 0);
            Assert.Single(tray.Children);

            // The range 0x1F0 + 0x20 ends at 0x210 and is refused the same way as the backplane's.
            var outside = Assert.Throws<ModbusOperationException>(() => tray.ReadEEPROM(0x1F0, 0x20));
            Assert.Equal(ModbusOperationResult.CODE_READ_EEPROM_EX, outside.Code);
            Assert.Equal(ConnectionCodes.INVALID_ADDRESS, outside.ProtocolException);
        }

        [Fact]
        public void PowerByMaskForAllAndThroughTrayAndMeter()
        {
            Scan();
            // Mask bit 2 (0x04) selects the tray at address 3, Trays[2], and leaves tray 1
            // unpowered.
            m_backplane.PowerOn(0x04);
            Assert.Equal((false, true), (m_stand_in.Trays[0].Power, m_stand_in.Trays[2].Power));
            Assert.True(((Tray)m_backplane.Children.Get(3)).IsPowerOn);
            // A powered meter reports the power bit with its status.
            var meter_logic = new uint[16];
            ((Tray)m_backplane.Children.Get(3)).ReadStatus(meter_logic, new byte[16]);
            // Slot 4 is meter 5 on tray 3.
            Assert.Equal(LogicStatuses.DLS_FREE, meter_logic[4]);

            var meter = (Meter)m_backplane.Children.Get(1).Children.Get(2);
            // Powering through a meter switches every present tray on, and PowerOff switches every
            // one off, not only the meter's tray.
            meter.PowerOn();
            Assert.True(m_stand_in.Trays.Where(t => t != null).All(t => t.Power));
            meter.PowerOff();
            Assert.True(m_stand_in.Trays.Where(t => t != null).All(t => !t.Power));

            m_backplane.PowerOn(0x04);
            // The wait lasts until the status shows the tray's power off.
            m_stand_in.Trays[2].PowerLag = 2;
            m_backplane.PowerOff(0x04);
            Assert.False(m_stand_in.Trays[2].Power);
            Assert.False(((Tray)m_backplane.Children.Get(3)).IsPowerOn);
        }

        [Fact]
        public void TransparentModeReachesTheMeter()
        {
            Scan();
            var meter = (Meter)m_backplane.Children.Get(3).Children.Get(5);
            // ReadRAM works from the meter's memory map, so the test gives it a RAM of 0x100 bytes
            // with 16 bytes per request.
            meter.MemMap = new MemoryMap { RAM = new RamParameters { Size = 0x100, ReadMaxSize = 16, WriteMaxSize = 16 } };
            // Meters[4] of Trays[2] is meter 5 on tray 3, the meter taken above.
            m_stand_in.Trays[2].Meters[4].Ram[0x10] = 0x5A;

            meter.TransparentOn();
            Assert.Equal((3, 5), (m_stand_in.TransparentTray, m_stand_in.TransparentMeter));
            Assert.NotEqual(0u, m_backplane.LogicStatus & LogicStatuses.DLS_TRANSPARENT_MODE);
            // In transparent mode this read passes through the backplane to the meter's own RAM.
            Assert.Equal(new byte[] { 0x5A }, meter.ReadRAM(0x10, 1));
            meter.TransparentOff();
            Assert.Equal(0, m_stand_in.TransparentTray);

            var tray = (Tray)m_backplane.Children.Get(1);
            // Through a tray, the argument picks the meter, so this targets meter 2 on tray 1.
            tray.TransparentOn(2);
            Assert.Equal((1, 2), (m_stand_in.TransparentTray, m_stand_in.TransparentMeter));
            tray.TransparentOff();
            Assert.Equal(BackplaneMode.BP_STANDART_MODE, m_stand_in.HwStatus);

            Assert.Equal(ModbusOperationResult.CODE_INCORRECT_REQUEST_DATA_EX, Assert.Throws<ModbusOperationException>(() => m_backplane.TransparentOn(2, 1)).Code);
        }

        [Fact]
        public void CallsThatNeedAParentThrowWithoutOne()
        {
            // A Tray or Meter made without a parent backplane throws CODE_WRONG_COMMAND_TYPE_EX
            // from each of these calls, with the message checked last.
            int not_supported = ModbusOperationResult.CODE_WRONG_COMMAND_TYPE_EX;
            var tray = new Tray(1);
            var meter = new Meter(1);
            Assert.Equal(not_supported, Assert.Throws<ModbusOperationException>(() => tray.ReadStatus()).Code);
            Assert.Equal(not_supported, Assert.Throws<ModbusOperationException>(() => tray.ReadEEPROM(0, 1)).Code);
            Assert.Equal(not_supported, Assert.Throws<ModbusOperationException>(() => tray.WriteEEPROM(0, new byte[1])).Code);
            Assert.Equal(not_supported, Assert.Throws<ModbusOperationException>(() => tray.TransparentOn(1)).Code);
            Assert.Equal(not_supported, Assert.Throws<ModbusOperationException>(() => tray.PowerOn()).Code);
            Assert.Equal(not_supported, Assert.Throws<ModbusOperationException>(() => meter.TransparentOff()).Code);
            Assert.Equal(not_supported, Assert.Throws<ModbusOperationException>(() => meter.PowerOff()).Code);
            Assert.Equal("Device does not support the command", Assert.Throws<ModbusOperationException>(() => meter.PowerOn()).CodeMessage);
        }

        [Fact]
        public void NoAnswerFromTheBackplane()
        {
            m_stand_in.Silent = true;
            var e = Assert.Throws<ModbusOperationException>(() => m_backplane.ReadStatus());
            Assert.Equal(ModbusOperationResult.CODE_OPERATION_FAILED_EX, e.Code);
            Assert.Equal(ConnectionCodes.TIMEOUT, e.ProtocolException);
        }

        [Fact]
        public void CopProgrammingOverIsp()
        {
            using (var pty = new PtyPair())
            {
                var stand_in = new BackplaneStandIn(1, 0x0A0B0C);
                using (StandInHost.Serial(stand_in, pty.Far))
                {
                    var cop = Modules.Join(new BpCOP(), pty.Near, ModuleType.ModbusRTU_LormeRex_ISP_Serial);
                    cop.ResetCOP();
                    Assert.Equal(1, stand_in.CopResets);

                    byte[] block = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                    cop.WriteBlock16(0x1FF0, block);
                    Assert.Equal(block, stand_in.CopFlash.Skip(0x1FF0).Take(16).ToArray());
                    Assert.Equal(block, cop.ReadBlock16(0x1FF0));

                    cop.EraseRegion(1);
                    Assert.Equal(Enumerable.Repeat((byte)0xFF, 16), cop.ReadBlock16(0x1FF0));
                    cop.WriteBlock16(0x0400, block);
                    cop.EraseSegment(2);
                    Assert.Equal(Enumerable.Repeat((byte)0xFF, 16), stand_in.CopFlash.Skip(0x400).Take(16));

                    var e = Assert.Throws<ModbusOperationException>(() => cop.EraseRegion(200));
                    Assert.Equal(ConnectionCodes.INVALID_ADDRESS, e.ProtocolException);
                }
            }
        }
    }
}
