// 替身：Godex 标签打印机 SDK EzioDll，不驱动打印机，每条指令向标准输出写一行，说明打印机收到了什么。
using System;
using System.Text;

namespace EzioDll
{
    public enum PortType
    {
        USB
    }

    public enum PaperMode
    {
        GapLabel
    }

    public enum BarCodeType
    {
        EAN128
    }

    public class GodexPrinter
    {
        public readonly GodexCommand Command = new GodexCommand();
        public readonly GodexConfig Config = new GodexConfig();

        public void Open(PortType port)
        {
            Console.WriteLine("Open " + port);
        }

        public void Close()
        {
            Console.WriteLine("Close");
        }
    }

    public class GodexCommand
    {
        public void Start()
        {
            Console.WriteLine("Start");
        }

        public void End()
        {
            Console.WriteLine("End");
        }

        public void PrintText(int x, int y, int height, string fontName, string text)
        {
            Console.WriteLine("PrintText x=" + x + " y=" + y + " height=" + height + " font=" + fontName + " text=" + text);
        }

        public void PrintBarCode(BarCodeType type, int x, int y, string data)
        {
            Console.WriteLine("PrintBarCode " + type + " x=" + x + " y=" + y + " data=" + data);
        }

        public void PrintQRCode(int x, int y, string data, Encoding encoding)
        {
            Console.WriteLine("PrintQRCode x=" + x + " y=" + y + " encoding=" + encoding.CodePage + " data=" + data);
        }
    }

    public class GodexConfig
    {
        public void LabelMode(PaperMode mode, int labelHeight, int gapHeight)
        {
            Console.WriteLine("LabelMode " + mode + " height=" + labelHeight + " gap=" + gapHeight);
        }

        public void LabelWidth(int width)
        {
            Console.WriteLine("LabelWidth " + width);
        }

        public void Dark(int dark)
        {
            Console.WriteLine("Dark " + dark);
        }

        public void Speed(int speed)
        {
            Console.WriteLine("Speed " + speed);
        }

        public void PageNo(int pages)
        {
            Console.WriteLine("PageNo " + pages);
        }

        public void CopyNo(int copies)
        {
            Console.WriteLine("CopyNo " + copies);
        }
    }
}
