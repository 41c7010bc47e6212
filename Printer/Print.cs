/*
 * Unpacks an object array into printer name, message and page size, splits the message on '#' into
 * label texts, and prints each text containing '@' through a new GodexTagPrint with quantity
 * printing off. The work runs synchronously, and the returned task is already complete.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing.Printing;

namespace Printer
{
    public class Print
    {
        /// <summary>
        /// 打印标签（格晓条码打印机）
        /// </summary>
        /// <param name="input">参数数组：打印机名称、打印内容、标签页宽度、标签页高度</param>
        /// <returns></returns>
        public async Task<object> PrintGodexPriceTag(object input)
        {
            // input must be an object array of at least four elements, read by position and
            // converted with ToString.
            var args = (object[])input;
            var printerName = ""; //打印机名称
            var message = ""; //打印报文
            var pageWidth = ""; //打印标签页宽度 单位 0.1mm
            var pageHeight = ""; //打印标签页高度 单位 0.1mm

            for (var i = 0; i < args.Length; i++)
            {
                printerName = args[0].ToString();
                message = args[1].ToString();
                pageWidth = args[2].ToString();
                pageHeight = args[3].ToString();
            }
            return await this.PrintGodexPriceTagAsync(printerName, message, pageWidth, pageHeight);
        }


        #region 格晓打印机

        private Task<bool> PrintGodexPriceTagAsync(string printerName, string message, string pageWidth, string pageHeight)
        {
            bool result = true;
            string[] list = message.Split('#'); //分割每一张标签文本 条形码文本和二维码文体不能混合放在一起
            foreach (string item in list)
            {
                if (item.Contains("@")) //包含@的为条形码文本
                {
                    GodexTagPrint tagPrint = new GodexTagPrint();
                    tagPrint.Print(printerName, item, pageWidth, pageHeight, "false");
                }
            }

            // The result stays true; failures arrive as exceptions from Print instead.
            return Task.FromResult(result);
        }
 
        #endregion


    }
}
