using System;
using System.Collections.Generic;
using System.IO;
using Communication.Devices;
using Communication.Devices.HanaEng;
using CommunicationModule;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    public class ThermalCameraTests
    {
        private static TC4TempCam Camera(StandInHost host)
        {
            // MemMap is assigned after Join, so it has to be set before any read or write call is
            // made.
            var camera = Modules.Join(new TC4TempCam { Addr = new Device.Address(1) }, host.Endpoint, ModuleType.ModbusRTU_TCP);
            camera.MemMap = MapUtils.LoadMemoryMap(Path.Combine(AppContext.BaseDirectory, "Maps", "TC4TempCam.xml"));
            return camera;
        }

        [Fact]
        public void SwitchesVideoAndResets()
        {
            var stand_in = new ThermalCameraStandIn();
            using (var host = StandInHost.Tcp(stand_in))
            {
                TC4TempCam camera = Camera(host);
                // Turning video and LED on is expected to write 5 to holding register 0.
                Assert.True(camera.SetVideoOnOff(true, true, false));
                Assert.True(camera.IsVideoOn);
                Assert.True(camera.IsLedOn);
                Assert.Equal(5, stand_in.HoldingRegisters[0]);

                Assert.True(camera.SetVideoOnOff(true, false, true));
                Assert.False(camera.IsVideoOn);
                Assert.False(camera.IsLedOn);
                Assert.Equal(1, stand_in.InputRegisters[0x0B]);

                Assert.True(camera.SetVideoOnOff(false, false, false));
                Assert.Equal(0, stand_in.InputRegisters[0x0B]);
                camera.Reset();
                Assert.Equal(1, stand_in.ResetCount);
            }
        }

        [Fact]
        public void ReadsInfoStatusesAndAverages()
        {
            var stand_in = new ThermalCameraStandIn();
            ushort[] ir = stand_in.InputRegisters;
            // Each 32-bit value spans two registers with the low word first: 0x28 and 0x29 give ID
            // 0x12345678, and 0x2A and 0x2B give TypeId 0x00010004.
            ir[0x28] = 0x5678; ir[0x29] = 0x1234; ir[0x2A] = 0x0004; ir[0x2B] = 0x0001; ir[0x2E] = 17; ir[0x2F] = 0x0203;
            ir[0x0B] = 3;
            // Temperatures are signed hundredths of a degree: 2150 gives 21.5, and the unsigned
            // word for -550 gives -5.5.
            ir[0] = 0x0042; ir[2] = 0x0003; ir[3] = 0x0130; ir[6] = 2150; ir[7] = unchecked((ushort)-550);
            // The 24 registers from 0x0D hold a max, min and average triple for each of eight
            // objects. So max[0] is 1000 (10.00), min[0] is 1001, and avg[7] is at k = 23, which
            // gives 10.23.
            for (int k = 0; k < 24; k++) ir[0x0D + k] = (ushort)(1000 + k);
            // k = 4 is the min of object 1, so it checks sign handling at -2.5.
            ir[0x0D + 4] = unchecked((ushort)-250);
            using (var host = StandInHost.Tcp(stand_in))
            {
                TC4TempCam camera = Camera(host);
                camera.ReadDeviceInfo();
                Assert.Equal(0x12345678u, camera.ID);
                Assert.Equal(0x00010004u, camera.TypeId);
                Assert.Equal(17, camera.TableNumber);
                Assert.Equal(0x0203, camera.FwRevision);
                // After ReadDeviceInfo, register 0x0B = 3 is expected to set both the video and
                // the LED flags.
                Assert.True(camera.IsVideoOn && camera.IsLedOn && camera.IsInfoRead);

                camera.ReadStatuses();
                Assert.Equal(0x0042, camera.DeviceStatus);
                Assert.Equal(21.5, camera.Temperatures[0]);
                Assert.Equal(-5.5, camera.Temperatures[1]);
                // Objects 1-4 from register 3 (0x0130) in the high byte, 5-8 from register 2 (0x0003) in the low one.
                Assert.Equal((short)0x1C03, camera.AlarmStatus);

                camera.ReadAverages();
                Assert.Equal(10.00, camera.MaxTemperatures[0]);
                Assert.Equal(10.01, camera.MinTemperatures[0]);
                Assert.Equal(10.23, camera.AvgTemperatures[7]);
                Assert.Equal(-2.5, camera.MinTemperatures[1]);
            }
        }

        [Fact]
        public void ReadsFullFrameAsTemperatures()
        {
            var stand_in = new ThermalCameraStandIn();
            stand_in.InputRegisters[0x30] = 2500;
            // Frame registers start at 0x30 and run row by row, and the frame is indexed [x, y].
            // So row 2, column 3 lands at frame[3, 2], and offset 991 = 30 * 32 + 31 lands at
            // frame[31, 30] when there are 32 points per row.
            stand_in.InputRegisters[0x30 + 2 * TC4TempCam.POINT_COUNT_X + 3] = unchecked((ushort)-1234);
            stand_in.InputRegisters[0x30 + 991] = 77;
            using (var host = StandInHost.Tcp(stand_in))
            {
                TC4TempCam camera = Camera(host);
                camera.ReadFullFrame();
                int[,] frame = camera.GetTemperatureFrame();
                Assert.Equal(2500, frame[0, 0]);
                Assert.Equal(-1234, frame[3, 2]);
                Assert.Equal(77, frame[31, 30]);
                // Registers that were not seeded stay 0.
                Assert.Equal(0, frame[1, 0]);
            }
        }

        [Fact]
        public void SavesAndReadsMaskAndEmissivityMap()
        {
            var stand_in = new ThermalCameraStandIn();
            using (var host = StandInHost.Tcp(stand_in))
            {
                TC4TempCam camera = Camera(host);
                Assert.Null(camera.ReadEmissivityMap());
                var mask = new int[TC4TempCam.POINT_COUNT_X, TC4TempCam.POINT_COUNT_Y];
                for (int i = 0; i < TC4TempCam.POINT_COUNT_X; i++)
                    for (int j = 0; j < TC4TempCam.POINT_COUNT_Y; j++)
                        mask[i, j] = (i + j) % 8;
                Assert.True(camera.SaveMask(mask));
                // The mask is stored in EEPROM at two bytes per point in row-major order. Point x
                // = 4, y = 1 holds (4 + 1) % 8 = 5 in the first byte.
                Assert.Equal(5, stand_in.Eeprom[ThermalCameraStandIn.MASK_EEPROM + 2 * (1 * TC4TempCam.POINT_COUNT_X + 4)]);

                // Clearing Mask first proves that ReadMask refills it from the device rather than
                // leaving the saved array in place.
                camera.Mask = null;
                camera.ReadMask();
                Assert.Equal(mask, camera.Mask);

                var emissivities = new List<double> { 0.95, 0.9, 0.875, 0.5, 1.0, 0.125, 0.25, 0.75 };
                Assert.True(camera.SaveEmissivityMap(emissivities));
                Assert.Equal(emissivities, camera.ReadEmissivityMap());
                // A pixel outside the eight objects belongs to none of them.
                mask[3, 3] = 9;
                Assert.True(camera.SaveMask(mask));
                Assert.Equal(emissivities, camera.ReadEmissivityMap());
                // A list that does not have one value per object, and a mask that does not have
                // the camera's dimensions, are both rejected.
                Assert.False(camera.SaveEmissivityMap(new List<double> { 1.0 }));
                Assert.False(camera.SaveMask(new int[2, 2]));
            }
        }
    }
}
