/*
 * Runs Payment_API against the EftTerminal process over TCP on loopback. Each test instance starts
 * a terminal on a free port, writes PaymentAPI.dll.config into a fresh temporary directory and
 * makes that directory current, then kills the terminal when the test ends. The tests drive sales,
 * tips, voids, pre-authorisations, batch totals and settlement, and check the response fields.
 * Other tests split the terminal's replies through a relay thread, run the Example program under a
 * comma-decimal locale, and alter the configuration to check the failure codes.
 */
using EFT_Payment;
using log4net;
using log4net.Appender;
using log4net.Config;
using Newtonsoft.Json.Linq;
using PaymentAPI;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 终端替身进程，直到它报告已就绪
    /// </summary>
    public sealed class Terminal : IDisposable
    {
        readonly Process process;

        public Terminal(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EftTerminal.exe");
            // Runs EftTerminal.exe under mono with standard output redirected. The path is quoted
            // so that a directory containing spaces still forms one argument.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the terminal prints its first line. ServeTcp prints that line
            // only after the listener has started, and ServeSerial prints it only after the port
            // opens. If the port fails to open, the line is "cannot open …" and this assertion
            // fails.
            Assert.StartsWith("EFT terminal on", process.StandardOutput.ReadLine());
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS choose an unused port. The port is read back and
            // released so the terminal can bind it. Tests also use it as an address with no
            // listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// 在新目录里按随程序发布的 PaymentAPI.dll.config 写一份配置，并把当前目录设到那里
        /// </summary>
        public static void Configure(string sn, int port, string type = "1", string portName = "")
        {
            var doc = new XmlDocument();
            // Each XPath below must exist in the shipped config. Otherwise SelectSingleNode
            // returns null and setting InnerText throws NullReferenceException.
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PaymentAPI.dll.config"));
            doc.SelectSingleNode("Configure/type").InnerText = type;
            doc.SelectSingleNode("Configure/SN").InnerText = sn;
            doc.SelectSingleNode("Configure/IPConfigure/Port").InnerText = port.ToString();
            doc.SelectSingleNode("Configure/portConfigure/PortName").InnerText = portName;
            // A new directory on every call means a config left behind by an earlier test is never
            // reused.
            string dir = Path.Combine(Path.GetTempPath(), "eft-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            doc.Save(Path.Combine(dir, "PaymentAPI.dll.config"));
            // The current directory is process-wide. This is why later relative loads of
            // PaymentAPI.dll.config, as in KeyExchangeUsesTheConfiguredTransportKey, find this
            // copy.
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            // The terminal serves requests in an endless loop, so it has to be killed.
            process.Kill();
            process.Dispose();
        }
    }

    public class PaymentApiTests : IDisposable
    {
        const string SN = "EFT0001";
        /// <summary>
        /// Field initializers run before the constructor, so the port is chosen before the terminal
        /// starts. xUnit builds a new instance for each test, so every test gets its own terminal
        /// with an empty batch.
        /// </summary>
        readonly int port = Terminal.FreePort();
        readonly Terminal terminal;
        readonly Payment_API api = new Payment_API();

        public PaymentApiTests()
        {
            // The terminal treats its last argument as its SN and the first as the TCP port.
            terminal = new Terminal(port + " " + SN);
            Terminal.Configure(SN, port);
        }

        public void Dispose()
        {
            terminal.Dispose();
        }

        /// <summary>
        /// "00" is the RESP value the terminal sets in Approve and for LOGON.
        /// </summary>
        static void Approved(ECR_RESPONSE r, string cmd)
        {
            Assert.Equal("00", r.RESP);
            Assert.Equal(cmd, r.CMD);
        }

        [Fact]
        public void SaleThenTipsRetrievalVoidAndAdvice()
        {
            var sale = new ECR_RESPONSE();
            api.Sale("VISA", "ECR1", 12.34, 0, ref sale);
            Approved(sale, "SALE");
            Assert.Equal("12.34", sale.AMT);
            Assert.Equal("ECR1", sale.ECRREF);
            Assert.Equal("VISA", sale.CARD);
            Assert.NotNull(sale.TRACE);

            var tips = new ECR_RESPONSE();
            // Tips refers to the sale by its TRACE. The terminal echoes the request's AMT text
            // into TIPS, so the expected "1.5" has no trailing zero.
            api.Tips("VISA", "ECR2", 1.5, sale.TRACE, ref tips);
            Approved(tips, "TIPS");
            Assert.Equal("1.5", tips.TIPS);

            var found = new ECR_RESPONSE();
            api.Retrieval("VISA", "ECR3", sale.TRACE, ref found);
            Assert.Equal(sale.REFNUM, found.REFNUM);

            var voided = new ECR_RESPONSE();
            api.Void("VISA", "ECR4", sale.TRACE, ref voided);
            Approved(voided, "VOID");
            // The terminal copies the void's AMT from the original sale, so it is 12.34 rather
            // than an amount from the request.
            Assert.Equal("12.34", voided.AMT);

            var advice = new ECR_RESPONSE();
            api.Saleadvice("VISA", ref advice);
            // SALEADVICE returns the terminal's most recent approved transaction. After the void,
            // that is the void itself, not the sale.
            Assert.Equal(voided.TRACE, advice.TRACE);

            var logon = new ECR_RESPONSE();
            api.Logon("VISA", ref logon);
            Approved(logon, "LOGON");
        }

        [Fact]
        public void PreAuthThenCompletionAndVoid()
        {
            var preAuth = new ECR_RESPONSE();
            api.PreAuth("MASTER", "ECR1", 100, ref preAuth);
            Approved(preAuth, "PREAUTH");

            var completion = new ECR_RESPONSE();
            // The completion finds the pre-authorisation by its APPCODE among PREAUTH entries. It
            // takes 80 of the 100 authorised, and the response carries that APPCODE as
            // ORIGINALAUTHCODE.
            api.PreAuthComple("MASTER", "ECR2", 80, preAuth.APPCODE, "1211", "", "", ref completion);
            Approved(completion, "PREAUTHCOMPLE");
            Assert.Equal("80", completion.AMT);
            Assert.Equal(preAuth.APPCODE, completion.ORIGINALAUTHCODE);

            // This completion passes a card number and expiry. Every log4net event raised during
            // the call is captured, and none may contain either value.
            var log = new MemoryAppender();
            BasicConfigurator.Configure(log);
            var withCard = new ECR_RESPONSE();
            api.PreAuthComple("MASTER", "ECR2", 20, preAuth.APPCODE, "1211", "5412750123456789", "2612", ref withCard);
            // The configuration is reset before asserting, so later calls are not captured.
            LogManager.ResetConfiguration();
            Approved(withCard, "PREAUTHCOMPLE");
            Assert.DoesNotContain(log.GetEvents(), e => e.RenderedMessage.Contains("5412750123456789") || e.RenderedMessage.Contains("\"2612\""));

            var preAuthVoid = new ECR_RESPONSE();
            // The completions do not remove the PREAUTH entry from the batch, so the void still
            // finds it by the same APPCODE.
            api.PreAuthVoid("MASTER", "ECR3", 100, preAuth.APPCODE, "1211", ref preAuthVoid);
            Approved(preAuthVoid, "PREAUTHVOID");
        }

        [Fact]
        public void OtherSalesAreApproved()
        {
            var offline = new ECR_RESPONSE();
            api.Offline("VISA", "ECR1", 5, "123456", ref offline);
            // "OFFILE" is the command name the terminal matches for offline sales.
            Approved(offline, "OFFILE");

            var installment = new ECR_RESPONSE();
            api.InstallmentSale("VISA", "ECR2", 600, "6", ref installment);
            Approved(installment, "INSTALLMENTSALE");

            var integral = new ECR_RESPONSE();
            api.IntegralSale("VISA", "ECR3", 7, ref integral);
            Approved(integral, "INTEGRALSALE");
        }

        [Fact]
        public void TotalSummaryAndSettlementCountTheBatch()
        {
            var r = new ECR_RESPONSE();
            api.Sale("VISA", "ECR1", 10.5, 0, ref r);
            // r is reused by reference, so after this call it holds the installment response.
            api.InstallmentSale("VISA", "ECR2", 30, "", ref r);
            // r is reset before the MASTER sale, so the void below uses that sale's TRACE. The
            // void response then overwrites r.
            r = new ECR_RESPONSE();
            api.Sale("MASTER", "ECR3", 2.25, 0, ref r);
            api.Void("MASTER", "ECR4", r.TRACE, ref r);

            var total = new ECR_SUMMARY();
            api.Total("VISA", ref total);
            // The expected figures include the MASTER sale and void, so Total covers every card.
            // Sales are 10.50 + 2.25 = 12.75, the installment is 30.00, and the refund is the
            // voided 2.25.
            Assert.Equal(new[] { "2", "12.75", "1", "30.00", "1", "2.25" },
                new[] { total.SALECNT, total.SALEAMT, total.INSTALLMENTCNT, total.INSTALLMENTAMT, total.REFUNDCNT, total.REFUNDAMT });

            var visa = new ECR_SUMMARY();
            api.Summary("VISA", "VISA", ref visa);
            // Restricted to VISA, the void is excluded: an empty set sums to 0, formatted as
            // "0.00".
            Assert.Equal(new[] { "1", "10.50", "1", "30.00", "0", "0.00" },
                new[] { visa.SALECNT, visa.SALEAMT, visa.INSTALLMENTCNT, visa.INSTALLMENTAMT, visa.REFUNDCNT, visa.REFUNDAMT });

            var settlement = new ECR_SUMMARY();
            api.Settlement("VISA", "ECR5", ref settlement);
            Assert.Equal("SETTLEMENT", settlement.CMD);
            // The settlement reports the whole batch, 12.75, and then the terminal clears the
            // batch, so the next Total counts "0" sales.
            Assert.Equal("12.75", settlement.SALEAMT);

            var next = new ECR_SUMMARY();
            api.Total("VISA", ref next);
            Assert.Equal("0", next.SALECNT);
        }

        /// <summary>
        /// 终端的应答分两段到达：经一个转发程序，先到前 10 个字节，稍后到其余
        /// </summary>
        [Fact]
        public void SaleWhenRepliesArriveInTwoParts()
        {
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            // The API is pointed at the relay instead of the terminal. The port written at
            // construction is still used by the relay to reach the terminal.
            Terminal.Configure(SN, ((IPEndPoint)relay.LocalEndpoint).Port);
            new Thread(() =>
            {
                for (int i = 0; i < 2; i++) //GETKEY 与 SALE
                {
                    using (TcpClient client = relay.AcceptTcpClient(), device = new TcpClient("127.0.0.1", port))
                    {
                        var buffer = new byte[10240];
                        device.GetStream().Write(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length));
                        var reply = new MemoryStream();
                        // CopyTo reads until the terminal closes the connection, which it does
                        // after each reply, so reply holds one complete answer.
                        device.GetStream().CopyTo(reply);
                        // The first 10 bytes are sent, then the rest after 200 ms. The sale can
                        // only be approved if the API keeps reading until both parts have arrived.
                        client.GetStream().Write(reply.ToArray(), 0, 10);
                        Thread.Sleep(200);
                        client.GetStream().Write(reply.ToArray(), 10, (int)reply.Length - 10);
                    }
                }
            }) { IsBackground = true }.Start();

            var sale = new ECR_RESPONSE();
            api.Sale("VISA", "ECR1", 12.34, 0, ref sale);
            Approved(sale, "SALE");
        }

        [Fact]
        public void ExampleSaleUnderACommaLocale()
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + "\" eft sale VISA ECR1 12.34") { UseShellExecute = false, RedirectStandardOutput = true };
            // LC_ALL de_DE.UTF-8 gives mono a current culture with a comma decimal separator. AMT
            // "12.34" is only expected if the amount argument is parsed with InvariantCulture.
            start.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";
            using (Process example = Process.Start(start))
            {
                Assert.Equal("12.34", (string)JObject.Parse(example.StandardOutput.ReadToEnd())["AMT"]);
            }
        }

        [Fact]
        public void VoidOfAnUnknownTraceIsRefused()
        {
            var r = new ECR_RESPONSE();
            // A fresh batch has no trace "999999", so the terminal finds no original and answers
            // RESP "25".
            api.Void("VISA", "ECR1", "999999", ref r);
            Assert.Equal("25", r.RESP);
        }

        [Theory]
        [InlineData("", true, "99", "SN NO CONFIGURATE")]
        [InlineData("OTHER", true, "T6", "SN ERROR")]
        [InlineData(SN, false, "T5", "COM TEST TIMEOUT")]
        public void SaleFailsBeforeTheKeyExchange(string sn, bool listening, string resp, string status)
        {
            Terminal.Configure(sn, listening ? port : Terminal.FreePort());
            var r = new ECR_RESPONSE();
            api.Sale("VISA", "ECR1", 1, 0, ref r);
            Assert.Equal(resp, r.RESP);
            Assert.Equal(status, r.STATUS);
        }

        [Fact]
        public void KeyExchangeUsesTheConfiguredTransportKey()
        {
            var doc = new XmlDocument();
            // The constructor wrote this config into the current directory, so the relative path
            // finds it.
            doc.Load("PaymentAPI.dll.config");
            doc.SelectSingleNode("Configure/TEK").InnerText = "2222222222222222";
            doc.Save("PaymentAPI.dll.config");
            var r = new ECR_RESPONSE();
            api.Sale("VISA", "ECR1", 1, 0, ref r);
            // The terminal always encrypts the session key under "1111111111111111". With another
            // TEK configured, the sale is expected to fail with T5.
            Assert.Equal("T5", r.RESP);
        }
    }
}
