/*
 * Holds a summary record of sale, instalment and refund counts and amounts as COM-visible string
 * fields, reached by ProgId through an AutoDual interface. It has no methods, so the caller fills
 * and parses every value.
 */
using System.Runtime.InteropServices;

namespace PaymentAPI
{

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("EFT_Payment.ECR_SUMMARY")]
    public class ECR_SUMMARY
    {
        public string CMD;
        public string TYPE;
        public string STATUS;
        public string TERMINALID;
        public string MERCHANTID;
        public string SALECNT;

        /// <summary>
        /// 2分保留小数
        /// </summary>
        public string SALEAMT;
        public string INSTALLMENTCNT;
        public string INSTALLMENTAMT;
        public string REFUNDCNT;

        /// <summary>
        /// 2分保留小数
        /// </summary>
        public string REFUNDAMT;

    }

}
