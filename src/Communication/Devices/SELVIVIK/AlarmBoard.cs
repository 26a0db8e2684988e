/*
 * Models an alarm board as a ModbusMeter whose variables are reached by name through the indexer,
 * with a simulation mode that stands in for the hardware. Outside simulation, Update and Commit
 * pass straight to the base class. In simulation, the first Update after the mode is switched on
 * fills every variable with fixed defaults, and later Updates change nothing. Commit then
 * recomputes the CO2 and TWA values, their override status bits and the alarm status bits from the
 * thresholds and overrides held in the variables. Bit masks come from the memory map's bitset
 * definitions, looked up by name.
 */
using System;
using Communication.Ports;
using CommunicationModule.Ports;
using CommunicationModule;
using Communication.Protocols;
using Communication.Protocols.Modbus;
using Communication.Protocols.Modbus.Commands;

namespace Communication.Devices.SELVIVIK
{
    public class AlarmBoard : ModbusMeter
    {
        /// <summary>
        /// Names of memory-map variables and bitsets, used as keys for the indexer and for lookups
        /// in m_memory_map.
        /// </summary>
        public const string SERIAL = "ID";

        public const string TYPE_ID = "Type ID";

        public const string MAP_VERSION = "Map Version";

        public const string VENDOR = "Vendor name";

        public const string PRODUCT = "Product code";

        public const string REVISION = "Revision";

        public const string LOGGER_PERIOD_VALUE = "Log period";

        public const string CO2_ALARM_HIGH_THRES = "CO2 alarm high threshold";

        public const string CO2_ALARM_LOW_THRES = "CO2 alarm low threshold";

        public const string CO2_ALARM_HYST = "CO2 alarm hysteresis";

        public const string TWA_ALARM_HIGH_THRES = "TWA alarm high threshold";

        public const string TWA_ALARM_LOW_THRES = "TWA alarm low threshold";

        public const string TWA_ALARM_HYST = "TWA alarm hysteresis";

        public const string AWARENESS_ALARM_THRES = "Awareness alarm threshold";

        public const string CO2_OVERRIDE = "CO2 override";

        public const string TWA_OVERRIDE = "TWA override";

        public const string CLEAR_TWA_ON_START = "Clear TWA on start";

        public const string S8_READING_PERIOD = "CO2 reading period";

        public const string SCR = "SCR";

        public const string BOARD_STATUS = "Status";
        
        public const string BOARD_ALARM_STATUS = "Alarm status";

        public const string BOARD_CO2_MEAS_STATUS = "CO2 Meas status";

        public const string BOARD_TWA_MEAS_STATUS = "TWA Meas status";

        public const string CO2_VALUE = "CO2";

        public const string TWA_VALUE = "TWA";

        public const string FW_REVISION = "FW revision";

        public const string MODBUS_ADDRESS = "Modbus address";

        public const string BOARD_1ST_ALARM = "CO2 high 1st alarm";

        public const string BOARD_2ND_ALARM = "CO2 high 2nd alarm";

        public const string BOARD_TWA_ALARM = "TWA high alarm";

        public const string BOARD_MEAS_OVERRIDEN = "Overriden";

        public const string SCR_RESTART_LOGGER = "Restart logger";

        public const string SCR_REINIT_LOGGER = "Reinit logger";

        public const string SCR_CLR_TWA_LOGGER = "Reset TWA";

        public const string SCR_ENABLE_S8_COMM = "Enable S8 Comm";

        public const string SCR_DISABLE_S8_COMM = "Disable S8 Comm";

        public const string SCR_RESET = "Reset";


        private bool m_simulation_mode;
        public bool SimulationMode
        {
            set
            {
                m_simulation_mode = value;
                // Switching simulation on schedules the defaults to be written by the next Update;
                // switching it off leaves the simulated values in place.
                if (m_simulation_mode)
                    m_simulation_first_reading = true;
            }
            get
            {
                return m_simulation_mode;
            }
        }

        private bool m_simulation_first_reading;

        public AlarmBoard(): base()
        {
            m_simulation_mode = false;
            m_simulation_first_reading = false;
        }

        public override void Update(params string[] variables)
        {
            if (!m_simulation_mode)
            {
                base.Update(variables);
                return;
            }

            // Later Updates keep whatever Commit or a caller stored, so simulated values persist
            // between cycles.
            if (m_simulation_first_reading)
            {
                // Each value is stored with the exact type Commit later casts it to, such as Int16
                // for thresholds and overrides and UInt16 for status words.
                this[SERIAL] = (uint)0xAABBCCDD;
                this[TYPE_ID] = (uint)0x00EEFF00;
                this[MAP_VERSION] = (byte)0xFF;
                this[VENDOR] = "SELVIVIK";
                this[PRODUCT] = "Alarm board simulation";
                this[REVISION] = "Simulated";
                this[LOGGER_PERIOD_VALUE] = (ushort)500;
                this[CO2_ALARM_HIGH_THRES] = (Int16)30000;
                this[CO2_ALARM_LOW_THRES] = (Int16)15000;
                this[CO2_ALARM_HYST] = (Int16)1000;
                this[TWA_ALARM_HIGH_THRES] = (Int16)30000;
                this[TWA_ALARM_LOW_THRES] = (Int16)15000;
                this[TWA_ALARM_HYST] = (Int16)1000;
                this[AWARENESS_ALARM_THRES] = (Int16)5000;
                // 0x7FFF in an override variable means no override; Commit compares against this
                // value.
                this[CO2_OVERRIDE] = (Int16)0x7FFF;
                this[TWA_OVERRIDE] = (Int16)0x7FFF;
                this[CLEAR_TWA_ON_START] = (Int16)0;
                this[S8_READING_PERIOD] = (ushort)2400;
                this[CO2_VALUE] = (Int16)450;
                this[TWA_VALUE] = (Int16)750;
                this[BOARD_ALARM_STATUS] = (UInt16)0;
                this[BOARD_CO2_MEAS_STATUS] = (UInt16)0;
                this[BOARD_TWA_MEAS_STATUS] = (UInt16)0;
                this[BOARD_STATUS] = (UInt16)0;
                this[FW_REVISION] = (UInt16)0xFFFF;
                this[MODBUS_ADDRESS] = (UInt16)0;
                m_simulation_first_reading = false;
            }
        }

