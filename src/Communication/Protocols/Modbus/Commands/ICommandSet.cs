namespace Communication.Protocols.Modbus.Commands
{
    public enum CommandType
    {
        Modbus = 0,
        MeterModbus, 
        BpTrayModbus,
        ScalesModbus,
        ISPModBus
    }

    public interface ICommandSet
    {
        // Проверить принадлежит ли команда с кодом cmd к данному набору команд
        bool IsCommand(byte cmd);

        // Является ли фрейм данных cmd и raw_data запросом
        bool IsRequest(byte cmd, byte[] raw_data);

        // Произвести разбор запроса к конвертеру
        CommandInfo ParseRequest(byte addr, byte cmd, byte[] raw_data);

        // Произвести разбор ответа конвертера
        CommandInfo ParseResponse(byte addr, byte cmd, byte[] raw_data);
    }
}
