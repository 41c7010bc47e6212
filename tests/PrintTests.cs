/*
 * Checks the label commands Printer issues by capturing the lines the EzioDll printer writes to
 * standard output. Each message part is a JSON layout header followed by its content. "@" joins
 * parts on one label, "#" separates labels, and a leading "$" on barcode or QR data is left out of
 * the printed data. Heights are three times fontSize, and y is top times 100, in every expected
 * line.
 */
using Printer;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class PrintTests
    {
        const string Apple = "{\"fontSize\":\"12\",\"top\":0.1,\"left\":0.2,\"printtype\":\"text\"}Apple";
        const string Barcode = "{\"fontSize\":\"10\",\"top\":0.6,\"left\":0.1,\"printtype\":\"barcode\"}$6901234567892";

        /// <summary>
        /// 打印机收到的指令（不含连接与设置）
        /// </summary>
        static string[] Commands(Action print)
        {
            // Console.Out is process-wide. It is restored in finally so that a failing print still
            // leaves later tests writing to the real console.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                print();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Only Start, End and Print lines are kept, so the Open, Close and configuration lines
            // do not affect the expected arrays.
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.StartsWith("Print") || l == "Start" || l == "End").ToArray();
        }

        [Fact]
        public void PriceTagsPrintEachPartWithAnAt()
        {
            string pear = "{\"fontSize\":\"8\",\"top\":0.2,\"left\":0.5,\"printtype\":\"text\"}Pear";
            string qrCode = "{\"fontSize\":\"10\",\"top\":0.5,\"left\":1.2,\"printtype\":\"qrbarcode\"}$https://shop/p?id=1";
            // The message has four "#" segments, but only three labels are expected. The lone
            // Apple segment, which has no "@", prints nothing, and the last label lists Pear's
            // text before the barcode that precedes it in the message.
            string message = Apple + "@" + Barcode + "#" + pear + "@" + qrCode + "#" + Apple + "#" + Barcode + "@" + pear;

            string[] commands = Commands(() => new Print().PrintGodexPriceTag(new object[] { "Godex", message, "400", "300" }).Wait());

            Assert.Equal(new[]
            {
                "Start",
                "PrintText x=50 y=10 height=36 font=Arial text=Apple",
                "PrintBarCode EAN128 x=70 y=60 data=6901234567892",
                "End",
                "Start",
                "PrintText x=80 y=20 height=24 font=Arial text=Pear",
                "PrintQRCode x=150 y=50 encoding=936 data=https://shop/p?id=1",
                "End",
                "Start",
                "PrintText x=80 y=20 height=24 font=Arial text=Pear",
                "PrintBarCode EAN128 x=70 y=60 data=6901234567892",
                "End"
            }, commands);
        }

        [Fact]
        public void LabelPrintNumbersEachLabel()
        {
            // The "column":"fQuantity" part has content 3. Three labels are expected, each showing
            // k/3 where the part sits.
            string quantity = "{\"fontSize\":\"10\",\"top\":0.4,\"left\":0.2,\"column\":\"fQuantity\",\"printtype\":\"text\"}3";
            string message = Apple + "@" + quantity + "@" + Barcode;

            string[] commands = Commands(() => new GodexTagPrint().Print("Godex", message, "400", "300", "true"));

            string[] expected = Enumerable.Range(1, 3).SelectMany(k => new[]
            {
                "Start",
                "PrintText x=50 y=10 height=36 font=Arial text=Apple",
                "PrintText x=50 y=40 height=30 font=Arial text=" + k + "/3",
                "PrintBarCode EAN128 x=70 y=60 data=6901234567892",
                "End"
            }).ToArray();
            Assert.Equal(expected, commands);
        }
    }
}
