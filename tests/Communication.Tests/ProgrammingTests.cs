using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Communication.Devices;
using CommunicationModule;
using CommunicationModule.Protocols.Programming;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own chip, host, device and
    /// info list.
    /// </summary>
    public class ProgrammingTests : IDisposable
    {
        private readonly AducLoaderStandIn m_chip = new AducLoaderStandIn();
        private readonly StandInHost m_host;
        private readonly ModbusDevice m_device;
        private readonly List<ProgrammingProcessInfo> m_infos = new List<ProgrammingProcessInfo>();

        public ProgrammingTests()
        {
            m_host = StandInHost.Tcp(m_chip);
            m_device = Modules.Join(new ModbusDevice(), m_host.Endpoint, ModuleType.ModbusRTU_TCP);
            m_device.ProgrammingProtocol = ProgrammingProtocols.ADuC70xx;
            m_device.ProgrammingBaudRate = 115200;
        }

        public void Dispose()
        {
            m_host.Dispose();
        }

        private ProgrammingProtocolParameters Parameters(bool thread)
        {
            var param = new ProgrammingProtocolParameters { use_protocol_thread = thread };
            // The callback may run on the protocol's thread, so additions to m_infos are locked,
            // and the assertions lock the same list.
            param.update_prog_info_delegate = (index, info) => { lock (m_infos) m_infos.Add(info); };
            // Region 0x100 holds 40 bytes (i * 5) and region 0x400 holds 20 bytes (0xE0 + i).
            param.data.Add(new Region { lo_address = 0x100, data = Enumerable.Range(0, 40).Select(i => (byte)(i * 5)).ToList() });
            param.data.Add(new Region { lo_address = 0x400, data = Enumerable.Range(0, 20).Select(i => (byte)(0xE0 + i)).ToList() });
            return param;
        }

        private static void AssertFlashHoldsRegions(AducLoaderStandIn chip, ProgrammingProtocolParameters param)
        {
            // Compares the flash, starting at each region's low address and over the region's
            // length, against that region's data byte by byte.
            foreach (Region region in param.data)
                Assert.Equal(region.data, chip.Flash.Skip((int)region.lo_address).Take(region.data.Count));
        }

        // Progress outside the wait for the chip stays within its range; the last info carries
        // the result.
        private void AssertProgressWithin(int low, int high)
        {
            // Infos with Waiting status are left out of the range check.
            lock (m_infos)
                Assert.All(m_infos.Where(i => i.Status != ProgrammingProcessStatus.Waiting), i => Assert.InRange(i.Progress, low, high));
        }

        [Fact]
        public void ProgramsTheRegionsAndRuns()
        {
            Assert.Equal(ProgrammingProtocols.ADuC70xx, m_device.ProgrammingProtocol);
            ProgrammingProtocolParameters param = Parameters(false);
            ProgrammingProtocolResult result = m_device.RunProgramming(param);
            Assert.Equal(ProgrammingProtocolResult.PROTOCOL_OK, result.Code);
            Assert.Equal(ProgrammingProcessStatus.Complete, m_device.ProgrammingStatus);
            AssertFlashHoldsRegions(m_chip, param);
            // 0x100 + 40 = 0x128 is the first byte after the first region, and it must still hold
            // the erased value 0xFF.
            Assert.Equal(0xFF, m_chip.Flash[0x128]);
            Assert.Equal(3, m_chip.ErasedPages);
            Assert.True(m_chip.Running);
            Assert.False(m_chip.MassErased);

            ProgrammingProcessStatus[] statuses = m_infos.Select(i => i.Status).Distinct().ToArray();
            Assert.Contains(ProgrammingProcessStatus.Erasing, statuses);
            Assert.Contains(ProgrammingProcessStatus.Writing, statuses);
            Assert.Contains(ProgrammingProcessStatus.Verification, statuses);
            // The last info carries the final status, full progress and PROTOCOL_OK.
            Assert.Equal(100, m_infos.Last().Progress);
            Assert.Equal(ProgrammingProcessStatus.Complete, m_infos.Last().Status);
            Assert.Equal(ProgrammingProtocolResult.PROTOCOL_OK, m_infos.Last().GetErrorCode());
            AssertProgressWithin(0, 100);

            // An image that ends at the end of the flash erases its last page and none after it.
            param = Parameters(false);
            // Adds 0x200 bytes that end exactly at the end of the flash, and the run must still
            // succeed and write them.
            param.data.Add(new Region { lo_address = (uint)(m_chip.Flash.Length - 0x200), data = Enumerable.Repeat((byte)0x3C, 0x200).ToList() });
            Assert.Equal(ProgrammingProtocolResult.PROTOCOL_OK, m_device.RunProgramming(param).Code);
            AssertFlashHoldsRegions(m_chip, param);
            Assert.Equal(100, m_infos.Last().Progress);
        }

        [Fact]
        public void ProgramsOnItsOwnThreadWithMassEraseAtProgrammingSpeed()
        {
            var chip = new AducLoaderStandIn();
            using (var pty = new PtyPair())
            using (StandInHost.Serial(chip, pty.Far))
            {
                var device = Modules.Join(new ModbusDevice(), pty.Near, ModuleType.ModbusRTU_Serial);
                device.ProgrammingProtocol = ProgrammingProtocols.ADuC70xx;
                device.ProgrammingBaudRate = 115200;
                ProgrammingProtocolParameters param = Parameters(true);
                param.mass_erase = true;
                param.is_meter_with_virtual_eeprom = true;
                var speeds = new List<int>();
                UpdateProgrammingInfo record = param.update_prog_info_delegate;
                // Each progress update records the port speed at that moment and then forwards the
                // info to the original recorder, whose lock nests under this one on the same
                // thread.
                param.update_prog_info_delegate = (index, info) => { lock (m_infos) speeds.Add(param.port.Speed); record(index, info); };

                // With use_protocol_thread set, the call returns null and the run continues on its
                // own thread; the 200 ms sleep lets the last update arrive.
                Assert.Null(device.RunProgramming(param));
                Modules.Until(() => device.ProgrammingStatus == ProgrammingProcessStatus.Complete);
                Thread.Sleep(200);
                lock (m_infos)
                {
                    Assert.Equal(ProgrammingProcessStatus.Complete, m_infos.Last().Status);
                    // With these settings, progress ends at 80 and stays within 20 to 80
                    // throughout.
                    Assert.Equal(80, m_infos.Last().Progress);
                    // The port ran at the programming speed until the run ended.
                    Assert.All(speeds.Take(speeds.Count - 1), speed => Assert.Equal(115200, speed));
                    // Only the last update sees 9600, so the speed is set back before the final
                    // report.
                    Assert.Equal(9600, speeds.Last());
                }
                AssertProgressWithin(20, 80);
                int after = 0;
                // The module's own port is also left at 9600 after the run.
                CommunicationModule.CommunicationModule.ExecuteOnInstance(device.Communication.Key, (port, protocol) => after = port.Speed);
                Assert.Equal(9600, after);
                Assert.True(chip.MassErased && chip.Running);
                // Mass erase replaces page erases, so no page erases are counted.
                Assert.Equal(0, chip.ErasedPages);
                AssertFlashHoldsRegions(chip, param);
            }
        }

        [Fact]
        public void RefusedWriteOrVerifyAndForeignSignatureFail()
        {
            m_chip.NackWrites = true;
            Assert.Equal(ProgrammingProtocolResult.WRITE_ERROR, m_device.RunProgramming(Parameters(false)).Code);
            m_chip.NackWrites = false;
            m_chip.NackVerify = true;
            ProgrammingProtocolResult verify = m_device.RunProgramming(Parameters(false));
            Assert.Equal(ProgrammingProtocolResult.VERIFY_ERROR, verify.Code);
            Assert.Equal("Cannot verify block", verify.ToString());
            Assert.Equal(ProgrammingProcessStatus.Error, m_device.ProgrammingStatus);
            Assert.Equal(ProgrammingProcessStatus.Error, m_infos.Last().Status);

            m_chip.Signature = "STM32F1 loader";
            // A foreign loader signature ends the run in WAITING_ERROR.
            Assert.Equal(ProgrammingProtocolResult.WAITING_ERROR, m_device.RunProgramming(Parameters(false)).Code);
        }

        [Fact]
        public void StopProgrammingCancels()
        {
            // A silent chip keeps the threaded run in Waiting, so StopProgramming lands during
            // that wait.
            m_chip.Silent = true;
            Assert.Null(m_device.RunProgramming(Parameters(true)));
            Modules.Until(() => m_device.ProgrammingStatus == ProgrammingProcessStatus.Waiting);
            Assert.Equal(ProgrammingProcessStatus.Waiting, m_device.ProgrammingStatus);
            m_device.StopProgramming();
            // After the abort, a short sleep lets the last info arrive before it is read under the
            // lock.
            Modules.Until(() => m_device.ProgrammingStatus == ProgrammingProcessStatus.Aborted);
            Thread.Sleep(200);
            ProgrammingProcessInfo last;
            lock (m_infos) last = m_infos.Last();
            Assert.Equal(ProgrammingProcessStatus.Aborted, last.Status);
            Assert.Equal(ProgrammingProtocolResult.CANCELLED, last.GetErrorCode());
            Assert.Equal("Cancelled by user", last.GetErrorDescription());
            Assert.Equal(ProgrammingProcessStatus.Aborted, m_device.ProgrammingStatus);
        }
    }
}
