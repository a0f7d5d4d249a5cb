/*
 * Appends timestamped entries framed by asterisk lines to one text file per day under an ErrorLog
 * folder in the application's base directory. errorLog records a method name, class name and
 * exception message in Error_ files. saveLog records a file name and message in Log_ files, and is
 * also passed plain progress messages wrapped in exceptions. Both methods rethrow any write
 * failure to their caller.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace AppCode
{
    public class Common
    {
        public Common()
        {
        }

        public static void errorLog(string MethodName, string ClassName, System.Exception ex)
        {
            try
            {
                // AppendText creates the day's file if it is absent but does not create the
                // ErrorLog folder, so that folder must exist or the exception reaches the caller.
                // Only ex.Message is written, not the stack trace.
                System.IO.StreamWriter sw = System.IO.File.AppendText(System.AppDomain.CurrentDomain.BaseDirectory + "ErrorLog" + "\\Error_" + System.DateTime.Now.ToString("ddMMMyyyy") + ".txt");
                sw.WriteLine();

                var ErrorLog = "***********************************************************************************";
                ErrorLog = ErrorLog + "\r\n DateTime      :   " + DateTime.Now.ToString("dd MMM yyyy HH:mm");
                ErrorLog = ErrorLog + "\r\n Method Name  :   " + MethodName;
                ErrorLog = ErrorLog + "\r\n Class Name   :   " + ClassName;
                ErrorLog = ErrorLog + "\r\n Exception    :   " + ex.Message;
                ErrorLog = ErrorLog + "\r\n***********************************************************************************";

                sw.Write(ErrorLog);
                sw.Close();
                sw.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static void saveLog(string FileName, System.Exception ex)
        {
            try
            {
                // Uses the same folder and daily naming as errorLog, but the Log_ prefix keeps
                // these entries in a separate file from the Error_ entries.
                System.IO.StreamWriter sw = System.IO.File.AppendText(System.AppDomain.CurrentDomain.BaseDirectory + "ErrorLog" + "\\Log_" + System.DateTime.Now.ToString("ddMMMyyyy") + ".txt");
                sw.WriteLine();

                var ErrorLog = "***********************************************************************************";
                ErrorLog = ErrorLog + "\r\n DateTime      :   " + DateTime.Now.ToString("dd MMM yyyy HH:mm");
                ErrorLog = ErrorLog + "\r\n File Name  :   " + FileName;
                ErrorLog = ErrorLog + "\r\n Exception    :   " + ex.Message;
                ErrorLog = ErrorLog + "\r\n***********************************************************************************";

                sw.Write(ErrorLog);
                sw.Close();
                sw.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
