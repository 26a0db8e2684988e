/*
 * Public mutable state for one fast data stream: its code, frame size, a default 200 ms period, a
 * timeout stopwatch, and received frames with a separate lock object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Communication.Protocols.Modbus
{
    // ***************** //
    // Fast stream tools
    public class ModbusFastStreamBunch
    {
        public bool is_initialized = false;
        public byte fs_code;
        public int frame_size;
        public int frame_period_ms = 200;
        public Stopwatch frame_timeout_timer = new Stopwatch();
        public object frames_synchro = new Object();
        public List<byte[]> frames = new List<byte[]>();
    }
}
