/*
 * Prints Godex labels from a text message in which '@' separates blocks, '{' starts each field,
 * commas separate a field's attributes, and the text after the field's closing '}' is what gets
 * printed. Print opens the USB printer and applies the label configuration. It then walks every
 * field, emitting text fields directly, and holds the barcode and QR values until all fields are
 * read so each is printed once per label. The job then ends and the connection closes.
 * GetFlotQuantity runs the same parse beforehand to find how many labels to print, and that count
 * is replaced by one when label printing is off.
 */
using EzioDll;
using System;
using System.Linq;
using System.Text;

namespace Printer
{
    public class GodexTagPrint
    {

        /// <summary>
        /// One printer object per instance; every label in Print opens it and closes it again in
        /// its finally block.
        /// </summary>
        readonly GodexPrinter Printer = new GodexPrinter();

        /// <summary>
        /// Returns true whenever it finishes; parse errors, bad page sizes and printer failures
        /// surface as exceptions instead, after the finally block has closed the connection.
        /// </summary>
        public bool Print(string printerName, string message, string pageWidth, string pageHeight, string isLabelPrint)
        {
            //读取条码文本 解析条码文本
            var barcodeText = "";
            int barcodetop = 0;
            int barcodeleft = 0;
            bool isQrCodeExt = false; //是否打印二维码
            string qrCodeValues = "";
            int qrcodetop = 0;
            int qrcodeleft = 0;

            //获取要打印商品的数量
            int flotSum = this.GetFlotQuantity(message);
            // Only the exact string "false" turns off per-quantity printing; the caller in Print
            // always passes it, so there each message segment prints one label.
            if (isLabelPrint == "false") //如果不是标签打印 仅打印一张
            {
                flotSum = 1;
            }

            // k is the 1-based index of the current label; quantity text prints it as k/total.
            for (int k = 1; k <= flotSum; k++)
            {
                // Reset so each label collects its codes afresh from its own parse of the message.
                barcodeText = ""; qrCodeValues = ""; isQrCodeExt = false; //每张标签重新读取条码
                //打印机连接
                this.ConnectPrinter();
                try
                {
                    // Runs inside try so a non-numeric page width or height, which makes
                    // Convert.ToInt32 throw, still reaches the finally that closes the connection.
                    this.LabelSetup(Convert.ToInt32(pageWidth), Convert.ToInt32(pageHeight));
                    //打印机开始
                    this.Printer.Command.Start();
                    var arr = message.Split('@'); //每一个标签@分割 标签与标签文本格式不能混合使用

                    foreach (var item in arr)
                    {
                        // These are declared per '@' block, not per field, so a field that omits
                        // fontSize, top, left, printtype or column keeps the value set by an
                        // earlier field in the same block.
                        var fontsize = 0;
                        var top = 0;
                        var left = 0;
                        var printType = "";        ////如 "printtype":"barcode"  printtype     barcode  fQuantity
                        var column = "";

                        if (item.Contains("{"))
                        {
                            var fields = item.Split('{');
                            foreach (var field in fields)
                            {
                                if (field.Length > 0)
                                {
                                    var trimmed = field.Trim();
                                    // fieldText is whatever follows the first '}'; with no '}'
                                    // IndexOf gives -1 and the whole trimmed field becomes the
                                    // text.
                                    var fieldText = trimmed.Substring(trimmed.IndexOf("}") + 1);
                                    // Attributes come from the untrimmed field, and the last one
                                    // still carries the closing '}' and the field text, which the
                                    // printtype parse relies on; a comma inside the field text
                                    // splits it further.
                                    var attributes = field.Split(',');
                                    foreach (var attribute in attributes)
                                    {
                                        // Checks run in order and the first match wins, so an
                                        // attribute containing several keywords is handled only by
                                        // the earliest branch. fontSize is read from two
                                        // characters past the colon up to the last character,
                                        // dropping the quotes: "fontSize":"12" gives 12.
                                        if (attribute.Contains("fontSize"))
                                        {
                                            //字体大小
                                            fontsize = Convert.ToInt32(double.Parse(attribute.Substring(attribute.IndexOf(":") + 2, attribute.Length - 1 - (attribute.IndexOf(":") + 2))));
                                        }
                                        else if (attribute.Contains("top"))
                                        {
                                            // top is scaled by 100, so "top":1.5 becomes 150;
                                            // Convert.ToInt32 rounds halves to even.
                                            top = Convert.ToInt32(double.Parse(attribute.Substring(attribute.IndexOf(":") + 1)) * 100);
                                        }
                                        else if (attribute.Contains("left"))
                                        {
                                            // left is scaled the same way and then offset by 30:
                                            // "left":0.5 gives 80.
                                            left = Convert.ToInt32(double.Parse(attribute.Substring(attribute.IndexOf(":") + 1)) * 100) + 30;
                                        }
                                        else if (attribute.Contains("printtype"))
                                        {
                                            // The value is cut between the quote after the colon
                                            // and the character before '}', so printtype must be
                                            // the last key in the field: "printtype":"barcode"}
                                            // yields barcode, while an attribute without '}' gives
                                            // a negative length and Substring throws.
                                            printType = attribute.Substring(attribute.IndexOf(":") + 2, (attribute.IndexOf("}") - 1) - attribute.IndexOf(":") - 2);

                                            if (printType.Equals("barcode"))
                                            {
                                                //条形码处理
                                                if (fieldText.Contains("$"))
                                                {
                                                    barcodeText = fieldText.Substring(fieldText.IndexOf("$") + 1);
                                                }
                                                else
                                                {
                                                    barcodeText = fieldText;
                                                }

                                                // Codes take the top and left already parsed, so
                                                // those keys must come before printtype in the
                                                // field; a later barcode field replaces an earlier
                                                // one, leaving one barcode per label.
                                                barcodetop = top;
                                                barcodeleft = left;
                                            }
                                            else if (printType.Equals("qrbarcode"))
                                            {
                                                //二维码
                                                isQrCodeExt = true;
                                                if (fieldText.Contains("$"))
                                                {
                                                    qrCodeValues = fieldText.Substring(fieldText.IndexOf("$") + 1);
                                                }
                                                else
                                                {
                                                    qrCodeValues = fieldText;
                                                }

                                                qrcodetop = top;
                                                qrcodeleft = left;
                                            }

                                        }
                                        else if (attribute.Contains("column") && attribute.Contains("fQuantity"))
                                        {
                                            // Marks the quantity field, whose text is the total
                                            // that GetFlotQuantity also reads.
                                            column = "fQuantity";
                                        }

                                    }
                                    //打印文本
                                    if (printType != "barcode" && printType != "qrbarcode" && fontsize != 0)
                                    {
                                        //打印文本
                                        if (column == "fQuantity")
                                        {
                                            // Quantity fields print the label index before the
                                            // total, so the second of five labels shows 2/5; the
                                            // font size is multiplied by 3 before it is sent.
                                            this.Printer.Command.PrintText(left, top, fontsize * 3, "Arial", k + "/" + fieldText);
                                        }
                                        else
                                        {
                                            this.Printer.Command.PrintText(left, top, fontsize * 3, "Arial", fieldText);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    //打印条形码
                    if (barcodeText != "")
                    {
                        // A second 30 is added on top of the one applied while parsing, so a
                        // barcode at "left":0.5 lands at 110.
                        barcodeleft = barcodeleft + 30;
                        this.Printer.Command.PrintBarCode(BarCodeType.EAN128, barcodeleft, barcodetop, barcodeText);
                    }

                    //打印二维码
                    if (isQrCodeExt && qrCodeValues.Length > 0)
                    {
                        // QR content is encoded with code page 936, the Simplified Chinese GBK
                        // page, before it is sent.
                        Encoding coder = System.Text.Encoding.GetEncoding(936);
                        this.Printer.Command.PrintQRCode(qrcodeleft, qrcodetop, qrCodeValues, coder);
                    }

                    //打印机结束
                    this.Printer.Command.End();
                }
                finally
                {
                    //打印机关闭
                    this.DisconnectPrinter();
                }
            }
            return true;
        }

        /// <summary>
        /// 格晓打印机 根据后台给的json报文 解析出要打印的数量
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public int GetFlotQuantity(string message)
        {
            // Defaults to 1 when no quantity field exists; if several exist, the last one parsed
            // wins.
            int flotSum = 1;
            var arr = message.Split('@'); //每一个标签@分割 标签与标签文本格式不能混合使用

            foreach (var item in arr)
            {
                if (item.Contains("{"))
                {
                    var fields = item.Split('{');
                    foreach (var field in fields)
                    {
                        if (field.Length > 0)
                        {
                            var trimmed = field.Trim();
                            // The same splitting as Print, so the quantity is the text after the
                            // '}' of the field whose attribute names both column and fQuantity.
                            var fieldText = trimmed.Substring(trimmed.IndexOf("}") + 1);

                            var attributes = field.Split(',');
                            foreach (var attribute in attributes)
                            {
                                if (attribute.Contains("column") && attribute.Contains("fQuantity"))
                                {
                                    // The text is parsed as a double first, so "3" and "3.0" both
                                    // give 3. Non-numeric text throws FormatException, and a zero
                                    // or negative result makes the loop in Print run no times.
                                    flotSum = Convert.ToInt32(double.Parse(fieldText));
                                }
                            }
                        }
                    }
                }
            }
            return flotSum;
        }

        /// <summary>
        /// Sent after each connection opens and before Command.Start, because every label reopens
        /// the printer; the height goes to the gap-label mode and the width is set separately.
        /// </summary>
        private void LabelSetup(int pageWidth, int pageHeight)
        {
            //设置打印纸类型为间隙纸
            this.Printer.Config.LabelMode(PaperMode.GapLabel, pageHeight, 2);
            //设置标签宽度
            this.Printer.Config.LabelWidth(pageWidth);
            //调节黑度为 10
            this.Printer.Config.Dark(10);
            //调节打印速度为 3
            this.Printer.Config.Speed(3);
            //每张标签各打印 1 份：
            this.Printer.Config.PageNo(1);
            //複写数量为 1
            this.Printer.Config.CopyNo(1);
        }

        /// <summary>
        /// 连接打印机
        /// </summary>
        private void ConnectPrinter()
        {
            //连接USB打印机
            this.Printer.Open(PortType.USB);
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        private void DisconnectPrinter()
        {
            //关闭打印机
            this.Printer.Close();
        }

    }
}
