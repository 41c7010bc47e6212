/*
 * Plain data holder for a POS trade result; every string field starts empty rather than null.
 */
namespace Bank
{
    public class COMMPosInfo
    {
        public string PosType = "";
        public decimal TradeMoney;
        public string ReferenceCode = "";
        public string VoucherCode = "";
        public string TradeDate = "";
        public string Message = "";
        public string BankName = "";
        public string CreditCode = "";

    }
}