        public override void Commit(params string[] variables)
        {
            if (!m_simulation_mode)
            {
                base.Commit(variables);
                return;
            }

            // Values used when no override is set; they match the defaults written by Update.
            Int16 co2_value = 450;
            Int16 twa_value = 750;

            UInt16 co2_overriden_mask = 0;
            {
                if ((Int16)this[CO2_OVERRIDE] != 0x7FFF)
                {
                    co2_value = (Int16)this[CO2_OVERRIDE];
                    // The mask comes from the Overriden bitset of the status variable. If the
                    // memory map lacks that variable or bitset, Find returns null and this line
                    // throws.
                    co2_overriden_mask = (UInt16)m_memory_map.Vars.
                        Find(x => x.Name == BOARD_CO2_MEAS_STATUS).Bitsets.
                        Find(b => b.Name == BOARD_MEAS_OVERRIDEN).Mask;
                }
            }

            UInt16 twa_overriden_mask = 0;
            {
                if ((Int16)this[TWA_OVERRIDE] != 0x7FFF)
                {
                    twa_value = (Int16)this[TWA_OVERRIDE];
                    twa_overriden_mask = (UInt16)m_memory_map.Vars.
                        Find(x => x.Name == BOARD_TWA_MEAS_STATUS).Bitsets.
                        Find(b => b.Name == BOARD_MEAS_OVERRIDEN).Mask;
                }
            }

            // Status masks and values are written before the alarm check, while BOARD_ALARM_STATUS
            // still holds the previous state that the hysteresis needs.
            this[BOARD_CO2_MEAS_STATUS] = co2_overriden_mask;
            this[BOARD_TWA_MEAS_STATUS] = twa_overriden_mask;
            this[CO2_VALUE] = co2_value;
            this[TWA_VALUE] = twa_value;

            UInt16 alarm_status_mask = 0;
            {
                var var_info = m_memory_map.Vars.Find(x => x.Name == BOARD_ALARM_STATUS);
                var alarm_1_mask = (UInt16)var_info.Bitsets.Find(b => b.Name == BOARD_1ST_ALARM).Mask;
                var alarm_2_mask = (UInt16)var_info.Bitsets.Find(b => b.Name == BOARD_2ND_ALARM).Mask;
                var alarm_twa_mask = (UInt16)var_info.Bitsets.Find(b => b.Name == BOARD_TWA_ALARM).Mask;
                var co2_alarm_hyst = (Int16)this[CO2_ALARM_HYST];
                var twa_alarm_hyst = (Int16)this[TWA_ALARM_HYST];
                // An alarm rises at its threshold and falls below the threshold less the
                // hysteresis; in between it keeps its state.
                var raised = (UInt16)this[BOARD_ALARM_STATUS];
                // Take the first CO2 alarm with low threshold 15000 and hysteresis 1000, at CO2
                // 14500. A raised alarm stays raised, since 14500 is not below 14000. An alarm not
                // yet raised stays clear, since 14500 is below 15000. The Int16 operands are
                // promoted to int, so the subtraction cannot overflow.
                if (co2_value < ((Int16)this[CO2_ALARM_LOW_THRES] - ((raised & alarm_1_mask) != 0 ? co2_alarm_hyst : 0)))
                    alarm_1_mask = 0;
                // The second CO2 alarm uses the high threshold with the same hysteresis.
                if (co2_value < ((Int16)this[CO2_ALARM_HIGH_THRES] - ((raised & alarm_2_mask) != 0 ? co2_alarm_hyst : 0)))
                    alarm_2_mask = 0;
                // The TWA alarm is checked against the TWA high threshold only.
                if (twa_value < ((Int16)this[TWA_ALARM_HIGH_THRES] - ((raised & alarm_twa_mask) != 0 ? twa_alarm_hyst : 0)))
                    alarm_twa_mask = 0;
                // Masks left non-zero mark the alarms whose value reached its threshold.
                alarm_status_mask = (UInt16)(alarm_1_mask | alarm_2_mask | alarm_twa_mask);
            }

            this[BOARD_ALARM_STATUS] = alarm_status_mask;
        }
    }
}
