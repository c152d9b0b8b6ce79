using System;
using System.Windows.Forms;
// 프로세스 클래스

namespace SoftPhone
{
	class ProcessUtil
	{
		/// <summary>
		/// 프로그램을 다시 시작 한다. 창을 먼저 닫아(WebSocket 포트 해제) 새 프로그램을 띄우고 종료 한다.
		/// </summary>
		public static void Restart()
		{
			Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
			if (form != null && form.InvokeRequired)
			{
				form.BeginInvoke(new MethodInvoker(Application.Restart));
			}
			else
			{
				Application.Restart();
			}
		}
	}
}
