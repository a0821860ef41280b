/*
 * Wraps a serial port in open, close, send and receive steps that report failures as ErrCodeList
 * values instead of throwing. Connect applies the line settings, opens the port and derives a
 * silent interval from the baud rate. Send clears stale input and writes one message. Receive
 * polls the input buffer until a line feed arrives or the timeout expires. The last bytes sent and
 * received stay available through SendMessage and ReceiveMessage. Send and Receive are protected,
 * so only derived classes run the exchanges.
 */
using System;                   // Environment.TickCount
using System.Collections.Generic;
using System.IO.Ports;          // SerialPort
using System.Threading;         // Thread

namespace IxteRia
{
    /// <summary>
    /// シリアルポートとの通信を管理するソースです。
    /// </summary>
    public class Communication
    {
        #region "PROTECTED"

        /// <summary>
        /// シリアルポートです。
        /// </summary>
        private SerialPort m_SerialPort;

        /// <summary>
        /// 送信データです。
        /// </summary>
        public byte[] SendMessage
        {
            get { return _SendMessage; }
        }
        /// <summary>
        /// Starts as a one-byte placeholder, so SendMessage is not null before the first successful
        /// Send. The received buffer starts the same way.
        /// </summary>
        private byte[] _SendMessage = new byte[1];

        /// <summary>
        /// 受信データです。
        /// </summary>
        public byte[] ReceiveMessage
        {
            get { return _ReceiveMessage; }
        }
        private byte[] _ReceiveMessage = new byte[1];

        #endregion // PROTECTED

        /// <summary>
        /// プライベートデータです。
        /// </summary>
        #region "PRIVATE"
        private int m_SilentIntervalTime = 100;
        private int m_CommunicationTimeout = 1000;
        #endregion // PRIVATE


        /// <summary>
        /// OK is zero. Port, settings and transfer failures use the 1000 range, and the data range
        /// error uses 2000.
        /// </summary>
        public enum ErrCodeList : int
        {
            // 正常
            OK = 0,
            // プロパティデータエラー
            BadPropatyData = 1000,
            // ポートが開かない
            BadPortOpen = 1010,
            // ポートが無効
            BadPortInvalid = 1011,
            // 既にポートが開いている
            BadPortIsOpen = 1012,
            // 送信データ生成エラー
            BadSendMessageMake = 1020,
            // 受信データエラー
            BadReceiveData = 1021,
            // 受信タイムアウトエラー
            BadReceiveTimeout = 1022,
            // ビジー
            NowBusy = 1030,
            // データ範囲不正エラー
            BadDataRange = 2000,
        }

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="SerialPort">使用するシリアルポートを指定して下さい</param>
        public Communication(SerialPort SerialPort)
        {
            // The caller's port object is kept as is. Connect applies its line settings later.
            m_SerialPort = SerialPort;

            // これだけ入れておけば、既定のハンドルサイズじゃ大きい場合、値渡しして送受信する。
            m_SerialPort.ReceivedBytesThreshold = 4096;

            // DTR初期化
            m_SerialPort.DtrEnable = true;
        }

        /// <summary>
        /// シリアルポートを無通信区間時間を取得・設定します。単位 ミリ秒
        /// </summary>
        public int SilentIntervalTime
        {
            // Only Connect sets this, from the baud rate. Assignments through the property have no
            // effect.
            get { return m_SilentIntervalTime; }
            set { }
        }

        /// <summary>
        /// Estimates the time for 3.5 characters. Bytes per second are Baudrate / 8 with integer
        /// division, milliseconds per byte are rounded to one decimal, and the result is multiplied
        /// by 3.5 and rounded up. Example: 9600 gives 1200, then 0.8 ms, then 2.8, so 3. At 921600
        /// the per-byte time rounds to 0.0, so the floor of 1 applies.
        /// </summary>
        private int SilentInterval_Calc(int Baudrate)
        {
            decimal ch = Baudrate / 8;
            ch = Math.Round(1000m / ch, 1);
            ch = Math.Ceiling(ch * 3.5m);
            if (ch <= 0) ch = 1;
            return ((int)ch);
        }




        /// <summary>
        /// シリアルポートを通信タイムアウト時間を取得・設定します。単位 ミリ秒
        /// </summary>
        public int CommunicationTimeout
        {
            // Limits the whole of Receive from its start, not the gap between bytes.
            get { return m_CommunicationTimeout; }
            set { m_CommunicationTimeout = value; }
        }


        /// <summary>
        /// シリアルポートがオープンしているかどうかを返します。
        /// </summary>
        public bool IsOpen
        {
            // Assignments are ignored. The value always comes from the port itself.
            get { return m_SerialPort.IsOpen; }
            set { }
        }

