/*
 * Holds the application-wide shared objects and helpers: the instrument connection with its serial
 * settings, a 10 ms polling timer, a display refresh timer, a sampling clock and file-backed
 * settings. Each polling tick asks for one value, cycling through every read command, and is
 * skipped while an exchange runs. TimeControl turns a fast timer into one event per sampling
 * second. BackUpData keeps the port name, sampling time and main window position in a fixed line
 * order. Two text helpers clamp numeric input and build display formats.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using IxteRia;

namespace e_Logger
{
    /// <summary>
    /// アプリケーション内で共通して使用する関数やデータを管理するためのソース
    /// </summary>
    static class Common
    {
        /// <summary>
        /// 実行ファイルが実際に存在するフォルダのフルパスを取得します。（末尾に \ が付きます）
        /// </summary>
        public static string AppPath
        {
            get
            {
                // The settings file of BackUpData is read from and written to this folder.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }




        /// <summary>
        /// 外部データ出力スレッド
        /// </summary>
        public static FileThread Thread_FileOutput = new FileThread();        

        /// <summary>
        /// バックアップデータ保持用クラス
        /// </summary>
        public static BackUpData Backup = new BackUpData();

        /// <summary>
        /// サンプリングレート制御クラス
        /// </summary>
        public static TimeControl Clock = new TimeControl(200);
        







        /// <summary>
        /// フラグ
        /// </summary>
        /// <remarks>データが取得されているか</remarks>
        public static bool IsSampling = false;






        /// <summary>
        ///COM通信制御クラスのインスタンスを生成する
        /// </summary>
        public static SeltaLioSeries COM = new SeltaLioSeries();

        /// <summary>
        /// COM通信設定用、変数や定数
        /// </summary>
        public static int COM_BAUDRATE = 9600;
        public static System.IO.Ports.Parity COM_PARITY = System.IO.Ports.Parity.None;
        public static int COM_DATABITS = 8;
        public static System.IO.Ports.StopBits COM_STOPBITS = System.IO.Ports.StopBits.One;


        /// <summary>
        /// A tick during a running exchange does nothing, so the real rate depends on how fast the
        /// instrument answers.
        /// </summary>
        private const int COM_INTERVAL = 10; //10msec
        public static DispatcherTimer tmrCOM = new DispatcherTimer();
        /// <summary>
        /// Next command to request, as an ordinal of ReadCommandList.
        /// </summary>
        private static int comStep = 0;

        /// <summary>
        /// COM通信サンプリング用タイマー開始
        /// </summary>
        public static void tmrCOM_Start()
        {
            tmrCOM.Interval = TimeSpan.FromMilliseconds(COM_INTERVAL);
            // Each call attaches another handler, so starting twice would run the poll twice per
            // tick.
            tmrCOM.Tick += new EventHandler(tmrCOM_Tick);
            tmrCOM.Start();
        }


        private static void tmrCOM_Tick(object sender, EventArgs e)
        {
            // comStep advances only when a request is sent, so a busy or closed port does not skip
            // commands.
            if (COM.IsBusy) return;
            if (!COM.IsOpen) return;

            switch (comStep)
            {
                case (int)IxteRia.SeltaLioSeries.ReadCommandList.PV_Voltage:
                    COM.Request(IxteRia.SeltaLioSeries.ReadCommandList.PV_Voltage);
                    break;
                case (int)IxteRia.SeltaLioSeries.ReadCommandList.PV_Current:
                    COM.Request(IxteRia.SeltaLioSeries.ReadCommandList.PV_Current);
                    break;
                case (int)IxteRia.SeltaLioSeries.ReadCommandList.PV_Ohm:
                    COM.Request(IxteRia.SeltaLioSeries.ReadCommandList.PV_Ohm);
                    break;
                case (int)IxteRia.SeltaLioSeries.ReadCommandList.PV_Watt:
                    COM.Request(IxteRia.SeltaLioSeries.ReadCommandList.PV_Watt);
                    break;
                case (int)IxteRia.SeltaLioSeries.ReadCommandList.PV_OutputStatus:
                    COM.Request(IxteRia.SeltaLioSeries.ReadCommandList.PV_OutputStatus);
                    break;
                case (int)IxteRia.SeltaLioSeries.ReadCommandList.ProductInformation:
                    COM.Request(IxteRia.SeltaLioSeries.ReadCommandList.ProductInformation);
                    break;
                default: break;
            }
            // Wraps after the last member. With six commands, steps run 0 to 5 and back to 0, so
            // each value is refreshed once every six sent requests.
            comStep += 1;
            if (comStep > (int)IxteRia.SeltaLioSeries.ReadCommandList.ProductInformation) comStep = 0;
        }











        /// <summary>
        /// 表示再描画タイマー
        /// </summary>
        public static DispatcherTimer tmrIndicateRefresh = new DispatcherTimer();
        



        /// <summary>
        /// 表示再描画用タイマー駆動開始処理
        /// </summary>
        public static void tmrIndicateRefresh_Start()
        {
            // Only the interval is set here. Whatever is attached to tmrIndicateRefresh.Tick runs
            // every 250 ms.
            tmrIndicateRefresh.Interval = TimeSpan.FromMilliseconds(250);
            tmrIndicateRefresh.Start();
        }


        /// <summary>
        /// 汎用の入力制限符号を渡して、符号が数値だけかをチェック（最大値、最小値の範囲内か含めて）
        /// </summary>
        /// <param name="CheckData"></param>
        /// <param name="MinValue"></param>
        /// <param name="MaxValue"></param>
        /// <returns></returns>
        public static string InputDataCheck(string CheckData, int MinValue, int MaxValue)
        {
            // Extracts the digits, then clamps. With a range of 0 to 100: a12b3 gives 123 and
            // returns 100, and -5 loses its sign and returns 5. Text without digits gives 0, which
            // is raised to MinValue if that is higher.
            int IntValue = 0;
            IntValue = OnlyInt(CheckData);

            if (IntValue < MinValue) IntValue = MinValue;
            if (IntValue > MaxValue) IntValue = MaxValue;


            return (IntValue.ToString());
        }

        // 文字列を引数で渡し、その文字列中に含まれている数値部分のみ取り出して、10進数として戻す。
        // 対象文字列中が数値のみの場合、それを10進数化して戻す。
        private static int OnlyInt(string StringData)
        {
            // Keeps each character that parses as a single digit and drops the rest, including
            // signs and decimal points, so 1.5 becomes 15. A digit string too long for int, such
            // as eleven nines, yields int.MaxValue.
            int Length = StringData.Length;
            string SeriesNumber = "";
            int Number = 0;

            if (Length > 0)
            {
                System.Text.StringBuilder sbNum = new System.Text.StringBuilder(StringData);
                bool ChkNum = false;
                int ChkNumInt = 0;
                for (int i = 0; i < Length; i++)
                {
                    ChkNum = false;
                    ChkNumInt = 0;
                    ChkNum = int.TryParse(sbNum[i].ToString(), out ChkNumInt);
                    if (ChkNum == true)
                    {
                        SeriesNumber += sbNum[i].ToString();
                    }
                }
            }
            if (SeriesNumber.Length != 0)
            {
                if (!int.TryParse(SeriesNumber, out Number)) Number = int.MaxValue;
            }
            return (Number);
        }

        /// <summary>
        /// Gives as many decimals as fit in totalDigit after the integer part. Example: 12.345 with
        /// 5 leaves 3 decimals, so #0.000; 123456 leaves none, so #0. A minus sign counts, so -1.5
        /// with 3 gets one decimal.
        /// </summary>
        public static string GetValueStringFormat(double value, int totalDigit)
        {
            string format = "#0.0";
            int DecimalDigit = totalDigit - ((int)value).ToString().Length;
            if (DecimalDigit <= 0)
            {
                format = "#0";
            }
            else
            {
                format = "#0.";
                for (int i = 0; i < DecimalDigit; i++)
                {
                    format += "0";
                }
            }
            return format;
        }



    }

    /// <summary>
    /// Runs its own dispatcher timer from construction and raises Tick with the current time once
    /// per second of the day that is a multiple of SamplingTime.
    /// </summary>
    public class TimeControl
    {
        private DispatcherTimer tmrClock;
        private int _sampledTime=0;
        public int SamplingTime=1;

        public event MyTimeControlEventHandler Tick;

        public TimeControl(int interval)
        {
            tmrClock = new DispatcherTimer();
            tmrClock.Interval = TimeSpan.FromMilliseconds(interval);
            tmrClock.Tick += new EventHandler(tmrClock_Tick);
            tmrClock.Start();
        }


        void tmrClock_Tick(object sender, EventArgs e)
        {
            DateTime dtToday = DateTime.Now.Date;
            DateTime dtNow = DateTime.Now;
            // Several timer ticks fall within one second, and _sampledTime limits each second to
            // one event. Example: SamplingTime 5 fires at 10:00:05, 10:00:10 and so on.
            // SamplingTime 0 would make the modulo throw.
            int secToday = (int)dtNow.Subtract(dtToday).TotalSeconds;

            if ((_sampledTime != secToday) && (0 == (secToday % SamplingTime)))
            {
                _sampledTime = secToday;
                if (Tick != null)
                {
                    Tick(dtNow);
                }
            }
        }
    }


    class BackUpData
    {
        private const string FILENAME = "system_P013.ini";

        public frmMainData frmMain;

        /// <summary>
        /// COMポート名
        /// </summary>
        public string ComPortName = "COM1";


        /// <summary>
        /// サンプリング時間
        /// </summary>
        public int SamplingTime = 1;


        public BackUpData()
        {
            frmMain = new frmMainData();
        }

        public void File_Read()
        {
            System.Collections.Generic.List<string> dataList;
            FileManager cFile = new FileManager();
            cFile.Read_SettingFile(Common.AppPath, FILENAME, out dataList);
            File_ReadDataSet(dataList);
        }

        /// <summary>
        /// Entries are taken by position, in the order File_WriteDataSet writes them. The first
        /// missing or unparsable entry ends the read, so it and every later setting keep their
        /// current values.
        /// </summary>
        private void File_ReadDataSet(System.Collections.Generic.List<string> dataList)
        {
            int cnt = 0;

            try
            {
                this.ComPortName = dataList[cnt];
            }
            catch
            {
                return;
            }
            cnt += 1;


            try
            {
                this.SamplingTime = int.Parse(dataList[cnt]);
            }
            catch
            {
                return;
            }
            cnt += 1;



            try
            {
                frmMain.Left = double.Parse(dataList[cnt]);
            }
            catch
            {
                return;
            }
            cnt += 1;

            try
            {
                frmMain.Top = double.Parse(dataList[cnt]);
            }
            catch
            {
                return;
            }
            cnt += 1;

            try
            {
                frmMain.RollUp = bool.Parse(dataList[cnt]);

            }
            catch
            {
                return;
            }
            cnt += 1;
        }

        public void File_Write()
        {
            FileManager cFile = new FileManager();
            System.Collections.Generic.List<string> dataList;
            File_WriteDataSet(out dataList);
            cFile.Write_SettingFile(Common.AppPath, FILENAME, dataList);
        }

        /// <summary>
        /// Numbers are written with current-culture text. The order must stay in step with
        /// File_ReadDataSet.
        /// </summary>
        private void File_WriteDataSet(out System.Collections.Generic.List<string> dataList)
        {
            dataList = new System.Collections.Generic.List<string>();
            dataList.Add("ComPortName=" + this.ComPortName);
            dataList.Add("SamplingTime=" + this.SamplingTime.ToString());
            dataList.Add("Left=" + frmMain.Left.ToString());
            dataList.Add("Top=" + frmMain.Top.ToString());
            dataList.Add("RollUp=" + frmMain.RollUp.ToString());
        }


        public class frmMainData
        {
            public double Left = 0;
            public double Top = 0;

            public bool RollUp = false;


        }

    }
}
