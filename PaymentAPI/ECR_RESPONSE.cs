/*
 * Holds a response record as plain public string fields with no methods, so every value, amounts
 * and dates included, stays text that the reading code must parse itself. ComVisible, the ProgId
 * and the AutoDual class interface let COM clients create the class by that name. Those clients
 * can read and write each public field through both early-bound and late-bound calls.
 */
using System.Runtime.InteropServices;

namespace PaymentAPI
{
    [ComVisible(true)]
    [ProgId("EFT_Payment.ECR_RESPONSE")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ECR_RESPONSE
    {

        #region 事物 响应
        public string CMD;


        public string TYPE;
        public string CARD;//支付方式
        public string STATUS;
        public string RESP;
        public string TRACE;

        public string DATE;
        public string TIME;
        public string APPCODE;
        public string PAN;
        public string EXPDATE;
        /// <summary>
        /// AMT is a string, not a number, and nothing here checks its format, so any conversion
        /// falls to the caller.
        /// </summary>
        public string AMT;
        public string TIPS;
        public string ENTRYMODE;
        public string TERMINALID;
        public string MERCHANTID;
        public string CARDHOLDERNAME;
        public string BATCHNO;
        public string REFNUM;
        public string ECRREF;
        public string APP;
        public string AID;
        public string TC;
        public string CURRCODE;
        public string FXRATE;
        public string FOREIGNAMT;
        public string DCCMSG;

        public string TENDER;

        public string ORDERNUM;
        public string PERIODNO;
        public string FIRSTPAYAMOUNT;
        public string FEE;



        public string ORIGINALAUTHCODE;

        public string INTEGRALNO;
        public string INTEGRALREBATE;
        public string INTEGRALSELPAY;
        public string INTEGRALBALANCE;


        #endregion

        #region 订购交易
        /// <summary>
        /// These DCC fields are separate from DCCMSG, FXRATE and FOREIGNAMT above, and nothing in
        /// this class keeps their values consistent.
        /// </summary>
        public string DCCCURRENCYNAME;
        public string DCCTOTALAMOUNT;
        public string DCCTIPAMOUNT;
        #endregion

        /// <summary>
        /// One declaration that creates four separate public string fields, each exposed to COM
        /// like the rest.
        /// </summary>
        public string TVR, TSI, ATC, SIGNATURE;

        public string TRANSACTIONTYPE;

        public string DCCMARKUP;

        /// <summary>
        /// 退货专用 37 对应预授权的 14 对应
        /// </summary>
        public string ORIGINALREFNUM;

        #region 断磁重发

        /// <summary>
        /// 断磁重发卡片交易民称流水号
        /// </summary>
        public string CARDORGTRACE;
        /// <summary>
        /// 卡序列号
        /// </summary>
        public string PANSEQUENCENUM;

        #endregion
    }

}
