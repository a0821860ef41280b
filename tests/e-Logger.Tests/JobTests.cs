/*
 * Tests for the logger's file and formatting helpers. One test has FileManager append CSV rows to
 * a file in the static FileManager.TempFolderPath, then checks that FileThread moves that file
 * into an output folder under a numbered, read-only name. Another saves BackUpData to an ini file
 * under Common.AppPath, reads it back, and reads it again after deleting the file. The rest check
 * how Common clamps typed sampling times and picks number formats.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace e_Logger.Tests
{
    /// <summary>
    /// ログ出力、設定保存、サンプリング時間の入力、計測値表示
    /// （FileManager は \ でパスを繋ぐので、Linux ではファイル名に \ が入る）
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void SamplingLogIsWrittenThenMovedReadOnly()
        {
            string folder = Directory.CreateTempSubdirectory("e-Logger").FullName;
            try
            {
                FileManager.TempFolderPath = Path.Combine(folder, "temp");
                string output = Path.Combine(folder, "out");
                // The expected path is joined with a backslash, the same way FileManager joins it.
                string tempFile = FileManager.TempFolderPath + "\\" + "log.csv";
                string[] ItemName = { "Time", "V", "A", "Ohm", "W", "Output" };
                FileThread thread = new FileThread();

                // The second pass checks that the numbered suffix goes up and that a fresh temp
                // file gets its header again.
                for (int n = 1; n <= 2; n++)
                {
                    FileManager.Write_CSV(FileManager.TempFolderPath, "log.csv", ItemName, new[] { "10:00:00", "12.5", "2.5", "5", "31.25", "ON" });
                    FileManager.Write_CSV(FileManager.TempFolderPath, "log.csv", ItemName, new[] { "10:00:01", "0", "0", "0", "0", "OFF" });
                    // The header is written only once, even though both calls pass it. Every line
                    // ends with a trailing comma.
                    Assert.Equal(new[] { "Time,V,A,Ohm,W,Output,", "10:00:00,12.5,2.5,5,31.25,ON,", "10:00:01,0,0,0,0,OFF," }, File.ReadAllLines(tempFile));

                    thread.FileCreate(output, "log.csv");
                    // This gives log-01 and then log-02. The "-0" prefix only fits while n stays
                    // below 10.
                    string outFile = output + "\\" + "log-0" + n + ".csv";
                    // The move runs in the background, so this waits up to 250 × 20 ms = 5 s for
                    // the temp file to disappear.
                    for (int i = 0; i < 250 && File.Exists(tempFile); i++) Thread.Sleep(20);
                    Assert.False(File.Exists(tempFile));
                    Assert.Equal(3, File.ReadAllLines(outFile).Length);
                    Assert.True(File.GetAttributes(outFile).HasFlag(FileAttributes.ReadOnly));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SettingsAreRestoredOrDefault()
        {
            string settingFile = Common.AppPath + "\\" + "system_P013.ini";
            try
            {
                BackUpData saved = new BackUpData();
                saved.ComPortName = "COM7";
                saved.SamplingTime = 30;
                saved.frmMain.Left = 120.5;
                saved.frmMain.Top = 64;
                saved.frmMain.RollUp = true;
                saved.File_Write();

                BackUpData read = new BackUpData();
                read.File_Read();
                Assert.Equal("COM7", read.ComPortName);
                Assert.Equal(30, read.SamplingTime);
                Assert.Equal(120.5, read.frmMain.Left);
                Assert.Equal(64, read.frmMain.Top);
                Assert.True(read.frmMain.RollUp);

                // With no ini file, File_Read falls back to the defaults COM1 and 1.
                File.Delete(settingFile);
                read = new BackUpData();
                read.File_Read();
                Assert.Equal("COM1", read.ComPortName);
                Assert.Equal(1, read.SamplingTime);
            }
            finally
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(settingFile);
            }
        }

        [Fact]
        public void SamplingTimeKeepsDigitsWithinLimits()
        {
            // Empty input gives the minimum. Non-digits are dropped, so "12a3" becomes 123. Values
            // above the maximum are clamped.
            Assert.Equal("1", Common.InputDataCheck("", 1, 9999));
            Assert.Equal("123", Common.InputDataCheck("12a3", 1, 9999));
            Assert.Equal("9999", Common.InputDataCheck("123456", 1, 9999));
        }

        [Fact]
        public void ValuesAreShownWithFourDigits()
        {
            // Each value shows four significant digits, so 1234.56 rounds to 1235. The invariant
            // culture keeps '.' as the decimal point.
            foreach (var (value, shown) in new[] { (12.5, "12.50"), (0.0, "0.000"), (1234.56, "1235") })
            {
                Assert.Equal(shown, value.ToString(Common.GetValueStringFormat(value, 4), CultureInfo.InvariantCulture));
            }
        }
    }
}
