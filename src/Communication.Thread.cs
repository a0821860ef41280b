/*
 * Sends one ASCII query per request to a measuring instrument over a serial port and parses the
 * one-line reply into a shared data block. Request stores the command and its bytes, then starts a
 * short-lived thread that runs Send, Receive and ReadValue_Convert in that order. The first
 * failing step passes its code to ErrorCommunicated and ends the thread. IsBusy reports whether
 * that thread is alive, and Request refuses to start another one while it is. Errors are published
 * only after several failures in a row, and one success clears them.
 */
using System;
using System.Globalization;             // CultureInfo
using System.IO.Ports;                  // SerialPort
using System.Text;                      // Encoding
using System.Threading;                 // Thread



namespace IxteRia
{
    internal class SeltaLioSeries : Communication
    {
        /// <summary>
        /// Order matters: values 0 to 5 also serve as step numbers for the polling timer that
        /// cycles through them, so adding or reordering members changes that cycle.
        /// </summary>
        public enum ReadCommandList
        {
            PV_Voltage,
            PV_Current,
            PV_Ohm,
            PV_Watt,
            PV_OutputStatus,

            ProductInformation,
        }




        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public SeltaLioSeries()
            : base(new SerialPort())
        {
        }

        /// <summary>
        /// False before the first request, and true only while the thread of the last request has
        /// not finished.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                if (ThreadCOM != null)
                {
                    if (ThreadCOM.IsAlive) return (true);
                }
                return (false);
            }
        }

        /// <summary>
        /// シリアルポートのオープン処理を行います。
        /// </summary>
        public void Connect(string portName, int baudrate, Parity parity, int dataBits, StopBits stopBits)
        {
            // The open result becomes the current error code directly, so a failed open shows in
            // ErrorCode at once, without the failure counting used for reads.
            _ErrorCode = base.Connect(portName, baudrate, parity, dataBits, stopBits);
        }

        /// <summary>
        /// シリアルポートのクローズ処理を行います。
        /// </summary>
        public new void Disconnect()
        {
            // A running read thread is stopped before the port closes, so it does not keep using
            // the port. Because of 'new', a caller holding a Communication reference reaches the
            // base method and skips this step.
            if (ThreadCOM != null)
            {
                if (ThreadCOM.IsAlive)
                {
                    ThreadCOM.Abort();
                }
            }
            base.Disconnect();
        }

        private const int ERROR_COUNT_SET = 3;
        private int ErrorCount = 0;
        private ErrCodeList _ErrorCode = ErrCodeList.OK;
        private Thread ThreadCOM;

        /// <summary>
        /// Request writes these before the thread starts, and the thread reads them. The IsBusy
        /// check in Request keeps them unchanged during an exchange.
        /// </summary>
        private byte[] Read_SendMessage;
        private ReadCommandList RequestCommand;

        public void Request(ReadCommandList requestCommand)
        {
            // A request made while an exchange is still running is dropped, not queued.
            if (IsBusy) return;
            RequestCommand = requestCommand;
            // Example: PV_Voltage becomes the ASCII bytes of MEAS:VOLT? followed by CR LF.
            Read_SendMessage = Encoding.ASCII.GetBytes(ReadValue_SendMessageMake(RequestCommand));
            ThreadCOM = new Thread(new ThreadStart(ReadValue_Communication));
            ThreadCOM.Start();
        }

        /// <summary>
        /// Written from the worker thread. A numeric reply that fails to parse leaves its field at
        /// the last good value.
        /// </summary>
        public SeltaLioSeries_DataBlock DataBlock = new SeltaLioSeries_DataBlock();

        /// <summary>
        /// Every query ends in CR LF. An unmatched command yields only the terminator.
        /// </summary>
        private string ReadValue_SendMessageMake(ReadCommandList requestCommand)
        {
            string Message = "";
            switch (requestCommand)
            {
                case ReadCommandList.PV_Voltage:
                    Message = "MEAS:VOLT?";
                    break;
                case ReadCommandList.PV_Current:
                    Message = "MEAS:CURR?";
                    break;
                case ReadCommandList.PV_Ohm:
                    Message = "MEAS:RES?";
                    break;
                case ReadCommandList.PV_Watt:
                    Message = "MEAS:POW?";
                    break;
                case ReadCommandList.PV_OutputStatus:
                    Message = "INP?";
                    break;
                case ReadCommandList.ProductInformation:
                    Message = "*IDN?";
                    break;
                default: break;
            }
            Message += (char)0x0D;
            Message += (char)0x0A;
            return Message;
        }

        /// <summary>
        /// DataReceived, which clears the error state, is reached only after sending, receiving and
        /// parsing have all succeeded.
        /// </summary>
        private void ReadValue_Communication()
        {
            ErrCodeList error = Send(Read_SendMessage);
            if (error != ErrCodeList.OK)
            {
                ErrorCommunicated(error);
                return;
            }

            byte[] ReceiveTemp;
            error = Receive(out ReceiveTemp);
            if (error != ErrCodeList.OK)
            {
                ErrorCommunicated(error);
                return;
            }

            error = ReadValue_Convert(ReceiveTemp);

            if (error != ErrCodeList.OK)
            {
                ErrorCommunicated(error);
                return;
            }

            DataReceived();
        }

        /// <summary>
        /// Stores the reply in the field chosen by RequestCommand, which still holds the command
        /// that produced it. The invariant culture makes a dot the decimal separator on any locale.
        /// Any failure inside the try returns BadReceiveData.
        /// </summary>
        private ErrCodeList ReadValue_Convert(byte[] receiveValue)
        {
            // 受信データを文字列に変換
            string ch = System.Text.Encoding.ASCII.GetString(receiveValue);
            // Example: the bytes 12.345 CR LF give the string 12.345.
            ch = ch.Substring(0, ch.Length - 2);                                    // 改行文字２バイト数削除

            try
            {
                switch (RequestCommand)
                {
                    case ReadCommandList.PV_Voltage:
                        DataBlock.Voltage = double.Parse(ch, CultureInfo.InvariantCulture);
                        break;
                    case ReadCommandList.PV_Current:
                        DataBlock.Current = double.Parse(ch, CultureInfo.InvariantCulture);
                        break;
                    case ReadCommandList.PV_Ohm:
                        DataBlock.Ohm = double.Parse(ch, CultureInfo.InvariantCulture);
                        break;
                    case ReadCommandList.PV_Watt:
                        DataBlock.Watt = double.Parse(ch, CultureInfo.InvariantCulture);
                        break;
                    case ReadCommandList.PV_OutputStatus:
                        // Any non-zero integer counts as output on, and 0 counts as off.
                        int flag = int.Parse(ch);
                        if (flag == 0)
                        {
                            DataBlock.IsOutput = false;
                        }
                        else
                        {
                            DataBlock.IsOutput = true;
                        }
                        break;
                    case ReadCommandList.ProductInformation:
                        // The second comma-separated field is the model and the fourth is the
                        // firmware. A reply with fewer than four fields throws and becomes
                        // BadReceiveData, possibly after ModelName was already set.
                        string[] dataList = ch.Split(',');
                        DataBlock.ModelName = dataList[1];
                        DataBlock.FirmwareVersion = dataList[3];
                        break;
                    default: break;
                }
            }
            catch
            {
                return (ErrCodeList.BadReceiveData);
            }
            return (ErrCodeList.OK);
        }


        /// <summary>
        /// Reflects only the port state, not the worker thread. IsBusy reports the thread.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                bool IsRunning = false;
                if (IsOpen) IsRunning = true;
                return (IsRunning);
            }
        }

        private void DataReceived()
        {
            ErrorCount = 0;
            _ErrorCode = ErrCodeList.OK;
        }

        /// <summary>
        /// 通信エラーコードを返します。
        /// </summary>
        public ErrCodeList ErrorCode
        {
            get { return _ErrorCode; }
        }

        /// <summary>
        /// Trace from a clean state: failures one to four only raise ErrorCount to 4, and ErrorCode
        /// stays OK. The fifth finds 4 &gt; 3 and publishes its code. Later failures overwrite it
        /// until DataReceived resets both.
        /// </summary>
        private void ErrorCommunicated(ErrCodeList errorCode)
        {
            if (ErrorCount > ERROR_COUNT_SET)
            {
                _ErrorCode = errorCode;
            }
            else
            {
                ErrorCount += 1;
            }
        }

        /// <summary>
        /// Codes without their own case, such as BadDataRange, fall to the default text with the
        /// enum name. Each text has a space at both ends.
        /// </summary>
        public string GetErrorMessage()
        {
            string ErrorMessage;
            switch (_ErrorCode)
            {
                case ErrCodeList.OK:
                    ErrorMessage = " Normal ";
                    break;
                case ErrCodeList.BadPropatyData:
                    ErrorMessage = " COM Port property illegal ";
                    break;
                case ErrCodeList.BadPortOpen:
                    ErrorMessage = " COM Port does not open ";
                    break;
                case ErrCodeList.BadPortInvalid:
                    ErrorMessage = " COM Port illegal ";
                    break;
                case ErrCodeList.BadPortIsOpen:
                    ErrorMessage = " COM Port opened ";
                    break;
                case ErrCodeList.BadSendMessageMake:
                    ErrorMessage = " Send data illegal ";
                    break;
                case ErrCodeList.BadReceiveData:
                    ErrorMessage = " Receive data illegal ";
                    break;
                case ErrCodeList.BadReceiveTimeout:
                    ErrorMessage = " Receive timeout ";
                    break;
                case ErrCodeList.NowBusy:
                    ErrorMessage = " Communication busy ";
                    break;
                default:
                    ErrorMessage = " Slave Errorcode : " + _ErrorCode.ToString() + " ";
                    break;
            }
            return (ErrorMessage);
        }
    }

    /// <summary>
    /// Latest parsed instrument values. They are written by the read thread and read by other code,
    /// such as the information window.
    /// </summary>
    internal class SeltaLioSeries_DataBlock
    {
        public double Voltage = 0;
        public double Current = 0;
        public double Ohm = 0;
        public double Watt = 0;
        public bool IsOutput = false;
        public string ModelName = "";
        public string FirmwareVersion = "";
    }
}
