/*
 * xUnit tests that call Pos.COMMPay with JSON request bodies and check the code and data of the
 * JSON it returns. One test makes an approved sale and then voids it using the sale's reference
 * and voucher codes. The other checks the codes for refused bodies. Other test classes in this
 * assembly change the process-wide current directory and Console.Out, so the assembly attribute
 * runs every test serially.
 */
using Bank;
using Newtonsoft.Json.Linq;
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BankTests
    {
        static JObject Pay(string json)
        {
            // Result blocks until the payment task finishes, and the cast requires COMMPay's
            // result to be a JSON string.
            return JObject.Parse((string)new Pos().COMMPay(json).Result);
        }

        [Fact]
        public void SaleThenVoidOfIt()
        {
            JObject sale = Pay("{\"Money\":\"12.34\",\"TransType\":\"00\",\"storeCode\":\"1001\",\"operatorCode\":\"01\"}");
            Assert.Equal(200, (int)sale["code"]);
            JToken data = sale["data"];
            Assert.Equal("交通银行", (string)data["BankName"]);
            Assert.NotEqual("", (string)data["CreditCode"]);
            Assert.NotEqual("", (string)data["ReferenceCode"]);
            Assert.NotEqual("", (string)data["VoucherCode"]);

            // The void quotes the sale's ReferenceCode and VoucherCode, and uses today's date as
            // its TradeDate.
            var voidBody = new JObject
            {
                ["Money"] = "12.34",
                ["TransType"] = "01",
                ["storeCode"] = "1001",
                ["operatorCode"] = "01",
                ["ReferenceCode"] = data["ReferenceCode"],
                ["VoucherCode"] = data["VoucherCode"],
                ["TradeDate"] = DateTime.Now.ToString("yyyy-MM-dd")
            };
            Assert.Equal(200, (int)Pay(voidBody.ToString())["code"]);
        }

        /// <summary>
        /// A zero amount with otherwise complete fields is expected to give 888. A body with only
        /// Money, and one whose JSON is unterminated, are both expected to give 777.
        /// </summary>
        [Theory]
        [InlineData("{\"Money\":\"0\",\"TransType\":\"00\",\"storeCode\":\"1001\",\"operatorCode\":\"01\"}", 888)]
        [InlineData("{\"Money\":\"1\"}", 777)]
        [InlineData("{\"Money\":\"12.34}", 777)]
        public void RefusedPaymentsGiveTheirCode(string body, int code)
        {
            Assert.Equal(code, (int)Pay(body)["code"]);
        }
    }
}
