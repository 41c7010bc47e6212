/*
 * Appends text to a single fixed log file. Each call opens the file in append mode as UTF-8,
 * writes, and closes it again under a lock on the Logger type, so writers in the process do not
 * interleave. WriteLine also creates the folder when it is missing and writes a bracketed
 * timestamp line before the message; Write does neither. Exceptions inside the write go to debug
 * output and are swallowed, so a failed write does not reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Printer
{
    public class Logger
    {
        static readonly string defaultLogFilePath = @"F:\printlog.txt"; //日志存放目录
        /// <summary>
        /// Fixed at true, so the early returns in WriteLine and Write do not fire.
        /// </summary>
        static readonly bool logEnabled = true; //指示是否开启日志 

        //获取日志存放文件路径
        static string LogFilePath
        {
            get { return defaultLogFilePath; } //获得日志文件存放路径

        }

        /// <summary>
        /// 写入内容（带换行符）
        /// </summary>
        /// <param name="message"></param>
        public static void WriteLine(string message)
        {
            if (logEnabled == false) //判断是否开启日志记录
                return;

            StreamWriter sw = null;
            lock (typeof(Logger))
            {
                try
                {
                    var dir = Path.GetDirectoryName(LogFilePath);
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    sw = new StreamWriter(LogFilePath, true, Encoding.UTF8);
                    sw.WriteLine("[" + DateTime.Now.ToString() + "]");
                    sw.WriteLine(message);
                }
                catch (Exception exc)
                {
                    Debug.Write(exc.Message);
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }

        /// <summary>
        /// 写内容
        /// </summary>
        /// <param name="message"></param>
        public static void Write(string message)
        {
            if (logEnabled == false) //判断是否开启日志记录
                return;
            lock (typeof(Logger))
            {
                StreamWriter sw = null;
                try
                {
                    sw = new StreamWriter(LogFilePath, true, Encoding.UTF8);
                    // No newline or timestamp is added, so successive Write calls run together on
                    // one line.
                    sw.Write(message);
                }
                catch (Exception exc)
                {
                    Debug.Write(exc.Message);
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }



    }
}
