/*
 * Tests SeltaLioSeries against a shell stub that plays the load, reached through a socat
 * pseudo-terminal. Pty starts socat and waits for its device link. Load builds the stub command
 * with the voltage and current it should report. Connect opens the port at 9600 baud, 8 data bits,
 * no parity and one stop bit. Poll sends one request and waits for the communication thread to
 * finish. FailFiveTimes checks that a failing request still reports OK four times in a row and
 * only reports the error on the fifth.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using IxteRia;
using Xunit;

// 通信スレッドのカルチャを変えるテストがあるので、テストを並行させない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace e_Logger.Tests
{
    /// <summary>
    /// SeltaLioSeries を、socat の擬似端末に繋いだ stubs/seltalio.sh（電子負荷の代わり）と通信させる
    /// </summary>
    public class SerialTests
    {
        // socat で擬似端末を作り、反対側で command を動かす
        private sealed class Pty : IDisposable
        {
            /// <summary>
            /// Each Pty gets its own temp folder, and Dispose deletes it.
            /// </summary>
            public readonly string Folder = Directory.CreateTempSubdirectory("e-Logger").FullName;
            public readonly string PortName;
            private readonly Process socat;

            public Pty(string command)
            {
                PortName = Path.Combine(Folder, "tty");
                // socat makes a raw pseudo-terminal with echo off and symlinks it at PortName. It
                // runs command on the other end.
                socat = Process.Start("socat", new[] { "pty,raw,echo=0,link=" + PortName, "SYSTEM:" + command });
                // This waits up to 5 s for the link. If the link never appears, the later Connect
                // fails.
                for (int i = 0; i < 250 && !File.Exists(PortName); i++) Thread.Sleep(20);
            }

            public void Dispose()
            {
                // socat is stopped and waited for before the folder holding its link is deleted.
                socat.Kill();
                socat.WaitForExit();
                Directory.Delete(Folder, true);
            }
        }

        private static string Load(string voltage, string current)
        {
            // BaseDirectory ends with '/'. Without TrimEnd, GetDirectoryName would return the same
            // folder, and the upward walk for stubs would never move.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return (Path.Combine(dir, "stubs", "seltalio.sh") + " " + voltage + " " + current);
        }

        private static SeltaLioSeries Connect(string portName)
        {
            SeltaLioSeries com = new SeltaLioSeries();
            com.Connect(portName, 9600, Parity.None, 8, StopBits.One);
            return (com);
        }

        // Request して通信スレッドの終了を待つ
        private static void Poll(SeltaLioSeries com, SeltaLioSeries.ReadCommandList command)
        {
            // IsBusy stays true while the communication thread handles the request.
            com.Request(command);
            while (com.IsBusy) Thread.Sleep(5);
        }

        // 4 回失敗しても OK のまま、5 回目でエラーになる
        private static void FailFiveTimes(SeltaLioSeries com, Communication.ErrCodeList error)
        {
            for (int i = 0; i < 4; i++)
            {
                Poll(com, SeltaLioSeries.ReadCommandList.PV_Voltage);
                Assert.Equal(Communication.ErrCodeList.OK, com.ErrorCode);
            }
            Poll(com, SeltaLioSeries.ReadCommandList.PV_Voltage);
            Assert.Equal(error, com.ErrorCode);
        }

        [Fact]
        public void PollingReadsEveryValueOfTheLoad()
        {
            using (Pty pty = new Pty(Load("12.5", "2.5")))
            {
                SeltaLioSeries com = Connect(pty.PortName);
                Assert.Equal(Communication.ErrCodeList.OK, com.ErrorCode);
                Assert.True(com.IsRunning);
                // 小数点がカンマの地域設定でも、負荷の応答は . で読む
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                try
                {
                    // Every ReadCommandList value is requested once, and each must succeed.
                    foreach (SeltaLioSeries.ReadCommandList command in Enum.GetValues<SeltaLioSeries.ReadCommandList>())
                    {
                        Poll(com, command);
                        Assert.Equal(Communication.ErrCodeList.OK, com.ErrorCode);
                    }
                }
                finally
                {
                    // Setting this back to null stops the German culture from leaking into later
                    // tests.
                    CultureInfo.DefaultThreadCurrentCulture = null;
                }
                com.Disconnect();

                // データビットはポートに渡る（擬似端末は 7 ビットで開けないので、ポートの設定を見る）
                com.Connect(pty.PortName, 9600, Parity.None, 7, StopBits.One);
                // m_SerialPort is a private field declared on Communication, so reflection reads
                // it through that type.
                SerialPort port = (SerialPort)typeof(Communication).GetField("m_SerialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(com);
                Assert.Equal(7, port.DataBits);

                // These are the values read before the reconnect. Ohm 5 and watt 31.25 match 12.5
                // / 2.5 and 12.5 × 2.5.
                Assert.Equal(12.5, com.DataBlock.Voltage);
                Assert.Equal(2.5, com.DataBlock.Current);
                Assert.Equal(5, com.DataBlock.Ohm);
                Assert.Equal(31.25, com.DataBlock.Watt);
                Assert.True(com.DataBlock.IsOutput);
                Assert.Equal("SLE-150", com.DataBlock.ModelName);
                Assert.Equal("1.02", com.DataBlock.FirmwareVersion);
            }
        }

        [Fact]
        public void ErrorsAreReportedAfterFiveFailuresInARow()
        {
            // 存在しないポート
            SeltaLioSeries com = Connect(Path.Combine(Path.GetTempPath(), "e-Logger-no-port"));
            // A path that doesn't exist fails at once in Connect, with no five-try grace.
            Assert.Equal(Communication.ErrCodeList.BadPortInvalid, com.ErrorCode);
            Assert.Equal(" COM Port illegal ", com.GetErrorMessage());

            // 応答しない負荷
            using (Pty pty = new Pty("'cat > /dev/null'"))
            {
                com = Connect(pty.PortName);
                // cat swallows every request and never replies, so each request runs into this
                // short timeout.
                com.CommunicationTimeout = 100;
                FailFiveTimes(com, Communication.ErrCodeList.BadReceiveTimeout);
                com.Disconnect();
            }

            // 数値でない応答
            using (Pty pty = new Pty(Load("x", "2.5")))
            {
                com = Connect(pty.PortName);
                // The stub reports voltage as "x", so voltage reads cannot be parsed.
                FailFiveTimes(com, Communication.ErrCodeList.BadReceiveData);

                // Current still parses, and one successful read sets ErrorCode back to OK.
                Poll(com, SeltaLioSeries.ReadCommandList.PV_Current);
                Assert.Equal(Communication.ErrCodeList.OK, com.ErrorCode);
                com.Disconnect();
            }
        }
    }
}
