using System;

namespace CommunicationModule.Protocols.Programming
{
    public enum ProgrammingProcessStatus
    {        
        None = 0,          
        NotStarted,        
        Started,           
        Waiting,
        Erasing,            
        Writing,            
        Verification,       
        Complete,           
        Error,              
        Aborted
    }

    public enum ProgrammingProtocols
    {
        NotSet = 0, 
        ADuC70xx
    }

    public delegate void UpdateProgrammingInfo(int device_index, ProgrammingProcessInfo info);

    // Интерфейс для взаимодействия протоколов программирования и системы
    public interface IProgrammingProtocol
    {
        // Id протокола
        ProgrammingProtocols ProtocolId { get; }

        // Делегат для вывода информации о процессе программирования
        UpdateProgrammingInfo UpdateInfoDlg { set; }

        // Текущий статус выполнения
        ProgrammingProcessStatus Status { get; }

        // Прогресс выполнения в процентах
        int Progress { get; }

        // Запуск выполнения операции программирования
        ProgrammingProtocolResult Execute(ProgrammingProtocolParameters param);

        // Остановка выполнения протокола
        ProgrammingProtocolResult StopExecute();
    }
}
