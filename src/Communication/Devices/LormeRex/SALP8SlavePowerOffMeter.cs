/*
 * Controls a meter on top of the ModbusMeter register access, where raising the serial port's RTS
 * line is the slave power-off step and CTS reports the device state. PowerOff raises RTS and
 * leaves the port open, and PowerOn lowers RTS and waits for the device. PerformMeasurement writes
 * a 26-byte control block to RAM at address 128 and then waits for the measurement to finish.
 * PollingType chooses how waiting is done: a fixed sleep of PollingTimeoutMs, or polling CTS every
 * 10 ms until that timeout. m_powered_off links PowerOff and PowerOn so that the extra open left
 * by PowerOff is closed again.
 */
using System.Diagnostics;
using Communication.Ports;
using Communication.Protocols;
using CommunicationModule;
using System;
using System.Threading;

namespace Communication.Devices.LormeRex
{
    /// <summary>
    /// Модбас устройство поддерживающее режим отключения стороны Slav'а, при этом полностью обесточивается.
    /// </summary>
    public class SALP8SlavePowerOffMeter: ModbusMeter
    {
        /// <summary>
        /// Control block written by PerformMeasurement. It is kept between calls, so bytes a call
        /// does not set keep their previous values. Byte 0 holds the control code, bytes 14 and 15
        /// the target concentration, and bytes 24 and 25 the host pressure.
        /// </summary>
        public byte[] SensorStateBunchEx = new byte[AUX_DATA_SIZE];

        public const byte CC_ACTION_INIT_MEAS   = 0x10;    // Контрольный код, задача: первичная инициализация
        public const byte CC_ACTION_SEQ_MEAS    = 0x20;    // Контрольный код, задача: продолжить измерения.
        public const byte CC_ACTION_TARGER_CONC_UFLT = 0x30;    // Контрольный код, задача: прокалибровать концентрацию по нефильтрованным данным.
        public const byte CC_ACTION_TARGER_CONC_FLT  = 0x31;    // Контрольный код, задача: прокалибровать концентрацию по отфильтрованным данным.
        public const byte CC_ACTION_ZERO_UFLT   = 0x40;    // Контрольный код, задача: прокалибровать ноль по нефильтрованным данным.
        public const byte CC_ACTION_ZERO_FLT    = 0x41;    // Контрольный код, задача: прокалибровать ноль по отфильтрованным данным.
        public const byte CC_ACTION_BGND_UFLT   = 0x50;    // Контрольный код, задача: прокалибровать фон по нефильтрованным данным.
        public const byte CC_ACTION_BGND_FLT    = 0x51;    // Контрольный код, задача: прокалибровать фон по отфильтрованным данным.
        public const byte CC_ACTION_RST_FILTERS = 0x60;    // Контрольный код, задача: сбросить фильтры.
        public const byte CC_ACTION_ABC         = 0x70;    // Контрольный код, задача: провести калибровку базового уровня (ABC)

        // Биты параметра "CC_Word"
        private const byte CC_RESET_FILTERS_ENABLE     = (1 << 1);
        private const byte CC_CAL_DATA_SOURCE_FILTERED = (1 << 0);

        // Размер непрерывной страницы памяти для оборудования SrAL
        private const ushort BASE_ADDRESS = 128;     
        /// <summary>
        /// Fixes the block length; PerformMeasurement indexes up to byte 25 directly.
        /// </summary>
        private const byte   AUX_DATA_SIZE = 26;     //Важно - в коде 26 байт жестко подразумивается как 26 байт (не меняется).

        public SlavePowerOffPollingType PollingType { get; set; }

        public uint PollingTimeoutMs { get; set; }

        // PowerOff keeps the port open, so its RTS stays raised until PowerOn.
        private bool m_powered_off;

        public SALP8SlavePowerOffMeter()
            : base()
        {
            PollingType = SlavePowerOffPollingType.CTSPinControl;
            // With the default 250 ms and 10 ms polling, CTS is checked about 25 times before
            // giving up.
            PollingTimeoutMs = 250;
        }

