/*
 * Runs one bank card transaction through the native APOSBankTrans export. Pay fixes the store
 * code, operator code and prior-transaction references to set widths, builds a COMMPayIn,
 * serializes it to JSON and passes it with a 1024-character output buffer. The JSON written back
 * is parsed as COMMPayOut. A zero return code copies card, bank and reference data into the
 * caller's COMMPosInfo; otherwise only Message is set. GetBankName turns the issuer code into a
 * display name, and IsNumber decides whether a code is kept or replaced.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Bank
{
    public class COMMPos
    {

        /// <summary>
        /// Native entry point: it takes the request JSON as an ANSI string and writes its reply
        /// into the StringBuilder, whose capacity bounds the reply; Pay treats a return value of 0
        /// as success.
        /// </summary>
        [DllImport("BlueComClient.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static private extern int APOSBankTrans(string input, System.Text.StringBuilder output);

        static bool ispaying = false;

        static public bool Pay(string storeCode, string operatorCode, ref COMMPosInfo oInfo)
        {
            bool rst = false;

            // The amount is converted to cents, with the sign dropped, and zero-padded to 12
            // digits: TradeMoney -12.34 becomes 1234, then "000000001234". Convert.ToInt32 rounds
            // .5 to even, and amounts of 21,474,836.48 or more overflow and throw here, before the
            // try block.
            String money = Convert.ToInt32(Math.Abs(oInfo.TradeMoney) * 100).ToString("000000000000");

            // Non-numeric codes, including empty ones, become eight '1' characters; numeric ones
            // are cut or right-padded with spaces to exactly 8, so "123" becomes "123     ".
            if (!IsNumber(storeCode))
                storeCode = new String('1', 8);
            else if (storeCode.Length > 8)
                storeCode = storeCode.Substring(0, 8);
            else if (storeCode.Length < 8)
                storeCode = storeCode + new String(' ', 8 - storeCode.Length);

            // Same 8-character rule as the store code.
            if (!IsNumber(operatorCode))
                operatorCode = new String('1', 8);
            else if (operatorCode.Length > 8)
                operatorCode = operatorCode.Substring(0, 8);
            else if (operatorCode.Length < 8)
                operatorCode = operatorCode + new String(' ', 8 - operatorCode.Length);


            // ReferenceCode is fixed to 12 characters and VoucherCode to 6, by trimming or padding
            // with spaces on the right; both must be non-null, because their Length is read
            // outside the try.
            var tmpOldTrace = oInfo.ReferenceCode;
            if (tmpOldTrace.Length > 12)
                tmpOldTrace = tmpOldTrace.Substring(0, 12);
            else if (tmpOldTrace.Length < 12)
                tmpOldTrace = tmpOldTrace + new String(' ', 12 - tmpOldTrace.Length);

            var tmpOldRefNo = oInfo.VoucherCode;
            if (tmpOldRefNo.Length > 6)
                tmpOldRefNo = tmpOldRefNo.Substring(0, 6);
            else if (tmpOldRefNo.Length < 6)
                tmpOldRefNo = tmpOldRefNo + new String(' ', 6 -tmpOldRefNo.Length);



            COMMPayIn payIn = new COMMPayIn();
            // The constant codes "01" and "04" are sent unchanged on every call; the caller's
            // PosType goes out as transId.
            payIn.type = "01";
            payIn.bankId = "04";
            payIn.transId = oInfo.PosType;
            payIn.amount = money;
            payIn.oldTrace = tmpOldTrace;
            payIn.oldRefNo = tmpOldRefNo;
            payIn.transDate = oInfo.TradeDate;//只有撤销参数才会使用到


            // JavaScriptSerializer writes public fields by name, so the COMMPayIn field names
            // become the JSON keys; the same instance later parses the reply.
            var aJson = new JavaScriptSerializer();
            string strPayIn = aJson.Serialize(payIn);
            string strPayOut = "";

            // Its 1024-character capacity sizes the buffer that the marshaller hands to the native
            // call.
            StringBuilder outParam = new StringBuilder(1024);

            try
            {
                Logger.WriteLine("调用交通银行支付接口，传入信息 " + strPayIn);



                int result = APOSBankTrans(strPayIn, outParam);

                strPayOut = outParam.ToString();

                Logger.WriteLine("接口返回信息: " + strPayOut);

                // The reply is parsed before result is checked, so malformed output throws into
                // the catch even when the return code is nonzero.
                var payOut = aJson.Deserialize<COMMPayOut>(strPayOut);

                // Only 0 counts as success; the bank's trace and refNo then replace the reference
                // values that were sent, and TradeDate becomes today's local date.
                if (result == 0)
                {
                    rst = true;

                    oInfo.Message = payOut.reason;
                    oInfo.BankName = GetBankName(payOut.cardIssue);
                    oInfo.CreditCode = payOut.cardNo;
                    oInfo.ReferenceCode = payOut.trace;
                    oInfo.VoucherCode = payOut.refNo;
                    oInfo.TradeDate = DateTime.Now.ToString("yyyyMMdd");
                    Logger.WriteLine("OutputDetail:交易凭证：" + oInfo.VoucherCode + "交易日期：" + oInfo.TradeDate + "交易参考号：" + oInfo.ReferenceCode);
                }
                else
                {
                    // Every nonzero code gives this fixed message; payOut.reason is ignored on
                    // this path.
                    oInfo.Message = "未知错误";
                }
            }
            catch (Exception ex)
            {
                // Failures in the native call or in JSON parsing end up here as Message, and rst
                // stays false.
                oInfo.Message = ex.Message;
            }


            return rst;
        }




        /// <summary>
        /// Encodes s as GB2312 bytes and decodes len bytes from startIndex with the system default
        /// code page, so the indexes count bytes, not characters.
        /// </summary>
        static private string GBKSubstring(string s, int startIndex, int len)
        {
            byte[] bytes = System.Text.Encoding.GetEncoding("GB2312").GetBytes(s.ToCharArray());
            return System.Text.Encoding.Default.GetString(bytes, startIndex, len);
        }

        /// <summary>
        /// Maps an issuer code to a bank name; unmatched or null codes give "UNKNOWN", and some
        /// names are shared by several codes, such as 0408 and 6408.
        /// </summary>
        static private string GetBankName(string bankCode)
        {
            var rstName = "";

            switch (bankCode)
            {
                case "0100":
                    rstName = "邮政储汇";
                    break;
                case "0102":
                    rstName = "工商银行";
                    break;
                case "0103":
                    rstName = "农业银行";
                    break;
                case "0104":
                    rstName = "中国银行";
                    break;
                case "0105":
                    rstName = "建设银行";
                    break;
                case "0301":
                    rstName = "交通银行";
                    break;
                case "0302":
                    rstName = "中信银行";
                    break;
                case "0303":
                    rstName = "光大银行";
                    break;
                case "0304":
                    rstName = "华夏银行";
                    break;
                case "0305":
                    rstName = "民生银行";
                    break;
                case "0306":
                    rstName = "广发银行";
                    break;
                case "0307":
                    rstName = "深发银行";
                    break;
                case "0308":
                    rstName = "招商银行";
                    break;
                case "0309":
                    rstName = "兴业银行";
                    break;
                case "0310":
                    rstName = "浦发银行";
                    break;
                case "0316":
                    rstName = "浙商银行";
                    break;
                case "0401":
                    rstName = "上海银行";
                    break;
                case "0402":
                    rstName = "农信社";
                    break;
                case "6501":
                    rstName = "农商行";
                    break;
                case "0403":
                    rstName = "北京银行";
                    break;
                case "0408":
                    rstName = "宁波银行";
                    break;
                case "6408":
                    rstName = "宁波银行";
                    break;
                case "0423":
                    rstName = "杭州商行";
                    break;
                case "0410":
                    rstName = "平安银行";
                    break;
                case "0424":
                    rstName = "南京银行";
                    break;
                case "0319":
                    rstName = "花旗银行";
                    break;
                case "0320":
                    rstName = "东亚银行";
                    break;
                case "0322":
                    rstName = "渣打银行";
                    break;
                case "0315":
                    rstName = "上海银行";
                    break;
                case "1401":
                    rstName = "农商行";
                    break;
                case "0VIS":
                    rstName = "VISA";
                    break;
                case "0MCC":
                    rstName = "MASTER";
                    break;
                case "0MAE":
                    rstName = "MAESTRO";
                    break;
                default:
                    rstName = "UNKNOWN";
                    break;
            }

            return rstName;
        }

        /// <summary>
        /// True only when Convert.ToInt32 parses the value, so letters or digit strings above
        /// Int32.MaxValue fail, while signed values like "-5", surrounding whitespace and null
        /// (which converts to 0) pass.
        /// </summary>
        static private bool IsNumber(string strValue)
        {
            bool isNum = false;
            try
            {
                Convert.ToInt32(strValue);
                isNum = true;
            }
            catch
            { }

            return isNum;
        }
    }
}
