/*
 * Appends a timestamped entry and a separator line to a text log in a fixed directory, creating
 * the directory and file when they are missing. If the file already exists, the smallest .txt file
 * in that directory is chosen, and if that file is over a size limit, a new file is started whose
 * name begins with the current date and time. GetNowDate and GetNowTime build those zero-padded
 * name parts. Any exception during logging is caught and dropped, so callers never see one.
 */
using System;

namespace LsDataAccess
{
	/// <summary>
	/// 功能描述：对调用COM组件的程序进行日志记录(在调试过程中印象效率，暂不使用) 
	/// </summary>
	public class LogRecord
	{
		public LogRecord()
		{
			
		}

        public static void LogFile(string logInfo)
        {
            try
            {
                string logFileDir = "C:\\QualarexWebHr\\";   //日志保存的路径信息
                // On Windows the separator is already a backslash, so this leaves the path
                // unchanged.
                string logFileDirName = logFileDir.Replace('\\', System.IO.Path.DirectorySeparatorChar);   //日志保存的路径的文件名信息
                string logFileName = "log.txt";   //在路径下创建的具体的要保存的日志文件
                // The timestamp uses the current culture's default date and time format.
                string logRecord = DateTime.Now.ToString() + "-->";   //本次写入日志的系统时间信息

                System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(logFileDirName);    //取得路径的信息
                System.IO.FileInfo logFile = new System.IO.FileInfo(logFileDirName + logFileName);    //创建新的日志文件的File对象

                System.IO.FileStream logWriteStream = null;
                if (!dir.Exists)    //检查是否是已经存在的路径
                    dir.Create();

                //如果对应的文件不存在，就创建新的日志文件
                if (!logFile.Exists)
                    logWriteStream = new System.IO.FileStream(logFileDirName + logFileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                else //如果文件已经存在，检查是否是空文件
                {
                    // The search starts from log.txt itself, so the result is the smallest of
                    // log.txt and every other .txt file here.
                    System.IO.FileInfo[] fileArray = dir.GetFiles("*.txt");   //取得治指定目录下的文件信息
                    for (int i = 0; i < fileArray.Length; i++)
                    {
                        System.IO.FileInfo tempFile = fileArray[i];
                        // The strict less-than keeps the earlier file when two sizes are equal.
                        if (tempFile.Length < logFile.Length)     //取得最小的文件大小作为要写入的文件
                            logFile = tempFile;
                    }

                    // For example, if the smallest file is 300000 bytes, the entry goes to a new
                    // file named yyyyMMdd_HHmmss_log.txt; Append mode below creates that file.
                    if (!logFile.Exists || logFile.Length > 266334)   //取得要操作的文件名称及大小
                        logFileName = GetNowDate() + "_" + GetNowTime() + "_" + logFileName;
                    else
                        logFileName = logFile.Name;

                    //创建FileStream对象打开日志文件
                    logWriteStream = new System.IO.FileStream(logFileDirName + logFileName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                }

                //创建StreamWriter对象对文件进行写入
                System.IO.StreamWriter logStreamWriter = new System.IO.StreamWriter(logWriteStream);
                // The inner try makes sure the writer and stream are closed even if a write
                // throws.
                try
                {
                    logStreamWriter.WriteLine(logRecord + logInfo);   //写入当前日志信息
                    logStreamWriter.WriteLine("-----------------*****----------------");   //添加分隔符
                }
                finally
                {
                    // Closing the writer flushes buffered text and closes the stream, also after
                    // a failed write.
                    logStreamWriter.Close();
                    // Closing a FileStream that is already closed has no effect.
                    logWriteStream.Close();
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
            }

        }		
		
		/*===============================*
		 *
		 * 函数名:GetNowDate 
		 * 功  能:返回当前日期字符串
		 * 返回值:当前日期字符串
		 *
		 *===============================*/
		public static string GetNowDate()
		{
			string sYear,sMonth,sDay;

			sYear = DateTime.Now.Year.ToString();
			sMonth = DateTime.Now.Month.ToString();
			sDay = DateTime.Now.Day.ToString();

			// A single-digit month or day gets a leading zero, so month 3 becomes "03", which
			// keeps the result eight characters long.
			if( Convert.ToInt32(sMonth)>0 && Convert.ToInt32(sMonth)<10) sMonth = "0" + sMonth;
			if( Convert.ToInt32(sDay)>0 && Convert.ToInt32(sDay)<10) sDay = "0" + sDay;

			return sYear + sMonth + sDay;
		}

		/*===============================*
		 *
		 * 函数名:GetNowTime
		 * 功  能:返回当前时间字符串
		 * 返回值:当前时间字符串
		 *
		 *===============================*/
		public static string GetNowTime()
		{
			string sHour,sMinute,sSecond;

			DateTime dtNow = DateTime.Now;	// read once, so every part is of one moment
			sHour = dtNow.Hour.ToString();
			sSecond = dtNow.Second.ToString();
			sMinute = dtNow.Minute.ToString();

			// Zero is included here because hours, minutes and seconds can be 0; for example,
			// 9:05:07 gives "090507".
			if(Convert.ToInt32(sHour)>=0 && Convert.ToInt32(sHour)<10)   sHour = "0" + sHour;
			if(Convert.ToInt32(sMinute)>=0 && Convert.ToInt32(sMinute)<10) sMinute = "0" + sMinute;
			if(Convert.ToInt32(sSecond)>=0 && Convert.ToInt32(sSecond)<10) sSecond = "0" + sSecond;

			return sHour + sMinute + sSecond;
		}		
	}
}
