// 替身：EFT 刷卡终端（设备），不连接银行；按 Payment_API 的协议在 TCP 端口或串口上应答，交易记在本进程的批次里。
using DORTATIA.WMApp.Comm.Helper.Encrypt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PaymentAPI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace EftTerminal
{
    /// <summary>
    /// 用法：EftTerminal.exe 端口 SN，或 EftTerminal.exe --serial 串口 SN
    /// </summary>
    public class Program
    {
        [DllImport("serial.dll")]
        static extern int OpenSerial(StringBuilder com, int bps);

        [DllImport("serial.dll")]
        static extern int SendBuf(StringBuilder InputData, int iLen, int iTimeout);

        [DllImport("serial.dll")]
        static extern int RecvBuf(StringBuilder InputData, int iLen, int iTimeout);

        string sn;
        string sessionKey = "";
        int lastTrace;
        readonly Random random = new Random();
        readonly List<ECR_RESPONSE> batch = new List<ECR_RESPONSE>(); //当前批次
        ECR_RESPONSE last; //最近一笔交易

        static void Main(string[] args)
        {
            var terminal = new Program { sn = args[args.Length - 1] };
            if (args[0] == "--serial")
                terminal.ServeSerial(args[1]);
            else
                terminal.ServeTcp(int.Parse(args[0]));
        }

        void ServeTcp(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("EFT terminal on 127.0.0.1:" + port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        int length = int.Parse(Read(stream, 4));
                        byte[] reply = Encoding.ASCII.GetBytes(Answer(Read(stream, length)));
                        stream.Write(reply, 0, reply.Length);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        static string Read(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            for (int got = 0, n; got < length; got += n)
            {
                n = stream.Read(buffer, got, length - got);
                if (n == 0)
                    throw new EndOfStreamException();
            }
            return Encoding.ASCII.GetString(buffer);
        }

        void ServeSerial(string port)
        {
            if (OpenSerial(new StringBuilder(port), 9600) != 0)
            {
                Console.WriteLine("cannot open " + port);
                return;
            }
            Console.WriteLine("EFT terminal on " + port);
            while (true)
            {
                var header = new StringBuilder(5);
                if (RecvBuf(header, 4, 3600) != 4)
                    continue;
                int length;
                int.TryParse(header.ToString(0, 4), out length);
                var body = new StringBuilder(length + 1);
                if (length == 0 || RecvBuf(body, length, 5) != length)
                    continue;
                string reply = Answer(body.ToString(0, length));
                SendBuf(new StringBuilder(reply), reply.Length, 5);
            }
        }

        /// <summary>
        /// 一个请求的应答：GETKEY 为明文，补空格到 90 个字符；其余为加密报文，前有 4 位长度
        /// </summary>
        string Answer(string payload)
        {
            if (payload.StartsWith("{"))
            {
                string reply = "{\"STATUS\":\"REJECT\"}";
                if ((string)JObject.Parse(payload)["SN"] == sn)
                {
                    sessionKey = Guid.NewGuid().ToString("N").Substring(0, 16);
                    string hex = string.Concat(sessionKey.Select(c => ((int)c).ToString("X2")));
                    reply = "{\"STATUS\":\"ACCEPT\",\"KEY\":\"" + DES3Helper.EncryStr3DES(hex, "1111111111111111") + "\"}";
                }
                return reply.PadRight(90);
            }

            JObject request = JObject.Parse(DES3Helper.DecryStr3DES(payload, sessionKey).Substring(33));
            string json = JsonConvert.SerializeObject(Handle(request), new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            string cipher = DES3Helper.EncryStr3DES("@" + Tool.GetMD5(json) + json, sessionKey);
            return cipher.Length.ToString("D4") + cipher;
        }

        object Handle(JObject request)
        {
            string cmd = (string)request["CMD"];
            string type = (string)request["TYPE"];
            ECR_RESPONSE original;
            switch (cmd)
            {
                case "SALE":
                case "PREAUTH":
                case "OFFILE":
                case "INSTALLMENTSALE":
                case "INTEGRALSALE":
                    return Approve(new ECR_RESPONSE { CARD = type }, request);
                case "LOGON":
                    return new ECR_RESPONSE { CMD = cmd, TYPE = type, RESP = "00" };
                case "VOID":
                case "TIPS":
                case "RETRIEVAL":
                    original = batch.FindLast(t => t.TRACE == (string)request["TRACE"]);
                    break;
                case "PREAUTHVOID":
                case "PREAUTHCOMPLE":
                    original = batch.FindLast(t => t.CMD == "PREAUTH" && t.APPCODE == (string)request["OLDAUTHCODE"]);
                    break;
                case "SALEADVICE":
                    original = last;
                    break;
                case "TOTAL":
                case "SUMMARY":
                case "SETTLEMENT":
                    string card = (string)request["SUMMARYTYPE"];
                    List<ECR_RESPONSE> items = batch.Where(t => card == null || t.CARD == card).ToList();
                    var summary = new ECR_SUMMARY { CMD = cmd, TYPE = type };
                    Sum(items, "SALE", out summary.SALECNT, out summary.SALEAMT);
                    Sum(items, "INSTALLMENTSALE", out summary.INSTALLMENTCNT, out summary.INSTALLMENTAMT);
                    Sum(items, "VOID", out summary.REFUNDCNT, out summary.REFUNDAMT);
                    if (cmd == "SETTLEMENT")
                        batch.Clear(); //结算后开新批次
                    return summary;
                default:
                    return new ECR_RESPONSE { CMD = cmd, TYPE = type, RESP = "12" };
            }

            if (original == null)
                return new ECR_RESPONSE { CMD = cmd, TYPE = type, RESP = "25" };
            if (cmd == "RETRIEVAL" || cmd == "SALEADVICE")
                return original;
            if (cmd == "TIPS")
                return Approve(new ECR_RESPONSE { CARD = original.CARD, AMT = original.AMT, TIPS = (string)request["AMT"] }, request);
            if (cmd == "VOID")
                return Approve(new ECR_RESPONSE { CARD = original.CARD, AMT = original.AMT }, request);
            return Approve(new ECR_RESPONSE { CARD = original.CARD, ORIGINALAUTHCODE = original.APPCODE }, request);
        }

        /// <summary>
        /// 批准交易：新流水号、参考号、授权码，记入批次
        /// </summary>
        ECR_RESPONSE Approve(ECR_RESPONSE t, JObject request)
        {
            t.CMD = (string)request["CMD"];
            t.TYPE = (string)request["TYPE"];
            t.ECRREF = (string)request["ECRREF"];
            t.AMT = t.AMT ?? (string)request["AMT"];
            t.RESP = "00";
            t.TRACE = (++lastTrace).ToString("D6");
            t.REFNUM = DateTime.Now.ToString("HHmmss") + t.TRACE;
            t.APPCODE = random.Next(1000000).ToString("D6");
            batch.Add(t);
            last = t;
            return t;
        }

        static void Sum(List<ECR_RESPONSE> items, string cmd, out string count, out string amount)
        {
            List<ECR_RESPONSE> matched = items.Where(t => t.CMD == cmd).ToList();
            count = matched.Count.ToString();
            amount = matched.Sum(t => decimal.Parse(t.AMT, CultureInfo.InvariantCulture)).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
