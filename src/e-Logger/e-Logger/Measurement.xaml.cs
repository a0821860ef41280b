/*
 * Main logger window. On start it moves temp files left from an earlier run into the application
 * folder, restores position, roll-up state and sampling interval from the backup data, connects
 * the serial port and starts the shared timers. While sampling, every sampling clock tick appends
 * one CSV row of voltage, current, resistance, power and output state to a per-day file in the
 * temp folder; a date change or Stop hands that file to the file thread to be moved. The display
 * timer refreshes lamps, readings and elapsed time, and closing saves the backup, deletes the temp
 * folder and ends the process.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Globalization;

namespace e_Logger
{
    /// <summary>
    /// Measurement.xaml の相互作用ロジック
    /// </summary>
    public partial class Measurement : Window
    {
        #region variable

        frmInformationGeneral _frmInfo;

        #endregion


        #region constructor destructor

        public Measurement()
        {
            InitializeComponent();
            Initialize();

            // Runs before any sampling, so leftovers from an interrupted run reach the application
            // folder before the temp folder is reused or deleted at exit.
            FileManager.TempFileCheck(Common.AppPath);

            // Read Backup Data
            Common.Backup.File_Read();

            // Needs the backup file read first; RollUp is applied through the RollUpFlag property,
            // which also resizes the window.
            GetBackupData();

            // Must follow GetBackupData, since the check uses the restored Left, Top and the
            // roll-up width.
            WindowPotisionCheck();

            // Handlers are attached before the timers are started below, so no tick is missed.
            Common.tmrIndicateRefresh.Tick += new EventHandler(tmrIndicateRefresh_Tick);
            Common.Clock.Tick += new MyTimeControlEventHandler(Clock_Tick);

            // COM接続
            Common.COM.Connect(Common.Backup.ComPortName, Common.COM_BAUDRATE, Common.COM_PARITY, Common.COM_DATABITS, Common.COM_STOPBITS);

            Common.tmrCOM_Start();
            Common.tmrIndicateRefresh_Start();
        }
        private void Initialize()
        {
            // Rollup時のWidthをデフォルトにする。
            this.Width = 360;
            // Height変数を作っても良いけど、固定値のため、直値にしている
            this.Height = 280;
        }

        #endregion


        #region 共通部分

        // 送信LampのEvent
        private void StatusLamp_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // ※Lampの状態にかかわらず常に表示
            frmComSetting frmCom = new frmComSetting();
            frmCom.Owner = this;
            // Modal: this window is blocked until the settings dialog closes.
            frmCom.ShowDialog();
        }

        // Closeボタン
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // 画面終了前の処理
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Disconnect COM
            Common.COM.Disconnect();

            // Runs while the window still exists so its final Left, Top and roll-up state are
            // captured.
            SetBackupData();
        }

        // 画面終了後の処理
        private void Window_Closed(object sender, EventArgs e)
        {
            // Comes after SetBackupData in Window_Closing, so the saved file holds the final
            // values.
            Common.Backup.File_Write();
            FileManager.TempFolderDelete();

            // Ends the whole process rather than waiting for other windows or threads.
            Environment.Exit(0);
        }

        // 起動前の退避情報取得
        private void GetBackupData()
        {
            this.Left = Common.Backup.frmMain.Left;
            this.Top = Common.Backup.frmMain.Top;
            this.RollUpFlag = Common.Backup.frmMain.RollUp;
            Common.Clock.SamplingTime = Common.Backup.SamplingTime;
        }

        // 終了前の退避情報設定
        private void SetBackupData()
        {
            Common.Backup.frmMain.Left = this.Left;
            Common.Backup.frmMain.Top = this.Top;
            Common.Backup.frmMain.RollUp = this.RollUpFlag;
            Common.Backup.SamplingTime = Common.Clock.SamplingTime;
        }

        // edata filename
        private string _SamplingFileName
        {
            // Depends on _SamplingDate, so the name changes with the date; while the date is "" it
            // is "e-Logger_Data_.csv".
            get { return "e-Logger_Data_" + _SamplingDate + ".csv"; }
        }

        #endregion


        #region Samplingボタン

        // Samplingボタン
        private void btnSampling_Click(object sender, RoutedEventArgs e)
        {
            if (!Common.IsSampling)
            {
                subSamplingStart();
            }
            else
            {
                subSamplingStop();
            }
        }

        // Sampling Start
        private void subSamplingStart()
        {
            Common.IsSampling = true;
            btnSampling.Content = "Stop";
            btnSampling.Background = System.Windows.Media.Brushes.Salmon;
            // Close stays disabled while sampling, so the window can only be closed after Stop has
            // handed off the last file.
            CloseButton.IsEnabled = false;

            // The folder must exist and TempFolderPath be set before Sampling writes its first
            // row.
            FileManager.TempFolderCreate();

            _SamplingStartDate = DateTime.Now;
            lblStartTime.Content = _SamplingStartDate.ToString("HH:mm:ss");

            // The first row is written at once instead of waiting for the first clock tick.
            Sampling(_SamplingStartDate);
        }

        // Sampling Stop
        private void subSamplingStop()
        {
            Common.IsSampling = false;
            btnSampling.Content = "Start";
            btnSampling.Background = System.Windows.Media.Brushes.BurlyWood;
            CloseButton.IsEnabled = true;

            // 最後に残っているTempファイルをStartフォルダに移動させる
            Common.Thread_FileOutput.FileCreate(Common.AppPath, _SamplingFileName);
            // Cleared so the next Start takes the date afresh; the file name was already computed
            // and passed as a string.
            _SamplingDate = "";
        }

        // Samplingクロックからの取得
        private void Clock_Tick(DateTime NowTime)
        {
            // サンプリング中の場合
            if (Common.IsSampling)
            {
                Sampling(NowTime);
            }
        }
        
        // e-Dataに書き込む内容をセットする(rollover対応)
        private void Sampling(DateTime NowTime)
        {
            // 日付変更を確認する
            string NowTimeDate = NowTime.ToString("yyMMdd");
            // The first sample after Start only records the date.
            if (_SamplingDate == "")
            {
                _SamplingDate = NowTimeDate;
            }
            else
            {
                if (_SamplingDate != NowTimeDate)
                {
                    // Called before _SamplingDate changes, so the name still refers to the
                    // previous day's file; later rows go to a new temp file that gets its own
                    // header.
                    Common.Thread_FileOutput.FileCreate(Common.AppPath, _SamplingFileName);
                    _SamplingDate = NowTimeDate;
                }
            }

            // 書き込む内容をセットする
            string[] ItemName = { "Time", "V", "A", "Ohm", "W", "Output" };
            string[] WriteData = new string[ItemName.Length];
            WriteData[0] = NowTime.ToLongTimeString();
            // InvariantCulture keeps '.' as the decimal mark, so a comma can never split a value
            // across CSV columns.
            WriteData[1] = Common.COM.DataBlock.Voltage.ToString(CultureInfo.InvariantCulture);
            WriteData[2] = Common.COM.DataBlock.Current.ToString(CultureInfo.InvariantCulture);
            WriteData[3] = Common.COM.DataBlock.Ohm.ToString(CultureInfo.InvariantCulture);
            WriteData[4] = Common.COM.DataBlock.Watt.ToString(CultureInfo.InvariantCulture);
            if (Common.COM.DataBlock.IsOutput)
            {   // Output = ON
                WriteData[5] = "ON";
            }
            else
            {   // Output = OFF
                WriteData[5] = "OFF";
            }
            // The file is opened and closed for every row, so each written row is on disk before
            // the next tick.
            FileManager.Write_CSV(FileManager.TempFolderPath, _SamplingFileName, ItemName, WriteData);
        }

        #endregion


        #region タイトルバー

        private void lblTitle_LeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 画面標題のドラッグを可能にする
            try
            {
                // DragMove throws if the left button is no longer pressed; that case is ignored.
                DragMove();
            }
            catch { }
        }

        #endregion


        #region 表示系

        // 表示情報の更新
        private void tmrIndicateRefresh_Tick(object sender, EventArgs e)
        {
            // One display tick refreshes every indicator from the latest COM data.
            SubStatusLamp();
            SubMeasurementValue();
            SubOutputStatus();
            SubTotalTime();
        }

        // 通信用ステータスランプ
        private void SubStatusLamp()
        {
            // 通信中Lampの制御
            if (Common.COM.IsRunning)
            {
                shpStatusCommunication.Visibility = Visibility.Visible;
            }
            else
            {
                shpStatusCommunication.Visibility = Visibility.Hidden;
            }

            // エラーLampの制御
            if (Common.COM.ErrorCode != IxteRia.Communication.ErrCodeList.OK)
            {
                // ToolTip設定
                shpStatusError.ToolTip = Common.COM.GetErrorMessage();

                shpStatusError.Visibility = Visibility.Visible;
            }
            else
            {
                shpStatusError.Visibility = Visibility.Hidden;
            }

            // Normalランプ制御
            if (shpStatusCommunication.Visibility == Visibility.Hidden & shpStatusError.Visibility == Visibility.Hidden)
            {
                shpStatusNormal.Visibility = Visibility.Visible;
            }
            else
            {
                shpStatusNormal.Visibility = Visibility.Hidden;
            }
        }

        // 計測値
        private void SubMeasurementValue()
        {
            // Voltage
            string tmpString = Common.GetValueStringFormat(Common.COM.DataBlock.Voltage, 4);
            // The format string is chosen from the value itself and applied with the current
            // culture, unlike the CSV output.
            lblVolt.Content = Common.COM.DataBlock.Voltage.ToString(tmpString);

            // Current
            tmpString = Common.GetValueStringFormat(Common.COM.DataBlock.Current, 4);
            lblCurrent.Content = Common.COM.DataBlock.Current.ToString(tmpString);

            // OHM
            tmpString = Common.GetValueStringFormat(Common.COM.DataBlock.Ohm, 4);
            lblOhm.Content = Common.COM.DataBlock.Ohm.ToString(tmpString);

            // Watt
            tmpString = Common.GetValueStringFormat(Common.COM.DataBlock.Watt, 4);
            lblWatt.Content = Common.COM.DataBlock.Watt.ToString(tmpString);
        }

        // 出力状態
        private void SubOutputStatus()
        {
            if (Common.COM.DataBlock.IsOutput)
            {
                lblOutputStatus.Foreground = System.Windows.Media.Brushes.Crimson;
            }
            else
            {
                lblOutputStatus.Foreground = System.Windows.Media.Brushes.LightGray;
            }
        }

        #region Time

        // Samming開始時間
        DateTime _SamplingStartDate = new DateTime();

        // e-Dataの日付管理
        private string _SamplingDate = "";

        // サンプリング時間
        private void SubTotalTime()
        {
            // When not sampling, the label keeps its last value.
            if (Common.IsSampling)
            {
                // 開始からの経過時間を時:分:秒で表示
                TimeSpan tmpTS = DateTime.Now - _SamplingStartDate;
                // Hours wraps every 24, so whole days are added back: 1 day 2 h 5 min 7 s shows
                // "26:05:07".
                string Hour = ((int)Math.Floor(tmpTS.TotalDays) * 24 + tmpTS.Hours).ToString("#0");
                lblTotalTime.Content = Hour + ":" + tmpTS.Minutes.ToString("00") + ":" + tmpTS.Seconds.ToString("00");
            }
        }

        #endregion Time

        #endregion 表示系

        #region RollUp

        // RollUpフラグ
        bool _RollUpFlag = false;

        private void btnRollUp_Click(object sender, RoutedEventArgs e)
        {
            // RollUpフラグ反転
            RollUpFlag = !RollUpFlag;
        }

        // 初期起動時及びボタン押下時のみ、本プロパティ経由で変更する
        // （RollUp以外でWidth変更した場合は、コントロールが見切れてしまう恐れがあるので）
        private bool RollUpFlag
        {
            get
            {
                return _RollUpFlag;
            }
            set
            {
                _RollUpFlag = value;
                // Every assignment reapplies the width, even when the value is unchanged.
                SubRollUpDownControl();
            }
        }

        // 画面表示サイズ制御
        private void SubRollUpDownControl()
        {
            // 表示サイズ制御
            if (_RollUpFlag)
            {
                // Rollup
                this.Width = 210;
                // Rolled up is 210 wide with ">", rolled down 360 with "<"; the height stays as
                // set in Initialize.
                btnRollUp.Content = ">";
            }
            else
            {
                // RollDown
                this.Width = 360;
                btnRollUp.Content = "<";
            }
        }
        #endregion

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Maximizeにさせない
            if (this.WindowState == WindowState.Maximized)
            {
                // Reverts any maximise straight back to normal.
                this.WindowState = WindowState.Normal;
            }
        }

        #region Potision

        // 画面がどこかはみ出した場合に初期起動位置の変更
        // 【Note：判定基準は画面中心がいずれかのディスプレイ内にあるか】
        private void WindowPotisionCheck()
        {
            // 画面中心
            double cx = (this.Left + (this.Width / 2));
            // The centre uses the current width, 210 or 360, so the roll-up state affects the
            // result.
            double cy = (this.Top + (this.Height / 2));

            bool BadFlag = false;
            System.Windows.Forms.Screen[] All = System.Windows.Forms.Screen.AllScreens;
            for (int i = 0; i < All.Length; i++)
            {
                // Get Screen Data
                System.Windows.Forms.Screen Display = All[i];
                bool JudgeFlag = false;
                // The centre counts as outside a screen when beyond any edge; lying exactly on an
                // edge counts as inside.
                if (Display.Bounds.Left > cx) { JudgeFlag = true; }
                if (Display.Bounds.Top > cy) { JudgeFlag = true; }
                if (Display.Bounds.Left + Display.Bounds.Width < cx) { JudgeFlag = true; }
                if (Display.Bounds.Top + Display.Bounds.Height < cy) { JudgeFlag = true; }
                // The loop stops at the first screen containing the centre, so BadFlag ends true
                // only when no screen does; with no screens it stays false. Example: Left -500,
                // width 360 gives cx -320, left of a screen starting at 0.
                BadFlag = JudgeFlag;

                // もし見えている場合は、ループを抜ける
                if (!BadFlag) { break; }
            }

            // もし見えていない場合は、初期値セット
            if (BadFlag)
            {
                // With the centre on no screen, the window moves to the top-left corner.
                this.Left = 0;
                this.Top = 0;
            }
        }

        #endregion

        // Information System画面呼び出し
        private void btnInformation_Click(object sender, RoutedEventArgs e)
        {
            // 画面が表示されていない場合
            if (_frmInfo == null || !_frmInfo.IsVisible)
            {
                // A new window is made only when none exists or the last one is no longer visible;
                // otherwise the click does nothing.
                _frmInfo = new frmInformationGeneral();
                _frmInfo.Left = this.Left;
                _frmInfo.Top = this.Top;
                _frmInfo.Owner = this;
                _frmInfo.Show();
            }
        }
    }
}
