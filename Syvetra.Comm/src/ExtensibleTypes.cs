using System;
using System.Net;
using System.IO.Ports;

namespace Syvetra.Comm
{
    /// <summary>
    /// Each channel type gets its own settings object, created eagerly so a caller can set one
    /// field without null checks.
    /// </summary>
    public class TTSettings
    {
        ///<summary>
        /// Objeto contendo as configuracoes da porta UART
        ///</summary>
        public TTSettingsUart SettingsUart = new TTSettingsUart();
                
        ///<summary>
        /// Objeto contendo as configuracoes da porta ENET
        ///</summary> 
        public TTSettingsEnet SettingsEnet = new TTSettingsEnet();
           
        ///<summary>
        /// Objeto contendo as configuracoes da porta USB
        ///</summary> 
        public TTSettingsUsb SettingsUsb = new TTSettingsUsb();

    }

    public class TTSettingsEnet
    {
        ///<summary>
        /// Indica o IP a se comunicar
        ///</summary>
        public IPAddress IpAddress { get; set; }
        
        ///<summary>
        /// Indica a porta a se comunicar
        ///</summary>
        public int Port { get; set; }

        ///<summary>
        /// Indica o tempo que sera aguardado para a conexao ser realizada, em ms
        ///</summary>       
        public int Timeout { get; set; }

        ///<summary>
        /// Indica o tamanho do buffer de chegada, em bytes
        ///</summary>
        public int ReciveBuffer { get; set; }

        /// <summary>
        /// Construtor que define os valores iniciais dos campos 
        /// IpAddress, Port, ReciveBuffer e Timeout
        /// </summary>
        public TTSettingsEnet()
        {
            // Loopback on port 80 are placeholder defaults; a real device needs both replaced
            // before opening.
            IpAddress = new IPAddress(new byte[] { 127, 0, 0, 1 });
            Port = 80;
            // One second to establish the connection, in milliseconds.
            Timeout = 1000;
            // Receive buffer size in bytes; 1024 is the default when none is given.
            ReciveBuffer = 1024;
        }
    }

    public class TTSettingsUart
    {
        ///<summary>
        /// Porta UART a se comunicar, Ex: COM1, COM2, etc.
        ///</summary> 
        public string ComPort { get; set; }

        ///<summary>
        /// Velocidade de Transmissao/Recepcao, Ex: 115200, 9600, etc.
        ///</summary>
        public int Baudrate { get; set; }

        /// <summary>
        /// Indica o protocolo de handshake a ser utilizado na UART, sendo utilizado enum chamado Handshake
        /// </summary>
        public Handshake Handshake { get; set; }

        ///<summary>
        /// Numero de tentativas de conexao com a porta
        ///</summary>
        public int RxRetries { get; set; }

        ///<summary>
        /// Numero de tentativas de envio de mensagem pela porta serial
        ///</summary>
        public int TxRetries { get; set; }

        ///<summary>
        /// Tempo maximo para aguardar o ACK/NACK de qualquer mensagem
        ///</summary>
        public int ReadTimeout { get; set; }

        /// <summary>
        /// Construtor que define os valores iniciais dos campos 
        /// ComPort, Baudrate, Handshake, RxRetries, TxRetries e ReadTimeout
        /// </summary>
        public TTSettingsUart()
        {
            // COM1 is only a default name; the port must exist on the host when opened.
            ComPort = "COM1";
            Baudrate = 115200;
            // Software flow control by default, so the device must honour XON/XOFF or output can
            // stall.
            Handshake = Handshake.XOnXOff;
            RxRetries = 3;
            TxRetries = 3;
            // Ten seconds, expressed in milliseconds, to wait for an acknowledgement.
            ReadTimeout = 10 * 1000;
        }
    }

    public class TTSettingsUsb
    {        

        ///<summary>
        /// GUID do dispositivo a ser pesquisado.
        ///</summary>
        public Guid DeviceGuid { get; set; }

        /// <summary>
        /// Construtor que define os valores iniciais
        /// DeviceGuid ira para Guid.Empty
        /// </summary>
        public TTSettingsUsb()
        {
            // Guid.Empty marks that no device GUID has been chosen yet.
            DeviceGuid = Guid.Empty;
        }
    }

}
