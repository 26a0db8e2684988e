/*
 * Stand-in for the LanlaLio scoreboard, not a real one: it answers nothing, as the scoreboard does,
 * and keeps every byte it receives on its serial line so the frames can be read back.
 */
using System.Collections.Generic;

namespace DeviceStandIns
{
    public class ScoreboardStandIn : DeviceStandIn
    {
        private readonly List<byte> m_received = new List<byte>();

        public byte[] Received
        {
            get { lock (m_received) return m_received.ToArray(); }
        }

        protected internal override int Consume(byte[] buffer, int count)
        {
            lock (m_received)
            {
                for (int i = 0; i < count; i++) m_received.Add(buffer[i]);
            }
            return count;
        }
    }
}
