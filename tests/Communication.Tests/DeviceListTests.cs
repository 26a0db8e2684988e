/*
 * Checks that DeviceList keeps its children sorted by address whatever order they arrive in. It
 * finds children by address with Get and by position with the indexer, and removes them by
 * address, by address range or by position.
 */
using Communication.Devices;
using Xunit;

namespace Communication.Tests
{
    public class DeviceListTests
    {
        /// <summary>
        /// Builds a bare ModbusDevice that carries only an address.
        /// </summary>
        private static ModbusDevice At(uint address)
        {
            return new ModbusDevice { Addr = new Device.Address(address) };
        }

        [Fact]
        public void KeepsChildrenOrderedByAddress()
        {
            var list = new DeviceList();
            Assert.False(list.Add(null));
            list.Add(At(7));
            list.Add(At(3));
            var range = new DeviceList();
            range.Add(At(5));
            range.Add(At(1));
            // AddRange merges the second list into order, so children added as 7, 3, 5, 1 end up
            // as 1, 3, 5, 7.
            list.AddRange(range);
            Assert.Equal(new uint[] { 1, 3, 5, 7 }, Addresses(list));
            Assert.Equal(5u, list.Get(5).Addr.Value);
            Assert.Null(list.Get(4));
            // The indexer takes a position, and past the end it gives null.
            Assert.Null(list[9]);

            Assert.True(list.Remove(3));
            Assert.False(list.Remove(3));
            Assert.Equal(new uint[] { 1, 5, 7 }, Addresses(list));

            // A range whose start is above its end is refused and removes nothing, since 5 is
            // still there for the next call, which takes every address from 2 to 7.
            Assert.False(list.RemoveRange(6, 2));
            list.RemoveRange(2, 7);
            Assert.Equal(new uint[] { 1 }, Addresses(list));
            Assert.False(list.RemoveByPosition(1));
            Assert.True(list.RemoveByPosition(0));
            Assert.False(list.HasChildren);
        }

        private static uint[] Addresses(DeviceList list)
        {
            var addresses = new uint[list.Count];
            for (int i = 0; i < list.Count; i++) addresses[i] = list[i].Addr.Value;
            return addresses;
        }
    }
}
