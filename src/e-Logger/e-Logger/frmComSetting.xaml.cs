/*
 * Dialog for the serial port and the sampling interval, limited to 1 through 9999. It lists the
 * ports found, preselects the saved port and makes the interval box read-only while sampling. OK
 * reconnects only when the port name changed and stores the checked interval on the sampling
 * clock; Cancel just closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace e_Logger
{
    /// <summary>
    /// frmComSetting.xaml の相互作用ロジック
    /// </summary>
    public partial class frmComSetting : Window
    {
        /// <summary>
        /// Bounds used for both the tooltip text and the input checks.
        /// </summary>
        const int SAMPLINGTIME_MAX = 9999;
        const int SAMPLINGTIME_MIN = 1;

        public frmComSetting()
        {
            InitializeComponent();

            // 画面サイズ設定
            this.Width = 300;
            this.Height = 220;

            // COM情報表示
            lblInfoCom.ToolTip = "- Communication Setting -"
                + "\r\n\r\nBaud Rate = 9600pbs"
                + "\r\nParity Check = None"
                + "\r\nData Bit = 8"
                + "\r\nStop Bit = 1"
                + "\r\nFlow Control = On";

            // Com Port設定
            SerialPortSearch();
            // Set as text, so a saved port that is not in the list still shows.
            cmbComPort.Text = Common.Backup.ComPortName;

            // Samplingタイム設定
            txtSamplingTime.Text = Common.Clock.SamplingTime.ToString();
            txtSamplingTime.ToolTip = "Length: " + SAMPLINGTIME_MIN.ToString() + " - " + SAMPLINGTIME_MAX.ToString();

            // txtSamplingTimeは、サンプリング中は制御不可能にする
            bool tmpFlag = true;        // 制御可能
            if (Common.IsSampling)
            {
                tmpFlag = false;        // 制御不可能
            }
            // ReadOnlyプロパティなので、反転する
            txtSamplingTime.IsReadOnly = !tmpFlag;
        }

        // OK
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            bool ComFlag = false;

            // Com Port
            if (!Common.Backup.ComPortName.Equals(cmbComPort.Text))
            {
                Common.Backup.ComPortName = cmbComPort.Text;
                // The port is reconnected only when its name differs from the saved one.
                ComFlag = true;
            }

            if (ComFlag)
            {
                // 通信設定変更
                Common.COM.Disconnect();
                // Disconnect comes first so the port is released before connecting again with the
                // fixed line settings.
                Common.COM.Connect(Common.Backup.ComPortName, 
                    Common.COM_BAUDRATE, Common.COM_PARITY, Common.COM_DATABITS, Common.COM_STOPBITS);
            }

            // Sampling Time
            txtSamplingTime.Text = Common.InputDataCheck(txtSamplingTime.Text, SAMPLINGTIME_MIN, SAMPLINGTIME_MAX);
            // int.Parse throws unless the checked text is an integer string.
            Common.Clock.SamplingTime = int.Parse(txtSamplingTime.Text);

            // 画面終了
            this.Close();
        }

        // Cancel
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // Sampling Time : エラーチェック
        private void txtSamplingTime_LostFocus(object sender, RoutedEventArgs e)
        {
            // The text is also checked when the box loses focus, not only on OK.
            txtSamplingTime.Text = Common.InputDataCheck(txtSamplingTime.Text, SAMPLINGTIME_MIN, SAMPLINGTIME_MAX);
        }

        // Serial Portの有無確認
        private void SerialPortSearch()
        {
            // Cleared first so repeated searches never list a port twice.
            cmbComPort.Items.Clear();
            try
            {
                // If listing fails the list stays empty, but a port name can still be typed.
                string[] sports = System.IO.Ports.SerialPort.GetPortNames();
                foreach (string sp in sports)
                {
                    cmbComPort.Items.Add(sp);
                }
            }
            catch { }
        }

        // 文字列選択用
        private void Window_PreviewGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Selects the whole text when a text box gets keyboard focus.
            if (e.NewFocus is TextBox) { ((TextBox)e.NewFocus).SelectAll(); }
        }
        private void Window_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // An exact type match, so subclasses of TextBox are not selected.
            if (e.Source.GetType().Equals(typeof(TextBox)))
            {
                ((TextBox)e.Source).SelectAll();
            }
        }

        // Maximizeへの遷移をキャンセルする為
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                // Reverts any maximise straight back to normal.
                this.WindowState = WindowState.Normal;
            }
        }
    }
}
