using System;
using System.Linq;
using Communication.Protocols;
using Communication.Devices;
using Communication.Devices.Comtel;
using CommunicationModule.Devices;
using Communication.Devices.LanlaLio;
using System.Threading;

namespace CommunicationModule.Protocols
{
    public class ScoreboardProtocol : ProtocolBase
    {
        private const byte FRAME_START = 0x02;
        private const byte FRAME_END = 0x03;

        // ExtendedSend - код команды записи текста на экран
        // 0xD2 / 0x05 / 0xD2

        // Код команды, уточняющей поведение при записи на экран
        public byte SecondCommand { get; set; }

        public ScoreboardSettings Settings { get; set; }

        public byte[] MessageRequest { get; set; }

        public override ProtocolResultBase Execute()
        {
            if (Command == Scoreboard.Cmd_SelectDevice)
                RequestData = CreateSelectDeviceRequest(Address);
            else if (Command == Scoreboard.Cmd_ExtendedSend)
                RequestData = CreateExtendedSendRequest(MessageRequest, SecondCommand);
            else
                return new ScoreboardProtocolResult(ScoreboardProtocolResult.ScoreboardResult.WrongCommand);

            // все команды предполагают только запись, ответа на них не предполагается

            if (m_port.Clear().Code != 0)
                return new ScoreboardProtocolResult(ScoreboardProtocolResult.ScoreboardResult.PortError);

            if (m_port.Send(RequestData).Code != 0)
                return new ScoreboardProtocolResult(ScoreboardProtocolResult.ScoreboardResult.SendFailed);

            Thread.Sleep(100); // нужно подождать, допустим на 100 мс, пока табло в этот раз обрабатывает команду.

            return new ScoreboardProtocolResult(ScoreboardProtocolResult.ScoreboardResult.Ok);
        }

        // Этап1 - Search Device. Своего рода "выбор устройства" для работы, создаётся массив байт
        // Этап2 - Extended Send, это вставка в строку текста. Код сообщения для отображения необходимо предварительно конвертировать

        /// <summary>
        /// Создать последовательность для выбора устройства по адресу
        /// </summary>
        /// <param name="address">Адрес выбираемого устройства. Адрес устройств отличается от реального номера табло </param>
        // Byte - Hex - Meaning
        // #0 - 02 - STX
        // #1 - FF - Function stage
        // #2 - ?? - параметр адреса табло
        // #3 - 03 - ETX
        private byte[] CreateSelectDeviceRequest(byte address)
        {
            return new byte[] { FRAME_START, Scoreboard.Cmd_SelectDevice, address, FRAME_END };
        }

        private byte[] CreateSimpleSendRequest(byte[] message, bool two_lines_used)
        {
            byte[] serialized_message = SerializeMessageToRaw(message, two_lines_used);
            byte[] request = new byte[3 + (serialized_message == null ? 0 : serialized_message.Length)];
            request[0] = FRAME_START;
            request[1] = Scoreboard.Cmd_SimpleSend;
            if (serialized_message != null)
                Array.Copy(serialized_message, 0, request, 2, serialized_message.Length);
            request[request.Length - 1] = FRAME_END;

            return request;
        }

        /// <summary>
        /// Создать последовательность для выполнения какой-либо функции
        /// </summary>
        // #0 - 02 - STX
        // #1 - D2/05 - Параметр операции
        // #2 - 03 - ETX
        private byte[] CreateExtendedSendRequest(byte[] message, byte op_command)
        {
            bool two_lines_used = op_command != Scoreboard.Cmd_ClearScreen && op_command != Scoreboard.Cmd_HorizScroll;
            byte[] simple_request = CreateSimpleSendRequest(message, two_lines_used);

            byte[] extended_send_part = new byte[]
            {
                FRAME_START,
                op_command,
                FRAME_END
            };

            byte[] ret = new byte[simple_request.Length + extended_send_part.Length];
            Array.Copy(simple_request, 0, ret, 0, simple_request.Length);
            Array.Copy(extended_send_part, 0, ret, simple_request.Length, extended_send_part.Length);

            return ret;
        }
        
        // Формат сериализации сообщения в последовательность:
        // 2 байта - длина последовательности
        // 1 байт - параметр ScoreboardSettings
        // 1 байт - параметр для Static. В случае, если не задана static, то параметр Rate (в мс или символах в секунду (0-60)
        // 1 байт - параметр Brightness
        // далее - идёт чередующаяся последовательность байтов данные+цвета

        private byte[] SerializeMessageToRaw(byte[] message_bytes, bool two_lines_used)
        {
            if (message_bytes == null || message_bytes.Length == 0)
                return null;

            // расчитать какой размер строки доупустим
            int row_len = two_lines_used ? 16 : 9;

            // а даже если так обрезать, то при отображении нужно сделать выравнивание вправо-влево
            // если короткое сработает только static, способ выравнивания задаётся параметром Settings

            int extra_add = 0;

            TextPresentationMode mode = TextPresentationMode.RunningString;
            if (message_bytes.Length < row_len)
            {
                mode = Settings.PresentationMode;

                if (mode == TextPresentationMode.Static)
                {
                    extra_add = (row_len - message_bytes.Length) / 2;
                    if (((row_len - message_bytes.Length) & 1) == 1)
                        extra_add++;
                }
            }

            byte[] message_expanded = new byte[message_bytes.Length + extra_add]; // массив, дополненный пробелами для центрирования.
            if (extra_add > 0)
            {
                Array.Copy(Enumerable.Repeat((byte)0x20, extra_add).ToArray(), 0, message_expanded, 0, extra_add);
            }
            Array.Copy(message_bytes, 0, message_expanded, extra_add, message_bytes.Length);

            byte[] ret = new byte[5 + 2 * message_expanded.Length];
            ret[0] = (byte)((message_expanded.Length * 2) & 0xFF);
            ret[1] = (byte)((message_expanded.Length * 2) >> 8);
            ret[2] = (byte)mode;
            switch (mode)
            {
                case TextPresentationMode.Static:
                case TextPresentationMode.ScrollDown:
                case TextPresentationMode.ScrollUp:
                    ret[3] = Settings.DurationSeconds;
                    break;
                case TextPresentationMode.RunningString:
                case TextPresentationMode.RunningChar:
                case TextPresentationMode.Typing:
                    ret[3] = (byte)Settings.OutputRate;
                    break;
            }
            ret[4] = (byte)Settings.Brigthness;

            byte colorthickness = (byte)((byte)Settings.Color | (byte)Settings.Thickness);
            int ret_ptr = 5;
            for (int i = 0; i < message_expanded.Length; i++)
            {
                ret[ret_ptr++] = message_expanded[i];
                ret[ret_ptr++] = colorthickness;
            }

            return ret;
        }
    }
}
