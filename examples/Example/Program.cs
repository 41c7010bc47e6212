/*
 * Command-line driver that runs one cashier component, chosen by the first argument, and prints
 * its result: the bank payment reply, the printer's output, or an EFT sale response serialized as
 * JSON.
 */
using System;

namespace Example
{
    /// <summary>
    /// 收银台调用示例：第一个参数指定部件
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // UTF8Encoding(false) writes no byte-order mark, so standard output begins directly
            // with the JSON that callers parse.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            // An unrecognised first argument matches no case and the program prints nothing.
            switch (args[0])
            {
                case "bank": //bank '<json>'
                    Console.WriteLine(new Bank.Pos().COMMPay(args[1]).Result);
                    break;
                case "print": //print '<message>' <width> <height>
                    new Printer.Print().PrintGodexPriceTag(new object[] { "Godex", args[1], args[2], args[3] }).Wait();
                    break;
                case "eft": //eft sale <payment_type> <ecr_ref> <amount>
                    var response = new PaymentAPI.ECR_RESPONSE();
                    // InvariantCulture makes "12.34" parse as 12.34 even when the current culture
                    // uses a comma as the decimal separator.
                    new EFT_Payment.Payment_API().Sale(args[2], args[3], double.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture), 0, ref response);
                    Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(response, new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore }));
                    break;
            }
        }
    }
}
