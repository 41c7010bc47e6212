/*
 * Request record that COMMPos.Pay fills and serializes to JSON for the native bank call; Pay sets
 * only some fields and leaves the rest null.
 */
namespace Bank
{
    public class COMMPayIn
    {
        public string type;
        public string bankId;
        public string transId;
        public string amount;
        public string oldTrace;
        public string oldRefNo;
        public string authPayCode;
        public string oldPayCodeNo;
        public string mchtOrderNo;
        public string orgAuthCode;
        public string transDate;
        public string isFastPreAuth;

    }
}
