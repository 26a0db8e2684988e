/*
 * Wraps an IPortResult in an exception whose message is that result's text, so a port failure can
 * be thrown while its code stays readable through PortData.
 */
using System;

namespace Communication.Ports
{
    /// <summary>
    /// Класс исключения порта
    /// </summary>
    public class PortException : Exception
    {
        /// <summary>
        /// Конструктор исключения по-умолчанию
        /// </summary>
        public PortException() : base("OK") 
        {
            // The parameterless form stands for success: the message is OK and PortData holds
            // STATUS_OK.
            PortData = new IPortResult(IPortResult.STATUS_OK);
        }// Constructor()

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="data">Результат выполнения команды порта</param>
        public PortException(IPortResult data) : base(data.ToString())
        {
            // The message is fixed from data.ToString() when the exception is created, and
            // PortData keeps the same result object.
            PortData = data;
        }// Constructor()

        /// <summary>
        /// Данные о результате выполнения команды в порт
        /// </summary>
        public IPortResult PortData { get; protected set; }

    }// PortException class
}// Communication.Ports namespace
