namespace Communication.Protocols
{
    // Режим работы протокола
    public enum ProtocolMode
    {
        Master = 0,
        Slave,
        Listener,
        FastStream
    };

    // Представляет интерфейс для реализации конкретного протокола поверх существующего физического интерфейса
    public interface IProtocol
    {
        // Выполнение протокола первоначальной установки связи
        ProtocolResultBase Execute();

        // Режим работы протокола
        ProtocolMode Mode { get; set; }
    }
}
