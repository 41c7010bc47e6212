/*
 * Runs Payment_API against the EftTerminal process over a serial line made by socat from two
 * linked pseudo-terminals. The terminal serves one end, and the API is configured with the other.
 * One test makes a sale and reads the total over the line. Another names a device path that does
 * not exist and expects a COM ERROR status.
 */
using EFT_Payment;
using PaymentAPI;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 配置 type 2：经 socat 连接的一对伪终端，一端是终端替身，另一端是 Payment_API
    /// </summary>
    public class SerialLineTests : IDisposable
    {
        const string SN = "EFT0001";
        readonly string dir = Path.Combine(Path.GetTempPath(), "tty-" + Guid.NewGuid().ToString("N"));
        readonly Process socat;
        readonly Terminal terminal;
        readonly Payment_API api = new Payment_API();

        public SerialLineTests()
        {
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "A"), b = Path.Combine(dir, "B");
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + a + " pty,raw,echo=0,link=" + b) { UseShellExecute = false });
            // Waits up to 100 × 50 ms = 5 s for both socat links to appear. It continues even if
            // they do not.
            for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++)
                Thread.Sleep(50);
            terminal = new Terminal("--serial " + b + " " + SN);
            // Type "2" with port name A points the API at the end the terminal is not using.
            Terminal.Configure(SN, 0, "2", a);
        }

        public void Dispose()
        {
            terminal.Dispose();
            // The terminal is stopped before socat, which owns the pseudo-terminals it reads from.
            socat.Kill();
            socat.Dispose();
        }

        [Fact]
        public void SaleAndTotalOverTheLine()
        {
            var sale = new ECR_RESPONSE();
            api.Sale("VISA", "ECR1", 8.8, 0, ref sale);
            Assert.Equal("00", sale.RESP);
            Assert.Equal("SALE", sale.CMD);

            var total = new ECR_SUMMARY();
            api.Total("VISA", ref total);
            Assert.Equal("1", total.SALECNT);
            // Sum formats amounts with two decimals, so a sale of 8.8 totals "8.80".
            Assert.Equal("8.80", total.SALEAMT);
        }

        [Fact]
        public void MissingPortIsAComError()
        {
            Terminal.Configure(SN, 0, "2", Path.Combine(dir, "none"));
            var sale = new ECR_RESPONSE();
            api.Sale("VISA", "ECR1", 1, 0, ref sale);
            Assert.Equal("COM ERROR", sale.STATUS);
        }
    }
}
