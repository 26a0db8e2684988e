/*
 * Extends MeterModbusCommands for laboratory scales by reserving command codes 0x47 to 0x4F for
 * frames the caller has already built in full. These codes pass IsCommand, and the extra
 * BuildCommand overload returns a copy of the given frame instead of building a payload. Every
 * other code is handled by the inherited members.
 */
using System;

namespace Communication.Protocols.Modbus.Commands
{
    /// <summary>
    /// Определяет команды протокола Modbus для Лабораторных весов
    /// Обрабатывает как обычный com-пакет с фиксированной длиной
    /// </summary>
    public class ScalesModbusCommands : MeterModbusCommands
    {
        /// <summary>
        /// Константы, определяющие "фейковые" команды. Эти команды отправляют пакет AS-IS, без обработки
        /// </summary>
        private const int FIRST_FAKE_CMD = 0x47;
        private const int LAST_FAKE_CMD = 0x4F;

        public override CommandType CommandType
        {
            get { return CommandType.ScalesModbus; }
        }

        /// <summary>
        /// Проверяет команда протокола ModBus?
        /// </summary>
        public override bool IsCommand(byte cmd)
        {
            // The reserved range is inclusive, nine codes in all, and it is checked before
            // base.IsCommand.
            if (cmd >= FIRST_FAKE_CMD && cmd <= LAST_FAKE_CMD) return true;
            if (base.IsCommand(cmd)) return true;
            return false;
        }// IsCommand()
        
        ///<summary>
        /// Построить команду как есть, без обработки
        /// </summary>
        ///<param name="cmd">Команда. Этот параметр не используется, вместо него request</param>
        ///<param name="request">Этот пакет будет отправлен без изменений</param>        
        ///<returns>Построенная команда или null</returns>
        public byte[] BuildCommand(byte cmd, byte[] request)
        {
            // cmd only gates the call: outside 0x47 to 0x4F the result is null, and inside it the
            // request bytes are returned as they are.
            if (cmd < FIRST_FAKE_CMD || cmd > LAST_FAKE_CMD) return null;                       

            //Просто копируем пакет как есть, без изменений
            byte[] data = new byte[request.Length];
            // A new array is returned, so later changes to request do not alter the built command.
            Array.Copy(request, data, data.Length);

            return data;
        }// BuildCommand()

    }// ScalesModbusCommands class    
}
