/*
 * Response record that COMMPos.Pay deserializes from the native call's JSON output; on success Pay
 * copies reason, cardIssue, cardNo, trace and refNo into COMMPosInfo and reads no other field.
 */
namespace Bank
{
    public class COMMPayOut
    {

        public string resultCode;
        public string reason;

        public string terNo;
        public string merNo;
        public string merName;
        public string amount;
        public string cardNo;

        public string cardIssue;
        public string cardType;

        public string trace;
        public string refNo;
        public string payCodeNo;
        public string batch;
        public string balance;
        public string authCode;
        public string status;
        public string isFocus;
        public string payChannel;
        public string payType;

    }
}
