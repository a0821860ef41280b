/*
 * Shows the instrument model name and firmware version last read into the shared connection's data
 * block, plus the file version of the running program. It closes from a button and reverts any
 * maximize to normal.
 */
using System.Windows;
namespace e_Logger
{
    public partial class frmInformationGeneral : Window
    {
        public frmInformationGeneral()
        {
            InitializeComponent();
            // Set after InitializeComponent, so this size takes precedence over the one from the
            // markup.
            this.Height = 280;
            this.Width = 360;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Values are filled once at load and do not update while the window stays open.
            IndicateRefresh();
        }

        private void btnInformation_Click(object sender, RoutedEventArgs e) 
        { 
            Close(); 
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            // The displayed link text is used directly as the process file name.
            p.StartInfo.FileName = LinkButton.Text;
            p.Start();
        }

        private void IndicateRefresh()
        {
            tbModelName.Text = Common.COM.DataBlock.ModelName;
            tbFirmwareVersion.Text = Common.COM.DataBlock.FirmwareVersion;
            tbSoftwareVersion.Text = GetSoftwareVertion();
            
        }


        private string GetSoftwareVertion()
        {
            System.Diagnostics.FileVersionInfo ver =
                System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
            return ver.FileVersion;
        }

        private void Window_StateChanged(object sender, System.EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
        }
    }
}