        public bool PowerOn()
        {
            bool delegate_state = false;
            // The result flag is set inside the callback. It stays false when the port is not a
            // ComPort or cannot be opened.
            Communication.Value.Execute(Communication.Key, (port, protocol) => {
                var com_port = port as ComPort;
                if (com_port == null || !OpenPort(port))
                    return;

                var stopwatch = new Stopwatch();
                // Lowering RTS reverses PowerOff; the code below then waits for the device.
                com_port.RTSpin = false;

                switch (PollingType)
                {
                    case SlavePowerOffPollingType.Timeout:
                        System.Threading.Thread.Sleep((int)PollingTimeoutMs);
                        // In timeout mode readiness is not checked, so the result is true once the
                        // sleep ends.
                        delegate_state = true;
                        break;

                    case SlavePowerOffPollingType.CTSPinControl:
                        stopwatch.Start();
                        // Waits for CTS to rise. The stopwatch is paused only while its elapsed
                        // time is read. The loop ends at PollingTimeoutMs even if CTS is still
                        // low, and false is then returned.
                        while (!com_port.CTSpin)
                        {
                            stopwatch.Stop();
                            if (stopwatch.ElapsedMilliseconds >= PollingTimeoutMs)
                                break;
                            stopwatch.Start();
                            System.Threading.Thread.Sleep(10);
                        }
                        delegate_state = com_port.CTSpin;
                        break;
                }
                ClosePort(port);
                // After PowerOff the port carries one more open, so a second close is issued for
                // it.
                if (m_powered_off)
                    ClosePort(port);
                m_powered_off = false;
            });
            return delegate_state;
        }

        public bool PowerOff()
        {
            Communication.Value.Execute(Communication.Key, (port, protocol) =>
            {
                var com_port = port as ComPort;
                // When already powered off, the port is still open from the earlier call, so it is
                // not opened again.
                if (com_port == null || (!m_powered_off && !OpenPort(port)))
                    return;

                com_port.RTSpin = true;
                m_powered_off = true;
            });

            // Returns true even when the callback returned early without touching RTS.
            return true;
        }

        public void PerformMeasurement(bool initial, bool apply_external_code, byte cc_action, byte[] target_conc, byte[] host_pressure)
        {
            bool delegate_state = false;

            // 1. Установка SensorStateBunchEx
            if (apply_external_code == true)
            {
                // With an external code, initial is ignored and cc_action goes into byte 0
                // unchanged.
                SensorStateBunchEx[0] = cc_action;
                if ((cc_action == CC_ACTION_TARGER_CONC_UFLT) || (cc_action == CC_ACTION_TARGER_CONC_FLT))
                {
                    // Target concentration is stored only for the two target-concentration actions
                    // and only with exactly two bytes; otherwise bytes 14 and 15 keep their old
                    // contents.
                    if ((target_conc != null) && (target_conc.Length == 2))
                    {
                        SensorStateBunchEx[14] = target_conc[0];
                        SensorStateBunchEx[15] = target_conc[1];
                    }
                }
                // host_pressure must be non-null and hold at least two bytes whenever
                // apply_external_code is true.
                SensorStateBunchEx[24] = host_pressure[0];
                SensorStateBunchEx[25] = host_pressure[1];
            }
            else if (initial == true)
                SensorStateBunchEx[0] = CC_ACTION_INIT_MEAS;
            else
                SensorStateBunchEx[0] = CC_ACTION_SEQ_MEAS;

            // 3. Запись в регистры устройства
            WriteRAM(BASE_ADDRESS, SensorStateBunchEx);

            // 4. Ждем окончания измерений
            switch (PollingType)
            {
                case SlavePowerOffPollingType.Timeout:
                    System.Threading.Thread.Sleep((int)PollingTimeoutMs);
                    break;

                case SlavePowerOffPollingType.CTSPinControl:
                    {
                        Communication.Value.Execute(Communication.Key, (port, protocol) => {
                            delegate_state = false;
                            var com_port = port as ComPort;
                            if (com_port == null || !OpenPort(port))
                                return;

                            var stopwatch = new Stopwatch();
                            stopwatch.Start();
                            // Here the end of measurement is CTS dropping, the reverse of the
                            // check in PowerOn.
                            while (com_port.CTSpin)
                            {
                                stopwatch.Stop();
                                if (stopwatch.ElapsedMilliseconds >= PollingTimeoutMs)
                                    break;
                                stopwatch.Start();
                                System.Threading.Thread.Sleep(10);
                            }
                            delegate_state = !com_port.CTSpin;
                            ClosePort(port);
                        });

                        // Thrown both when the port is unusable and when CTS stays raised past
                        // PollingTimeoutMs; timeout mode performs no such check.
                        if (delegate_state == false)
                            throw new InvalidCastException("Provided port is not valid");
                    }
                    break;
            }
        }
    }
}
