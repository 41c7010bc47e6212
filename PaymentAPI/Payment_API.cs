/*
 * Implements a COM-visible payment terminal client. Each public command method (sale, void,
 * settlement, pre-authorization and others) runs one exchange with a terminal reached by TCP
 * socket or through native serial functions, chosen by the type value in the config file. Every
 * command first reloads the config and opens the serial port when type is 2. It then calls GetKey
 * for a fresh session key, builds a JSON request and prefixes it with '@' and a digest. That text
 * is encrypted with the session key and sent behind a four-digit length header. The reply is read
 * back by length (ReceiveAll on sockets, a header read then a body read on serial), decrypted, cut
 * after a fixed 33-character prefix and deserialized into the caller's ref result. The config,
 * key, buffer and counter fields are instance state that each call rewrites, so calls on one
 * instance must not overlap, and most failures come back as a STATUS text rather than an
 * exception.
 */
using log4net;
using Newtonsoft.Json.Linq;
using PaymentAPI;
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;

namespace EFT_Payment
{
    /// <summary>
    /// The ProgId, the AutoDual class interface and ComVisible let COM clients create this class by
    /// that name and call its public members, including the public key field, both late-bound and
    /// through the generated dual interface; the ref result parameters are how such callers receive
    /// each command's answer.
    /// </summary>
    [ProgId("EFT_Payment.Payment_API")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class Payment_API
    {
        // 定义同步对象  
        private readonly object balanceLock = new object();
        /// <summary>
        /// Transport key read from the TEK node by LoadConfig; GetKey uses it only to decrypt the
        /// KEY field of the terminal's key reply, and it is never sent or logged.
        /// </summary>
        string tekkey = "";
        /// <summary>
        /// Serial number from the SN config node, sent in every GETKEY request; while it is empty
        /// every command method sets 'SN NO CONFIGURATE' and returns before opening the port or
        /// connecting.
        /// </summary>
        string SN = "";
        /// <summary>
        /// 日志
        /// </summary>
        private static ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// 串口
        /// </summary>
        private static System.IO.Ports.SerialPort m_SerialPort = new System.IO.Ports.SerialPort();

        /// <summary>
        /// 串口
        /// </summary>
        /// <returns></returns>
        [DllImport("serial.dll")]
        public static extern int OpenSerial(StringBuilder com, int bps);

        /// <summary>
        /// Each command method calls CloseSerial on its exits, in socket mode as well as serial
        /// mode, and ignores its return value; GetKey's own catch block also calls it, so after a
        /// failed key exchange it runs twice.
        /// </summary>
        [DllImport("serial.dll")]
        public static extern int CloseSerial();

        /// <summary>
        /// 串口
        /// </summary>
        [DllImport("serial.dll")]
        public static extern int SendBuf(StringBuilder InputData, int iLen, int iTimeout);

        /// <summary>
        /// Callers compare the return value with the number of characters they asked for and treat
        /// any other count as a failure, so the StringBuilder passed in must have capacity for at
        /// least iLen characters.
        /// </summary>
        [DllImport("serial.dll")]
        public static extern int RecvBuf(StringBuilder InputData, int iLen, int iTimeout);
        /// <summary>
        /// 用于判断是否为整数
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsNumber(string s)
        {
            // Null, empty and whitespace-only input returns false here; this guard matters because
            // the star in the pattern below also matches an empty string.
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }
            // Only ASCII digits 0-9 match, with no sign, space or decimal point: '0088' passes,
            // '+088' and '12a4' fail. A new Regex is built on every call.
            var re = new Regex(@"^[0-9]*$");
            return re.IsMatch(s);
        }

        /// <summary>
        /// 数据传输状态 ，0失败，1正常
        /// </summary>
        private int iFlag;
        /// <summary>
        /// Reset to zero together with iFlag and m_RecvOffset before every exchange.
        /// </summary>
        private int iCount;//计数
        /// <summary>
        /// 接收的byte数组 
        /// </summary>
        private byte[] m_ReceiveBuffer;
        /// <summary>
        /// 接收的数据量
        /// </summary>
        private int m_RecvOffset;

        /// <summary>
        /// COM NAME
        /// </summary>
        private String COMName;
        /// <summary>
        /// 波特率
        /// </summary>
        private int bps;
        /// <summary>
        /// 密钥
        /// </summary>
        public string key;
        /// <summary>
        /// 终端类型  串口or Wifi(TCPIP)
        /// </summary>
        private int type;
        /// <summary>
        /// IP
        /// </summary>
        private string ip;
        /// <summary>
        /// 端口
        /// </summary>
        private int port;
        /// <summary>
        /// socket连接超时
        /// </summary>
        private int iConnTimeout;
        /// <summary>
        /// 接收数据超时
        /// </summary>
        private int iRecvTimeout;

        /// <summary>
        /// 加载资源
        /// </summary>
        private void LoadConfig()
        {
            // Relative path, so XmlDocument resolves it against the process's current working
            // directory; when loading fails the catch below only logs, and every field keeps the
            // value it had before.
            string configPath = "PaymentAPI.dll.config";
            XmlDocument doc = new XmlDocument();
            try
            {
                // The receive buffer is reallocated on every call and before the file is read, so
                // it exists even when the load below throws; its 10240 bytes bound one socket
                // reply, the same size as the serial body builders used later.
                m_ReceiveBuffer = new byte[10240];
                m_ReceiveBuffer.Initialize();
                doc.Load(configPath);

                // Expected layout: a Configure root with portConfigure (PortName, BaudRate),
                // IPConfigure (IP, Port), TimeoutConfigure (ConnectTimeout, RecvTimeout) and type,
                // SN and TEK children. A missing node makes SelectSingleNode return null, the next
                // InnerText access throws, and only the fields read before that point are updated.
                XmlNode node = doc.SelectSingleNode("Configure/portConfigure");

                COMName = node.SelectSingleNode("PortName").InnerText;
                string bpsTxt = node.SelectSingleNode("BaudRate").InnerText;
                // int.Parse accepts surrounding whitespace but throws on anything else
                // non-numeric: ' 9600 ' gives 9600, '9600bps' throws and ends the load at this
                // field.
                bps = int.Parse(bpsTxt);

                node = doc.SelectSingleNode("Configure/IPConfigure");
                ip = node.SelectSingleNode("IP").InnerText;
                string portTxt = node.SelectSingleNode("Port").InnerText;
                port = int.Parse(portTxt);

                node = doc.SelectSingleNode("Configure");
                string typeTxt = node.SelectSingleNode("type").InnerText;
                // type selects the transport: 1 means TCP socket and 2 means the native serial
                // port. The command methods open the port only for 2 but take the serial branch
                // for every value other than 1.
                type = int.Parse(typeTxt);

                node = doc.SelectSingleNode("Configure/TimeoutConfigure");
                iConnTimeout = int.Parse(node.SelectSingleNode("ConnectTimeout").InnerText);
                // RecvTimeout is only used as the wait for the four-character serial reply header;
                // the socket paths set their own fixed timeouts.
                iRecvTimeout = int.Parse(node.SelectSingleNode("RecvTimeout").InnerText);

                node = doc.SelectSingleNode("Configure");
                SN = node.SelectSingleNode("SN").InnerText;
                // SN and TEK are read last, so a failure at any earlier node leaves SN at its
                // previous value, which is the empty string on a new instance; a broken config
                // therefore surfaces as 'SN NO CONFIGURATE'.
                tekkey = node.SelectSingleNode("TEK").InnerText;


                // These values are logged on every command because each command calls LoadConfig
                // first; the TEK value is read but not logged.
                _log.Info("波特率为" + bps);
                _log.Info("串口号为" + COMName);
                _log.Info("IP为" + ip);
                _log.Info("socket端口为" + port);
                _log.Info("连接超时为" + iConnTimeout);
                _log.Info("接收超时为" + iRecvTimeout);
                _log.Info("SN为" + SN);
            }
            catch (System.Exception ex)
            {
                // Errors reach only the console and the log; the caller is not told and carries on
                // with the fields as they now stand.
                System.Console.WriteLine(ex.Message);
                _log.Error("LoadConfig失败", ex);
            }
        }

        /// <summary>
        /// SALE交易指令
        /// </summary>
        /// <param name="payment_type">支付类型</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="amount">交易金额</param>
        /// <param name="tipAmount">小费金额</param>
        /// <param name="result">返回值</param>
        public void Sale(string payment_type, string ecr_ref, Double amount, Double tipAmount, ref ECR_RESPONSE result)
        {
            // The config is reloaded at every call, so edits to the file take effect on the next
            // command without creating a new object.
            LoadConfig();
            // An empty serial number ends the call with RESP '99' before any port is opened, so no
            // CloseSerial is needed on this path.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port; GetKey and the serial branch below both send through it
            // and assume it is open.
            if (this.type == 2) //串口 
            {
                // COMName is passed as a StringBuilder to the native open call together with the
                // baud rate from the BaudRate node.
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                // Any nonzero result is a failed open: only STATUS is set, RESP keeps whatever the
                // caller passed, and nothing is closed since nothing was opened.
                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // From here every early return closes the port first, and any exception from the steps
            // below is caught at the end and reported as 'TRANS ERROR'.
            try
            {
                StringBuilder strTrans;
                StringBuilder strHeader;
                StringBuilder strBuffer;

                // Only the inputs are logged here; tipAmount is sent in the request but not
                // written to this log.
                _log.Info("payment_type=" + payment_type);
                _log.Info("ecr_ref=" + ecr_ref);
                _log.Info("amount=" + amount);

                //获取密钥
                int keyResult = GetKey(10);
                // A fresh session key is fetched before every command and stored in the key field,
                // which the encryption below reads. GetKey returns -2 when the terminal answers
                // STATUS 'REJECT' to the serial number, reported here as RESP 'T6'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    // Any other nonzero code, -1 when the key exchange got no complete answer or
                    // -98 when it threw, is reported as RESP 'T5' with 'COM TEST TIMEOUT'.
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }

                //Format the request
                string sendraw = string.Format(CultureInfo.InvariantCulture, "{{\"AMT\":{0},\"ECRREF\":\"{1}\",\"CMD\":\"SALE\",\"TYPE\":\"{2}\",\"TIPAMT\":{3}}}", amount, ecr_ref, payment_type, tipAmount);
                // Example: amount 12.5, ecr_ref 'A1', payment_type 'X' and tipAmount 0 give
                // {"AMT":12.5,"ECRREF":"A1","CMD":"SALE","TYPE":"X","TIPAMT":0}. InvariantCulture
                // keeps the decimal point; under a comma-decimal culture 12.5 would print as 12,5
                // and break the JSON. String arguments are inserted as they are, so a quote or
                // backslash in them also breaks it. The digest is computed over this plain JSON.
                string MD5String = Tool.GetMD5(sendraw);
                // The plaintext sent is '@', then the digest, then the JSON; the decoded reply is
                // later cut at a fixed offset, on the assumption that it starts with a prefix of
                // the same width.
                string send = "@" + MD5String + sendraw;
                // Logged in clear at Info level, so the amount and reference of each sale appear
                // in the log before encryption.
                _log.Info("写入数据(加密前)为" + send);

                // EncryStr3DES runs twice on the same input, once for the length and once for the
                // text, so both results must be equal for the header to match the body. {0:D4}
                // pads to four digits: an 88-character ciphertext is sent as '0088' followed by
                // those 88 characters. A length above 9999 would print five digits and no longer
                // fit the four-character header the receiver reads.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                // The logged value includes the four-digit header, so its first four characters
                // are the length, not ciphertext.
                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Receive state is reset after GetKey, which uses the same buffer and counters for
                // the key reply; the command's reply therefore starts at offset 0, and iFlag 0
                // means nothing has been received yet.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode opens a new TCP connection for this command and closes it in the
                // finally block, so no connection outlives the call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    // this.ip must be a literal IPv4 address: IPAddress.Parse throws
                    // FormatException on a host name, and the socket below is created for
                    // InterNetwork (IPv4), so an IPv6 address cannot be reached with it. Either
                    // failure ends in the catch as 'TRANS ERROR'.
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    // The timeouts are set only after Connect succeeds: a send gives up after 6000
                    // ms, and each Receive inside ReceiveAll after 120000 ms (two minutes) of
                    // silence, throwing a SocketException that reaches the outer catch.
                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // Encoding.ASCII turns any non-ASCII character into '?', so the ciphertext
                        // must be plain ASCII for the character count in the header to equal the
                        // number of bytes sent.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // With 0, ReceiveAll takes the total length from the reply's own
                        // four-digit header and reads until header plus body have arrived; a
                        // single received byte is enough to set iFlag, so a partial reply from a
                        // peer that closed early also counts.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        // Shutdown is only valid on a connected socket, so after a failed Connect
                        // the code goes straight to Close; Close runs on every path out of the
                        // try.
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag stays 0 only when ReceiveAll returned 0 bytes, which happens when the
                    // terminal closed without answering; a receive timeout throws instead and
                    // becomes 'TRANS ERROR'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "TRANS TIMEOUT";
                    }
                    else
                    {
                        // Bytes 0-3 are the length header and are skipped. With one to three bytes
                        // received, the count m_RecvOffset - 4 is negative, GetString throws and
                        // the call ends as 'TRANS ERROR'. Decoding uses Encoding.Default while
                        // requests are encoded as ASCII; for ASCII text both agree.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        // Decryption uses the session key that GetKey just stored; trailing
                        // backspace characters (0x08) are removed from the decrypted text before
                        // it is cut and parsed.
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // Substring(33) drops a fixed 33-character prefix without checking it, and
                        // a shorter text throws. The deserialized object replaces result entirely,
                        // so on success STATUS and RESP come from the terminal's JSON and nothing
                        // the caller put in result survives.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: these builders act as character buffers for the native calls;
                    // the header builder has room for the four digits, and the body builder's
                    // 10240-character capacity bounds the body the native reader may write.
                    strHeader = new StringBuilder(5);
                    strBuffer = new StringBuilder(10 * 1024);

                    // The request builder holds the whole framed text, header included, and
                    // send.Length characters of it are written.
                    strTrans = new StringBuilder(send);
                    // Any nonzero SendBuf result is a failed send; the 5 passed with it is the
                    // native layer's timeout argument.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header read waits the configured iRecvTimeout and must return exactly 4
                    // characters; the body read below uses a fixed 5.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A header of '0088' yields 88. On a header that is not an integer, such as
                    // '00A8', TryParse returns false and length stays 0, so no reply body is read
                    // as such.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // Unlike the socket buffer, this body excludes the header, so it is used from
                    // index 0 below; a body longer than the builder's 10240 characters cannot be
                    // received in full.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    // The body is logged before decryption, exactly as read from the port.
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Same decryption, backspace trimming and 33-character cut as the socket
                    // branch; success replaces result entirely.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Any exception from framing, sending, decrypting, cutting or deserializing lands
                // here. Only STATUS is set, so RESP keeps whatever the caller passed or an earlier
                // step wrote.
                _log.Error("SALE错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                // In this method the catch closes the port only in serial mode; the success path
                // above calls CloseSerial in either mode.
                if (this.type == 2)
                {
                    CloseSerial();
                }
            }
        }

        /// <summary>
        /// 串口响应
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serialDataReceivedEventArgs"></param>
        private void MSerialPortOnDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            while (m_SerialPort.BytesToRead != 0)
            {
                int bytes = m_SerialPort.BytesToRead;

                m_SerialPort.Read(m_ReceiveBuffer, m_RecvOffset, bytes);
                m_RecvOffset += bytes;

                if (m_RecvOffset > 4)
                {
                    string strLen = Encoding.Default.GetString(m_ReceiveBuffer, 0, 4);

                    _log.Info(strLen);

                    if (IsNumber(strLen))
                    {
                        if (m_RecvOffset >= int.Parse(strLen) + 4)
                        {
                            _log.Info("报文长度 " + m_RecvOffset + ", 内容:" + Encoding.Default.GetString(m_ReceiveBuffer, 0, m_RecvOffset));
                            //接收完成
                            iFlag = 1;
                            return;
                        }
                    }
                }
                Thread.Sleep(100);
            }

            //接收完成
            _log.Info("报文长度 " + m_RecvOffset + ", 内容:" + Encoding.Default.GetString(m_ReceiveBuffer, 0, m_RecvOffset));
            iFlag = 1;
        }

        /// <summary>
        /// socket接收：应答可能分几段到达，收齐iLen个字节（iLen为0时按报文前4位长度）或对方关闭为止
        /// </summary>
        /// <param name="clientSocket"></param>
        /// <param name="iLen">应答长度</param>
        /// <returns>收到的字节数</returns>
        private int ReceiveAll(Socket clientSocket, int iLen)
        {
            int offset = 0;
            int ret;
            do
            {
                ret = clientSocket.Receive(m_ReceiveBuffer, offset, m_ReceiveBuffer.Length - offset, 0);
                offset += ret;
                if (iLen == 0 && offset >= 4)
                {
                    iLen = int.Parse(Encoding.ASCII.GetString(m_ReceiveBuffer, 0, 4)) + 4;
                }
            } while (ret > 0 && (iLen == 0 || offset < iLen));
            return offset;
        }

        /// <summary>
        /// VOID交易指令
        /// </summary>
        /// <param name="payment_type">支付类型</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="trace">交易流水号</param>
        /// <param name="result">返回值</param>
        public void Void(string payment_type, string ecr_ref, string trace, ref ECR_RESPONSE result)
        {
            // Same sequence as Sale: reload config, check SN, open the port for type 2, fetch the
            // key, frame, send, receive and decode. The differences are noted below.
            LoadConfig();
            // An empty serial number returns RESP '99' with 'SN NO CONFIGURATE' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port here; a failed open sets STATUS 'COM ERROR' and returns
            // without setting RESP.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Every return inside this try closes the port first; exceptions end in the catch as
            // 'TRANS ERROR'.
            try
            {
                //Format the request
                string sendraw = string.Format("{{\"TRACE\":\"{0}\",\"ECRREF\":\"{1}\",\"CMD\":\"VOID\",\"TYPE\":\"{2}\"}}", trace, ecr_ref,payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // The request text is built before GetKey here, which has no effect on it since it
                // uses only the arguments; -2 from GetKey maps to RESP 'T6'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }

                // Example: trace '000123', ecr_ref 'A1' and payment_type 'X' give
                // {"TRACE":"000123","ECRREF":"A1","CMD":"VOID","TYPE":"X"}. No culture is passed
                // because the request has no numbers. The digest covers this JSON only.
                string MD5String = Tool.GetMD5(sendraw);
                // Same '@' plus digest plus JSON layout as every encrypted request.
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // The length is counted on the ciphertext and padded to four digits, so the
                // terminal reads the first four characters and then exactly that many more.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters are reset after GetKey and before the send, so the reply is read from
                // the start of the cleared buffer.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode uses a connection made for this call only and always closed in the
                // finally block.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // The framed request goes out in one Send call with the 6000 ms send
                        // timeout set just above.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag; zero bytes means the peer closed without
                        // answering.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    if (iFlag == 0)
                    {
                        // In this method an empty socket reply sets 'COM TRANS TIMEOUT', where
                        // Sale sets 'TRANS TIMEOUT' for the same case; callers comparing STATUS
                        // need both.
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The four-byte header is skipped; fewer than four received bytes make the
                        // count negative and GetString throws.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The 33-character cut and deserialization replace result entirely on
                        // success.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode mirrors Sale: one framed write, then a four-character header
                    // read, then a body read of exactly the parsed length.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // Any nonzero SendBuf result ends the call with 'COM TRANS SEND TIMEOUT' after
                    // closing the port.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // Exactly 4 header characters must arrive within iRecvTimeout; anything else
                    // ends with 'COM TRANS RECV HEAD TIMEOUT'.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // '0088' gives 88; a non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body read must return exactly length characters within the fixed timeout
                    // argument 5; a short read ends with 'COM TRANS RECV CONTENT TIMEOUT'.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //resgain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // The decrypted body is cut at 33 characters and deserialized into result,
                    // replacing it.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot

                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // The exception is logged and printed to the console; unlike Sale, the port is
                // closed here in both modes.
                _log.Error("Void错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// Settlement交易指令
        /// </summary>
        /// <param name="payment_type">支付类型</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="result">返回值</param>
        public void Settlement(string payment_type, string ecr_ref, ref ECR_SUMMARY result)
        {
            // Same sequence as Sale, but the result type is ECR_SUMMARY and no failure path here
            // sets RESP; STATUS alone carries the error text.
            LoadConfig();
            // An empty serial number sets only STATUS 'SN NO CONFIGURATE' and returns before any
            // I/O.
            if (SN.Equals(""))
            {
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port; a failed open sets 'COM ERROR'.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first; exceptions end as 'TRANS ERROR'.
            try
            {
                // Both inputs are logged, although ecr_ref is not placed in the request built
                // below.
                _log.Info("payment_type=" + payment_type);
                _log.Info("ecr_ref=" + ecr_ref);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 from GetKey sets 'SN ERROR', any other nonzero result 'COM TEST TIMEOUT';
                // both close the port and return.
                if (keyResult == -2)
                {                   
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {                   
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request
                string sendraw = string.Format("{{\"CMD\":\"SETTLEMENT\",\"TYPE\":\"{0}\"}}", payment_type);

                // Example: payment_type 'X' gives {"CMD":"SETTLEMENT","TYPE":"X"}. The digest
                // covers this JSON, and '@' plus digest is prefixed as in every command.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Ciphertext length padded to four digits, followed by the ciphertext; both come
                // from separate calls to EncryStr3DES on the same input.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange so the settlement reply is read from
                // offset 0.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call, closed in the finally block.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the whole framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // ReceiveAll with 0 reads until the header's length plus 4 bytes are in or
                        // the peer closes; any byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 means the peer closed without sending anything.
                    if (iFlag == 0)
                    {
                        // This method reports that case as 'COM TRANS TIMEOUT'.
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped; fewer than four bytes make GetString throw.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The reply is deserialized as ECR_SUMMARY after the 33-character cut,
                        // replacing result entirely.
                        result = JsonHelper.DeserializeJsonToObject<ECR_SUMMARY>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, four-character header read, then a body read of
                    // the parsed length.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters within iRecvTimeout.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body read must return exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Same decryption and cut as the socket branch, deserialized as ECR_SUMMARY.
                    result = JsonHelper.DeserializeJsonToObject<ECR_SUMMARY>(dec.Substring(33));
                }
                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed in both modes.
                _log.Error("Settlement 错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 获取密钥
        /// </summary>
        /// <param name="iTimeout">超时时间</param>
        /// <returns></returns>
        // 0 成功
        // -1 IO异常
        // -2 SN校验失败
        public int GetKey(int iTimeout)
        {
            // Return codes: 0 stores a new session key in key, -1 means the exchange did not
            // complete, -2 means the terminal rejected the serial number, and -98 means an
            // exception was caught. Every command method calls this right after opening the port
            // and before building its own request.
            try
            {
                // With SN 'S1' the request is {"CMD":"GETKEY","TYPE":<fixed value>, "SN":"S1"};
                // unlike command requests it carries no '@' or digest and is not encrypted.
                string sendraw = string.Format("{{\"CMD\":\"GETKEY\",\"TYPE\":\"ICBCPAY\", \"SN\":\"{0}\"}}", SN);
                // The header counts characters of the plain JSON: a 60-character request is sent
                // as '0060' followed by the request.
                string send = String.Format("{0:D4}{1}", sendraw.Length, sendraw);

                // The request is logged in full; it contains only the serial number and fixed
                // fields.
                _log.Info("写入数据为" + send);

                //clean env
                iFlag = 0;
                // Only the counters are reset here, not the buffer; the command methods clear the
                // buffer themselves after this method returns.
                m_RecvOffset = 0;
                iCount = 0;

                // iTimeout is used only in the serial branch; the socket branch uses the fixed
                // 6000 ms send and 120000 ms receive timeouts.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    // The key exchange needs a literal IPv4 address; a parse or connect failure
                    // throws into the catch and returns -98.
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    // The finally below shuts down and closes the socket on every path, including
                    // a failed Connect.
                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // The request is sent as ASCII.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 90);
                        // ReceiveAll is given 90, so it stops after 90 bytes or when the peer
                        // closes; the four-digit header logic is skipped and the key reply is read
                        // as fixed-length text with no header.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 means zero bytes came back before the peer closed.
                    if (iFlag == 0)
                    {
                        // Callers report -1 as RESP 'T5' 'COM TEST TIMEOUT'.
                        return -1;
                    }

                    // Decoded from offset 0 over every received byte, because this reply carries
                    // no length header.
                    string received = Encoding.Default.GetString(m_ReceiveBuffer, 0, m_RecvOffset);
                    _log.Info("接收数据为" + received);
                    // JObject.Parse throws on incomplete or invalid JSON, for instance when the
                    // peer closed after fewer than 90 bytes, and the catch turns that into -98.
                    JObject result = JObject.Parse(received);
                    // Only a STATUS of exactly 'REJECT' means the serial number was refused and
                    // yields -2; a missing or different STATUS goes on to read KEY.
                    if(result["STATUS"] != null && result["STATUS"].ToString().Equals("REJECT"))
                    {
                        _log.Error("SN验证失败");
                        return -2;
                    }
                    // A missing KEY makes the indexer return null and ToString throw, giving -98.
                    string encryptedKey = result["KEY"].ToString();
                    // The key text is decrypted with the transport key from the config, not with a
                    // session key, and trailing backspace characters are removed.
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(encryptedKey, tekkey).TrimEnd('\b');
                    // The decrypted value is read as hex pairs, so '4142' becomes the session key
                    // 'AB'. key is replaced only on success; after -1, -2 or -98 it keeps its
                    // previous value, but every caller stops on a nonzero result.
                    key = ConvertHexToString(dec);
                    _log.Debug("当前密钥已更新");
                    return 0;
                }
                else//COM串口方式
                {
                    // Serial branch: the request builder holds the framed text, and the reply
                    // builder has room for 3072 characters although exactly 90 are read.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(3 * 1024);

                    // A nonzero SendBuf result returns -1 without closing the port here; the
                    // caller closes it.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送报文失败");
                        return -1;
                    }

                    // Exactly 90 characters must arrive within iTimeout, which every caller in
                    // this class passes as 10; any other count returns -1, so the key reply has a
                    // fixed length on both transports.
                    ret = RecvBuf(strBuffer, 90, iTimeout);
                    if (ret != 90)
                    {
                        _log.Error(string.Format("接收报文失败 返回[{0}]", ret));
                        return -1;
                    }

                    // Only the first 90 characters are parsed, with no header to skip.
                    string received = strBuffer.ToString(0, 90);
                    _log.Info("接收数据为" + received);
                    // Invalid JSON throws into the catch, giving -98.
                    JObject result = JObject.Parse(received);
                    if (result["STATUS"] != null && result["STATUS"].ToString().Equals("REJECT"))
                    {
                        _log.Error("SN验证失败");
                        return -2;
                    }
                    // A missing KEY throws, giving -98.
                    string encryptedKey = result["KEY"].ToString();
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(encryptedKey, tekkey).TrimEnd('\b');
                    // Same hex conversion as the socket branch; success replaces key.
                    key = ConvertHexToString(dec);
                    _log.Debug("当前密钥已更新");
                    return 0;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, such as a bad IP, connect failure, receive timeout, invalid JSON,
                // missing KEY or bad hex, is logged and the serial port closed here; the caller
                // reports the nonzero result as T5 and closes the port again.
                _log.Error(ex);
                CloseSerial();
                // -98 is distinct from -1 only in this method; callers handle both the same way.
                return -98;
            }
         }

        /// <summary>
        /// Static, so this flag, the stored exception and the event below are shared by every
        /// instance in the process; CallBackMethod is the only code shown that writes them.
        /// </summary>
        private static bool IsConnectionSuccessful = false;
         /// <summary>
         /// Holds the exception from a failed EndConnect; it is not cleared when a later connect
         /// succeeds.
         /// </summary>
         private static Exception socketexception;
        /// <summary>
        /// A ManualResetEvent created unsignaled; once Set it stays signaled until something calls
        /// Reset.
        /// </summary>
        private static ManualResetEvent TimeoutObject = new ManualResetEvent(false);
        /// <summary>
        /// Completion callback for an asynchronous connect whose state object is the Socket.
        /// EndConnect either completes the connection, setting the flag to true, or throws, storing
        /// the exception. The finally block signals TimeoutObject in both cases, so any thread
        /// waiting on it wakes whether or not the connect succeeded.
        /// </summary>
        private static void CallBackMethod(IAsyncResult asyncresult)
        {
            try
            {
                // Cleared first so that a true left by an earlier connect cannot remain after this
                // one fails.
                IsConnectionSuccessful = false;
                Socket socket = asyncresult.AsyncState as Socket;

                // A state object that is not a Socket skips EndConnect, leaving the flag false and
                // no new exception stored, but the event is still signaled.
                if (socket != null)
                {
                    socket.EndConnect(asyncresult);
                    IsConnectionSuccessful = true;
                }
            }
            catch (Exception ex)
            {
                IsConnectionSuccessful = false;
                socketexception = ex;
            }
            finally
            {
                TimeoutObject.Set();
            }
        }

        /// <summary>
        /// 查询交易
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="trace">交易流水号</param>
        /// <param name="result">返回值</param>
        public void Retrieval(string payment_type, string ecr_ref, string trace, ref ECR_RESPONSE result)
        {
            // Queries a transaction by trace and ecr_ref and follows the same sequence as Void: SN
            // check, port open for type 2, key exchange, framed encrypted request and a
            // length-prefixed reply decoded into result.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port; a failed open sets 'COM ERROR' without RESP.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first; exceptions end as 'TRANS ERROR'.
            try
            {
                //Format the request
                string sendraw = string.Format("{{\"TRACE\":\"{0}\",\"ECRREF\":\"{1}\",\"CMD\":\"RETRIEVAL\",\"TYPE\":\"{2}\"}}", trace, ecr_ref, payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6' 'SN ERROR'; other nonzero codes map to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }

                // Example: trace '000123', ecr_ref 'A1', payment_type 'X' give
                // {"TRACE":"000123","ECRREF":"A1","CMD":"RETRIEVAL","TYPE":"X"}; the digest and
                // the '@' prefix follow as in every command.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length followed by the ciphertext, both from EncryStr3DES
                // with the key just fetched.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange, before this command's reply is read.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;


                // Socket mode: one connection per call, closed in the finally block.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request under the 6000 ms send timeout.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // ReceiveAll with 0 reads by the reply's own length header; any byte sets
                        // iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {     //关闭socket
                        // Shutdown only when connected; Close on every path.
                        if (clientSocket != null)
                        {
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 means the peer closed without replying.
                    if (iFlag == 0)
                    {
                        // Reported here as 'COM TRANS TIMEOUT'.
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        //regain result
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        // The header bytes were skipped when decoding; fewer than four received
                        // bytes throw before this line.
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The 33-character cut and deserialization replace result entirely.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, four-character header, then a body of the
                    // parsed length.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // Exactly 4 header characters within iRecvTimeout, otherwise 'COM TRANS RECV
                    // HEAD TIMEOUT'.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // '0088' gives 88; a non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body read must return exactly length characters, otherwise 'COM TRANS
                    // RECV CONTENT TIMEOUT'.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, trimmed of backspaces, cut at 33 characters and deserialized into
                    // result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }

                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed in both modes.
                _log.Error("Retrieval错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 补发上次交易
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="result">返回值</param>
        public void Saleadvice(string payment_type, ref ECR_RESPONSE result)
        {
            // Sends a command that carries only the payment type, with no amount or reference,
            // using the same sequence as the other commands.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port; a failed open sets 'COM ERROR'.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first; exceptions end as 'TRANS ERROR'.
            try
            {
                //Format the request
                string sendraw = string.Format("{{\"CMD\":\"SALEADVICE\",\"TYPE\":\"{0}\"}}", payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', any other nonzero code to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }

                // Example: payment_type 'X' gives {"CMD":"SALEADVICE","TYPE":"X"}, digested and
                // prefixed with '@' like every command.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call, always closed in the finally block.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // Header skipped; fewer than four bytes make GetString throw.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The 33-character cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, four-character header, body of the parsed
                    // length.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // Header must be exactly 4 characters within iRecvTimeout.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // Body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Same decode as the socket branch into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("Saleadvice错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 签到
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="result">返回值</param>
        public void Logon(string payment_type, ref ECR_RESPONSE result)
        {
            // Sends a command carrying only the payment type. As with every command, GetKey runs
            // first, so this request is itself encrypted with the session key fetched just before
            // it.
            LoadConfig();
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口
                
                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
                else
                {
                    // Only this method logs a successful open, and it does so at Error level, so
                    // it appears wherever errors are logged.
                    _log.Error(String.Format("打开串口号[{0} - {1}]成功", this.COMName, this.bps));
                }
            }

            // Returns inside this try close the port first; exceptions end as 'TRANS ERROR'.
            try
            {
                //Format the request
                string sendraw = string.Format("{{\"CMD\":\"LOGON\",\"TYPE\":\"{0}\"}}", payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', other nonzero codes to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }

                // Example: payment_type 'X' gives {"CMD":"LOGON","TYPE":"X"}.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        // Shutdown only when connected; Close always.
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The four-byte header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The 33-character cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, then body of the parsed length.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters within iRecvTimeout.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, trimmed, cut and deserialized into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot

                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("LOGON错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 汇总
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="result">返回值</param>
        public void Total(string payment_type, ref ECR_SUMMARY result)
        {
            // Returns its answer as ECR_SUMMARY; like Settlement, no failure path here sets RESP.
            LoadConfig();
            // An empty serial number sets STATUS 'SN NO CONFIGURATE' and returns before any I/O.
            if (SN.Equals(""))
            {
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port; a failed open sets 'COM ERROR'.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first.
            try
            {
                // Only the payment type is logged; it is the only input.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 sets 'SN ERROR', other nonzero codes 'COM TEST TIMEOUT'.
                if (keyResult == -2)
                {                   
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {                   
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request
                string sendraw = string.Format("{{\"CMD\":\"TOTAL\",\"TYPE\":\"{0}\"}}", payment_type);

                // Example: payment_type 'X' gives {"CMD":"TOTAL","TYPE":"X"}.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped; fewer than four bytes throw.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // Deserialized as ECR_SUMMARY after the 33-character cut, replacing
                        // result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_SUMMARY>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Deserialized as ECR_SUMMARY, replacing result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_SUMMARY>(dec.Substring(33));
                }
                //clear prot

                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("TOTAL 错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 查询汇总
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="result">返回值</param>
        public void Summary(string payment_type, string cardType, ref ECR_SUMMARY result)
        {
            // Like Total but with an optional summary type; the result is ECR_SUMMARY and RESP is
            // never set on failure.
            LoadConfig();
            // An empty serial number returns before any I/O.
            if (SN.Equals(""))
            {
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first; exceptions end as 'TRANS ERROR'.
            try
            {
                // cardType is not logged.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 sets 'SN ERROR', other nonzero codes 'COM TEST TIMEOUT'.
                if (keyResult == -2)
                {                   
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {                   
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request

                string sendraw = "";

                // An empty cardType omits SUMMARYTYPE: payment_type 'X' gives
                // {"CMD":"SUMMARY","TYPE":"X"}. A null cardType throws NullReferenceException
                // here, which the catch reports as 'TRANS ERROR'.
                if (cardType.Equals(""))
                {
                    sendraw = string.Format("{{\"CMD\":\"SUMMARY\",\"TYPE\":\"{0}\"}}", payment_type);
                }
                else
                {
                    // With cardType 'C' the request becomes
                    // {"CMD":"SUMMARY","TYPE":"X","SUMMARYTYPE":"C"}.
                    sendraw = string.Format("{{\"CMD\":\"SUMMARY\",\"TYPE\":\"{0}\",\"SUMMARYTYPE\":\"{1}\"}}", payment_type,cardType);
                }

                // The digest covers whichever of the two shapes was built.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // Deserialized as ECR_SUMMARY, replacing result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_SUMMARY>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters within iRecvTimeout.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Deserialized as ECR_SUMMARY.
                    result = JsonHelper.DeserializeJsonToObject<ECR_SUMMARY>(dec.Substring(33));
                }
                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("Summary 错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 密钥转换
        /// </summary>
        /// <param name="HexValue"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        public string ConvertHexToString(string HexValue, string separator = null)
        {
            // The separator is removed only when one is given: ('41-42', '-') becomes '4142'; with
            // no separator the text is used as is.
            HexValue = string.IsNullOrEmpty(separator) ? HexValue : HexValue.Replace(separator, string.Empty);

            // The result is built one character per hex pair.
            StringBuilder StrValue = new StringBuilder();

            // Each pass consumes two hex digits: '4142' gives 'A' then 'B', so 'AB'; '00' gives a
            // NUL character. An empty input returns an empty string.
            while (HexValue.Length > 0)
            {
                // A pair that is not hex makes Convert.ToUInt32 throw FormatException; with an
                // odd-length input the last pass has one digit left and Substring(0, 2) throws.
                // Inside GetKey either becomes -98. Two hex digits can only give codes 0-255.
                StrValue.Append(Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString());
                // Drops the two digits just converted; each pass builds a new shorter string.
                HexValue = HexValue.Substring(2);
            }
            // In GetKey this text becomes the session key used by EncryStr3DES and DecryStr3DES.
            return StrValue.ToString();
        }

        /// <summary>
        /// 预授权指令
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="amount">金额</param>
        /// <param name="result">返回值</param>
        public void PreAuth(string payment_type, string ecr_ref, Double amount, ref ECR_RESPONSE result)
        {
            // Pre-authorization for an amount; same sequence as Sale without a tip.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port; a failed open sets 'COM ERROR'.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first; exceptions end as 'TRANS ERROR'.
            try
            {
                // Only the payment type is logged; amount and ecr_ref appear in the plaintext log
                // line below.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', other nonzero codes to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request
                string sendraw = string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"PREAUTH\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\"}}", payment_type, amount, ecr_ref);

                // Example: payment_type 'X', amount 50, ecr_ref 'A1' give
                // {"CMD":"PREAUTH","TYPE":"X","AMT":50,"ECRREF":"A1"}; a whole amount prints
                // without decimals, and InvariantCulture keeps '.' for fractional amounts.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, cut and deserialized into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot

                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("PreAuth错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 预授权撤销指令
        /// </summary>
        /// <param name="payment_type">交易类型</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="amount">交易金额</param>
        /// <param name="authcode">授权号</param>
        /// <param name="olddate">交易日期，月月日日</param>
        /// <param name="result"></param>
        public void PreAuthVoid(string payment_type, string ecr_ref, Double amount, string authcode, string olddate, ref ECR_RESPONSE result)
        {
            // Cancels a pre-authorization identified by its authorization code and date; same
            // sequence as PreAuth.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first.
            try
            {
                // Only the payment type is logged here.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', other nonzero codes to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request
                string sendraw =
                     string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"PREAUTHVOID\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\",\"OLDAUTHCODE\":\"{3}\",\"OLDDATE\":\"{4}\"}}", payment_type, amount, ecr_ref, authcode, olddate);

                // The request carries TYPE, AMT, ECRREF, OLDAUTHCODE and OLDDATE; amount 50 and
                // authcode 'AC1' appear as "AMT":50 and "OLDAUTHCODE":"AC1". olddate is inserted
                // exactly as given, so it must already be in the four-character month-day form
                // from the parameter doc.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, cut and deserialized into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("PreAuthVoid 错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 预授权完成指令
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="amount">金额</param>
        /// <param name="authcode">授权号</param>
        /// <param name="olddate">预授权交易日期</param>
        /// <param name="Pan">卡号</param>
        /// <param name="expr">卡有效期</param>
        /// <param name="result">返回值</param>
        public void PreAuthComple(string payment_type, string ecr_ref, Double amount, string authcode, string olddate, string Pan, string expr, ref ECR_RESPONSE result)
        {
            // Completes a pre-authorization; card number and expiry are optional and are added to
            // the request only when non-empty.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first; exceptions end as 'TRANS ERROR'.
            try
            {
                // Only the payment type is logged here; card data never reaches this line.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', other nonzero codes to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request
                string sendraw = "";

                // Four request shapes from two optional fields: PAN is added when Pan is non-empty
                // and EXPR when expr is non-empty. A null Pan or expr throws
                // NullReferenceException at its Equals call and ends as 'TRANS ERROR'.
                if (Pan.Equals(""))
                {
                    // Pan empty: with expr also empty the request stops at OLDDATE, otherwise
                    // "EXPR" is appended after it.
                    if (expr.Equals(""))
                    {
                        sendraw = string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"PREAUTHCOMPLE\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\",\"OLDAUTHCODE\":\"{3}\",\"OLDDATE\":\"{4}\"}}", payment_type, amount, ecr_ref, authcode, olddate);
                    }
                    else
                    {
                        sendraw = string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"PREAUTHCOMPLE\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\",\"OLDAUTHCODE\":\"{3}\",\"OLDDATE\":\"{4}\",\"EXPR\":\"{5}\"}}", payment_type, amount, ecr_ref, authcode, olddate,expr);
                    }
                }
                else 
                {
                    // Pan given: "PAN" follows OLDDATE, and "EXPR" follows PAN when expr is
                    // non-empty.
                    if(expr.Equals(""))
                    {
                        sendraw = string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"PREAUTHCOMPLE\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\",\"OLDAUTHCODE\":\"{3}\",\"OLDDATE\":\"{4}\",\"PAN\":\"{5}\"}}", payment_type, amount, ecr_ref, authcode, olddate, Pan);
                    }
                    else
                    {
                        sendraw = string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"PREAUTHCOMPLE\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\",\"OLDAUTHCODE\":\"{3}\",\"OLDDATE\":\"{4}\",\"PAN\":\"{5}\",\"EXPR\":\"{6}\"}}", payment_type, amount, ecr_ref, authcode, olddate, Pan,expr);
                    }
                }

                // The digest covers whichever shape was built, card fields included.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                // Before logging, the regex replaces the values of PAN and EXPR with '****':
                // "PAN":"1234" is logged as "PAN":"****". The string that is encrypted and sent
                // keeps the real values.
                _log.Info("写入数据(加密前)为" + Regex.Replace(send, "\"(PAN|EXPR)\":\"[^\"]*\"", "\"$1\":\"****\"")); //卡号、有效期不写入日志

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, cut and deserialized into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot

                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("PreAuthComple 错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 离线指令
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="amount">金额</param>
        /// <param name="authcode">授权号</param>
        /// <param name="result">返回值</param>
        public void Offline(string payment_type, string ecr_ref, Double amount, string authcode, ref ECR_RESPONSE result)
        {
            // Sends an amount together with an authorization code; same sequence as PreAuth.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first.
            try
            {
                // Only the payment type is logged here.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', other nonzero codes to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request
                string sendraw = string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"OFFILE\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\",\"AUTHCODE\":\"{3}\"}}", payment_type, amount, ecr_ref, authcode);

                // The CMD value is the literal 'OFFILE', and the code travels as AUTHCODE rather
                // than OLDAUTHCODE; amount 50, ecr_ref 'A1', authcode 'AC1' give
                // {"CMD":"OFFILE","TYPE":"X","AMT":50,"ECRREF":"A1","AUTHCODE":"AC1"}.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, cut and deserialized into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("Offline 错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 小费指令
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="amount">金额</param>
        /// <param name="trace">交易流水号</param>
        /// <param name="result">返回值</param>
        public void Tips(string payment_type, string ecr_ref, Double amount, string trace, ref ECR_RESPONSE result)
        {
            // Sends a tip for an earlier transaction identified by trace; the amount is optional.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first.
            try
            {
                // Only the payment type is logged here.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', other nonzero codes to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request

                string sendraw = "";

                // An amount equal to 0 (including -0) omits AMT: trace 'T1', ecr_ref 'A1' give
                // {"CMD":"TIPS","TYPE":"X","ECRREF":"A1","TRACE":"T1"}. The placeholders are
                // numbered out of text order, {2} being ecr_ref and {1} trace, so reordering the
                // arguments would swap the two fields.
                if (amount.Equals(0d))
                {
                    sendraw =
                        string.Format("{{\"CMD\":\"TIPS\",\"TYPE\":\"{0}\",\"ECRREF\":\"{2}\",\"TRACE\":\"{1}\"}}", payment_type, trace, ecr_ref);
                }
                else
                {
                    // Any nonzero amount adds AMT from placeholder {3}: amount 5 gives "AMT":5
                    // after TYPE, with InvariantCulture keeping '.' in fractional amounts.
                    sendraw =
                        string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"TIPS\",\"TYPE\":\"{0}\",\"AMT\":{3},\"ECRREF\":\"{2}\",\"TRACE\":\"{1}\"}}", payment_type, trace, ecr_ref, amount);
                }

                // The digest covers whichever shape was built.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, cut and deserialized into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }

                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("Tips 错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 分期指令
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="amount">金额</param>
        /// <param name="InstallNo">期数</param>
        /// <param name="result">返回值</param>
        public void InstallmentSale(string payment_type, string ecr_ref, Double amount, string InstallNo, ref ECR_RESPONSE result)
        {
            // Sale with an optional installment count; same sequence as PreAuth.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first.
            try
            {
                // Only the payment type is logged here.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', other nonzero codes to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request
                string sendraw="";
                // A non-empty InstallNo is sent as a string: '6' adds "INSTALLMENTNO":"6" after
                // ECRREF. A null InstallNo throws on Length and ends as 'TRANS ERROR'.
                if (InstallNo.Length != 0)
                {
                    sendraw =
                        string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"INSTALLMENTSALE\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\",\"INSTALLMENTNO\":\"{3}\"}}", payment_type, amount, ecr_ref,InstallNo);
                }
                else
                {
                    // Length 0 sends only TYPE, AMT and ECRREF, so the terminal receives no count.
                    sendraw =
                        string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"INSTALLMENTSALE\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\"}}", payment_type, amount, ecr_ref);
                }

                // The digest covers whichever shape was built.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, cut and deserialized into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged, printed, 'TRANS ERROR' set and the port closed.
                _log.Error("InstallmentSale 错误", ex);
                System.Console.WriteLine(ex);
                result.STATUS = "TRANS ERROR";
                CloseSerial();
            }
        }

        /// <summary>
        /// 积分指令
        /// </summary>
        /// <param name="payment_type">交易类别</param>
        /// <param name="ecr_ref">ECR交易流水号</param>
        /// <param name="amount">金额</param>
        /// <param name="result">返回值</param>
        public void IntegralSale(string payment_type, string ecr_ref, Double amount, ref ECR_RESPONSE result)
        {
            // Sale paid with points, carrying an amount and reference; same sequence as PreAuth.
            LoadConfig();
            // An empty serial number returns RESP '99' before any I/O.
            if (SN.Equals(""))
            {
                result.RESP = "99";
                result.STATUS = "SN NO CONFIGURATE";
                return;
            }

            // Only type 2 opens the port.
            if (this.type == 2) //串口 
            {
                int openResult = OpenSerial(new StringBuilder(COMName), this.bps); // 打开串口

                if (openResult != 0)
                {
                    _log.Error(String.Format("打开串口号[{0} - {1}]失败", this.COMName, this.bps));
                    result.STATUS = "COM ERROR";
                    return;
                }
            }

            // Returns inside this try close the port first.
            try
            {
                // Only the payment type is logged here.
                _log.Info("payment_type=" + payment_type);

                //获取密钥
                int keyResult = GetKey(10);
                // -2 maps to RESP 'T6', other nonzero codes to 'T5'.
                if (keyResult == -2)
                {
                    result.RESP = "T6";
                    result.STATUS = "SN ERROR";
                    CloseSerial();
                    return;
                }
                else if (keyResult != 0)
                {
                    result.RESP = "T5";
                    result.STATUS = "COM TEST TIMEOUT";
                    CloseSerial();
                    return;
                }


                //Format the request
                string sendraw =
                                string.Format(CultureInfo.InvariantCulture, "{{\"CMD\":\"INTEGRALSALE\",\"TYPE\":\"{0}\",\"AMT\":{1},\"ECRREF\":\"{2}\"}}", payment_type, amount, ecr_ref);

                // Example: amount 50, ecr_ref 'A1' give
                // {"CMD":"INTEGRALSALE","TYPE":"X","AMT":50,"ECRREF":"A1"}, digested and prefixed
                // with '@'.
                string MD5String = Tool.GetMD5(sendraw);
                string send = "@" + MD5String + sendraw;
                _log.Info("写入数据(加密前)为" + send);

                // Four-digit ciphertext length plus ciphertext.
                send = String.Format("{0:D4}{1}", DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key).Length, DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.EncryStr3DES(send, key));

                _log.Info("写入数据(加密后)为" + send);

                //clean env
                Array.Clear(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                // Counters reset after the key exchange.
                iFlag = 0;
                m_RecvOffset = 0;
                iCount = 0;

                // Socket mode: one connection per call.
                if (this.type == 1) //socket方式
                {
                    // 创建IP地址和端口
                    IPAddress ipAddress = IPAddress.Parse(this.ip);
                    IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, this.port);

                    //采用Tcp方式
                    Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        //开始连接
                        clientSocket.Connect(remoteEndPoint);
                        //发送超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 6000);
                        //接收超时
                        clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 120000);

                        // 发送数据
                        byte[] msg = Encoding.ASCII.GetBytes(send);
                        // One Send of the framed request.
                        clientSocket.Send(msg);

                        // 接收数据
                        m_RecvOffset = ReceiveAll(clientSocket, 0);
                        // Any received byte sets iFlag.
                        if (m_RecvOffset > 0)
                        {
                            iFlag = 1;
                        }
                    }
                    finally
                    {
                        if (clientSocket != null)
                        {
                            //关闭创建的Socket连接
                            if (clientSocket.Connected)
                            {
                                clientSocket.Shutdown(SocketShutdown.Both);
                            }
                            clientSocket.Close();
                        }
                    }

                    // iFlag 0 is reported as 'COM TRANS TIMEOUT'.
                    if (iFlag == 0)
                    {
                        result.STATUS = "COM TRANS TIMEOUT";
                    }
                    else
                    {
                        // The header is skipped.
                        string received = Encoding.Default.GetString(m_ReceiveBuffer, 4, m_RecvOffset - 4);
                        _log.Info("接收数据(解密前)为" + received);
                        string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                        _log.Info("接收数据(解密后)为" + dec);
                        // The cut and deserialization replace result.
                        result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                    }
                }
                else //COM串口方式
                {
                    // Serial mode: framed request, header, body.
                    StringBuilder strTrans = new StringBuilder(send);
                    StringBuilder strHeader = new StringBuilder(5);
                    StringBuilder strBuffer = new StringBuilder(10 * 1024);

                    // A nonzero SendBuf result ends with 'COM TRANS SEND TIMEOUT'.
                    var ret = SendBuf(strTrans, send.Length, 5);
                    if (ret != 0)
                    {
                        _log.Error("发送串口数据失败");
                        result.STATUS = "COM TRANS SEND TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    // The header must be exactly 4 characters.
                    ret = RecvBuf(strHeader, 4, this.iRecvTimeout);
                    if (ret != 4)
                    {
                        _log.Error("接收串口数据头失败");
                        result.STATUS = "COM TRANS RECV HEAD TIMEOUT";
                        CloseSerial();
                        return;
                    }

                    int length = 0;
                    // A non-integer header leaves length at 0.
                    int.TryParse(strHeader.ToString(0, 4), out length);

                    _log.Info(string.Format("接收串口数据长度为{0} - {1}", strHeader.ToString(), length));

                    // The body must be exactly length characters.
                    ret = RecvBuf(strBuffer, length, 5);
                    if (ret != length)
                    {
                        _log.Error("接收串口数据内容失败");
                        result.STATUS = "COM TRANS RECV CONTENT TIMEOUT";
                        CloseSerial();
                        return;
                    }
                    //regain result
                    string received = strBuffer.ToString(0, length);
                    _log.Info("接收数据(解密前)为" + received);
                    string dec = DORTATIA.WMApp.Comm.Helper.Encrypt.DES3Helper.DecryStr3DES(received, key).TrimEnd('\b');
                    _log.Info("接收数据(解密后)为" + dec);
                    // Decrypted, cut and deserialized into result.
                    result = JsonHelper.DeserializeJsonToObject<ECR_RESPONSE>(dec.Substring(33));
                }
                //clear prot
                CloseSerial();
            }
            catch (System.Exception ex)
            {
                // Logged and printed to the console.
                _log.Error("IntegralSale 错误", ex);
                System.Console.WriteLine(ex);
                // Only STATUS is set; RESP keeps its earlier value.
                result.STATUS = "TRANS ERROR";
                // Closed in both modes, as in every command except Sale.
                CloseSerial();
            }
        }
    }
}
