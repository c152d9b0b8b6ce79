using System;
using System.IO;
using System.Windows.Forms;
// 로그 클래스 : 프로그램 로그와 CTI 로그(웹 페이지의 LOG 명령)를 날짜별 파일로 남긴다.

namespace SoftPhone
{
	class Logger
	{
		private static readonly object lockObj = new object();

		/// <summary>
		/// 프로그램 로그 (Logs\SoftPhone_yyyyMMdd.log)
		/// </summary>
		public static void log(String strMsg)
		{
			Write("SoftPhone_", strMsg);
		}

		/// <summary>
		/// CTI 로그 (Logs\CTI_yyyyMMdd.log)
		/// </summary>
		public static void ctilog(String strMsg)
		{
			Write("CTI_", strMsg);
		}

		private static void Write(String strPrefix, String strMsg)
		{
			try
			{
				String strDir = Path.Combine(Application.StartupPath, "Logs");
				String strLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strMsg + Environment.NewLine;
				lock (lockObj)
				{
					Directory.CreateDirectory(strDir);
					File.AppendAllText(Path.Combine(strDir, strPrefix + Util.GetCurrentDateString() + ".log"), strLine);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