        /// <summary>
        /// シリアルポートをオープンし、COM通信を開始します。
        /// </summary>
        public ErrCodeList Connect(string PortName, int Baudrate, Parity Parity, int DataBits, StopBits StopBits)
        {
            // An already open port is left as it is, and its settings are not changed.
            if (m_SerialPort.IsOpen) return (ErrCodeList.BadPortIsOpen);
            // A setter that rejects its value maps to BadPropatyData before any open is tried.
            try
            {
                m_SerialPort.PortName = PortName;
                m_SerialPort.BaudRate = Baudrate;
                m_SerialPort.Parity = Parity;
                m_SerialPort.DataBits = DataBits;
                m_SerialPort.StopBits = StopBits;
                m_SerialPort.RtsEnable = true;
            }
            catch
            {
                // プロパティ設定不正
                return (ErrCodeList.BadPropatyData);
            }

            try
            {
                m_SerialPort.Open();
                // Computed only after a successful open, so a failed Connect keeps the previous
                // interval.
                m_SilentIntervalTime = SilentInterval_Calc(m_SerialPort.BaudRate);
            }
            catch (ArgumentOutOfRangeException)
            {
                return (ErrCodeList.BadPropatyData);
            }
            catch (ArgumentException)
            {
                return (ErrCodeList.BadPropatyData);
            }
            catch (System.IO.IOException)
            {
                // An unavailable port and denied access both map to BadPortInvalid.
                return (ErrCodeList.BadPortInvalid);
            }
            catch (UnauthorizedAccessException)
            {
                return (ErrCodeList.BadPortInvalid);
            }

            return (ErrCodeList.OK);
        }

        /// <summary>
        /// シリアルポートをクローズし、COM通信を停止します。
        /// </summary>
        public void Disconnect()
        {
            // A closed port is skipped, so Disconnect can be called repeatedly.
            if (m_SerialPort.IsOpen)
            {
                m_SerialPort.Close();
            }
        }

        /// <summary>
        ///  Send関数はバイトデータをシリアルポートへ送り、結果のエラーコードを返します。
        /// </summary>
        protected ErrCodeList Send(byte[] SendData)
        {
            try
            {
                // Bytes left over from an earlier reply are dropped first, so the next Receive
                // sees only the answer to this message.
                m_SerialPort.DiscardInBuffer();         // 念のため、入力をクリアする
                m_SerialPort.Write(SendData, 0, SendData.Length);
                // Recorded only after the write succeeded.
                _SendMessage = SendData;
            }
            catch (System.IO.IOException)               // 送信用ケーブルがつながっていないなどの場合発生
            {
                return (ErrCodeList.BadPortOpen);
            }
            catch (InvalidOperationException)
            {
                return (ErrCodeList.BadPortInvalid);
            }
            catch (UnauthorizedAccessException)
            {
                return (ErrCodeList.BadPortInvalid);
            }
            return (ErrCodeList.OK);
        }


        /// <summary>
        /// Receive関数はシリアルポートからのデータ入力を処理します。
        /// </summary>
        protected ErrCodeList Receive(out byte[] ReceiveData)
        {
            // On any error return, ReceiveData stays a one-byte array, so callers must check the
            // code before using it.
            ReceiveData = new byte[1];
            byte[] _ReceiveData = new byte[1];
            byte[] ch = new byte[1];

            int Loop;
            int StartTickCount;
            int CheckTickCount;
            int ReceivedTickCount;
            int BytesToRead = 0;
            bool ReceiveStart = false;
            bool ReceiveFinish = false;

            Loop = 0;
            StartTickCount = Environment.TickCount;
            // 受信データなしのタイムアウトはそのままStartTickCountを参照する。
            CheckTickCount = StartTickCount;
            ReceivedTickCount = Environment.TickCount;

            // ポートの受信バッファをチェックして、一定時間受信データがなかったらタイムアウトとする。
            while (true)
            {
                // 全受信データの時間がタイムアウトしたらエラー
                if ((CheckTickCount - StartTickCount >= m_CommunicationTimeout) || (CheckTickCount - StartTickCount < 0))
                {
                    return (ErrCodeList.BadReceiveTimeout);
                }

                // 受信バッファにデータがあれば、
                BytesToRead = m_SerialPort.BytesToRead;
                if (BytesToRead > 0)
                {
                    try
                    {
                        ch = new byte[BytesToRead];
                        m_SerialPort.Read(ch, 0, BytesToRead);
                        ReceiveStart = true;
                    }
                    catch
                    {
                        return (ErrCodeList.BadPortInvalid);
                    }

                    // The old array is read before the new one is assigned, so its contents carry
                    // over. Example: 3 bytes stored, then a 3-byte chunk, gives a 6-byte array.
                    _ReceiveData.CopyTo(_ReceiveData = new byte[Loop + BytesToRead], 0);

                    // 1バイトずつ格納し、LFを受信したら終了する。
                    foreach (byte chsub in ch)
                    {
                        _ReceiveData[Loop] = chsub;
                        _ReceiveMessage = _ReceiveData;
                        // Bytes after the line feed in the same chunk are not stored. Loop counts
                        // only the bytes before it.
                        if (chsub == 0x0A)
                        {
                            ReceiveFinish = true;
                            break;
                        }
                        Loop += 1;
                    }
                    ReceivedTickCount = Environment.TickCount;
                }
                CheckTickCount = Environment.TickCount;

                // 受信データ開始を感知していて、
                if (ReceiveStart)
                {
                    // 終端文字(LF)を受信していたら終了
                    if (ReceiveFinish) break;
                }

                // 免責、応答が遅いと受信タイムアウトになる。

                System.Threading.Thread.Sleep(1);
            }

            // The returned array still ends with the CR LF terminator, which the caller must
            // strip.
            ReceiveData = _ReceiveData;

            return (ErrCodeList.OK);
        }
    }
}
