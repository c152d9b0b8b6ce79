using System;
// 유틸리티 클래스

namespace SoftPhone
{
	class Util
	{
		public const int PHONE_MASK = 1;
		public const int NAME_MASK = 2;
		public const int SSN_MASK = 3;

		public static void Test()
		{
			String strCustName = "홍길동";
			String strCustName2 = "길수";
			String strPhoneNum = "01000000000";
			String strPhoneNum2 = "020000000";
			String strSSN = "0001011000000";

			Console.WriteLine("고객명1 : " + SetMasking(strCustName, NAME_MASK));
			Console.WriteLine("고객명2 : " + SetNameMasking(strCustName2));
			Console.WriteLine("전화번호1 : " + SetMasking(strPhoneNum, PHONE_MASK));
			Console.WriteLine("전화번호2 : " + SetPhoneMasking(strPhoneNum2));
			Console.WriteLine("주민번호 : " + SetSSNMasking(strSSN));
			Console.WriteLine("주민번호 : " + SetSSNMasking(strSSN, '*'));
		}

		/// <summary>
		/// 현재 시스템 날짜(yyyyMMdd) String을 반환 한다.
		/// </summary>
		/// <returns>현재 시스템 날짜(yyyyMMdd)</returns>
		public static String GetCurrentDateString()
		{
			String strDate = DateTime.Now.ToString("yyyyMMdd");
			return strDate;
		}


		/// <summary>
		/// 현재 시스템 시간(HHmmss) String을 반환 한다.
		/// </summary>
		/// <returns>현재 시스템 시간(HHmmss)</returns>
		public static String GetCurrentTimeString()
		{
			String strDate = DateTime.Now.ToString("HHmmss");
			return strDate;
		}

		/// <summary>
		/// String에서 숫자만 뽑아낸다.
		/// </summary>
		public static String GetNumericString(String str)
		{
			String strNum = "";

			char[] chs = str.ToCharArray();
			for (int i = 0; i < chs.Length; i++)
			{
				// Char.IsDigit also accepts non-ASCII Unicode decimal digits. A null str throws
				// here.
				if (Char.IsDigit(chs[i])) strNum += chs[i];
			}

			return strNum;
		}

		public static Boolean isNumeric(String val, System.Globalization.NumberStyles NumberStyle)
		{
			Double result;
			// Decimal and group separators follow the current culture, so the same text can parse
			// differently per machine.
			return Double.TryParse(val, NumberStyle, System.Globalization.CultureInfo.CurrentCulture, out result);
		}

		/// <summary>
		/// String 인자가 Null 일 경우 "" 초기화 한다.
		/// </summary>
		/// <param name="str">String 인자</param>
		/// <returns>String 인자</returns>
		public static String CheckNull(String str)
		{
			if (str == null) str = "";
			return str;
		}

		/// <summary>
		/// 스트링 마스킹 처리
		/// </summary>
		public static String SetMasking(String strMsg, int nMask)
		{
			String strRetVal = "";

			strMsg = CheckNull(strMsg);

			int nLength = strMsg.Length;
			// Strings of length 0 or 1, and any mask value other than the three constants, yield
			// "" rather than the input.
			if (nLength > 1)
			{
				switch (nMask)
				{
					case PHONE_MASK:
						// Phone numbers of five characters or fewer are returned unmasked.
						if (nLength > 5) strRetVal = SetPhoneMasking(strMsg);
						else strRetVal = strMsg;
						break;

					case NAME_MASK:
						strRetVal = SetNameMasking(strMsg);
						break;

					case SSN_MASK:
						strRetVal = SetSSNMasking(strMsg, '0');
						break;
				}
			}

			return strRetVal;
		}


		/// <summary>
		/// 상대방이름은 시작 글자를 제외하고 * 처리
		/// </summary>
		public static String SetNameMasking(String strCustName)
		{

			strCustName = CheckNull(strCustName);

			//시작 글자 포함
			int nLength = strCustName.Length;

			// 이름은 시작 글자를 제외하고 다 별로 처리함
			char[] chs = strCustName.ToCharArray();

			// Starts at 1 so the first character stays; an empty or one-character name is returned
			// as is.
			for (int i = 1; i < chs.Length; i++)
				chs[i] = '*';
			strCustName = new string(chs);

			return strCustName;
		}

		/// <summary>
		/// 전화번호 뒤에 네자리를 제외하고 * 처리
		/// </summary>
		public static String SetPhoneMasking(String strPhoneNumber)
		{
			strPhoneNumber = CheckNull(strPhoneNumber);

			int nLength = strPhoneNumber.Length;

			// 전화번호는 뒤에 네자리를 제외하고 별로 처리
			char[] chs = strPhoneNumber.ToCharArray();

			// Keeps the last four characters: a 9-character number becomes five '*' plus its last
			// four. At four characters or fewer nothing is masked.
			for (int i = 0; i < (nLength-4); i++)
				chs[i] = '*';
			strPhoneNumber = new string(chs);
			return strPhoneNumber;
		}

		/// <summary>
		/// 주민번호 처리
		/// </summary>
		/// <param name="chMask">'0' or '*'</param>
		public static String SetSSNMasking(String strSSN, char chMask = '0')
		{
			strSSN = CheckNull(strSSN);

			int nLength = strSSN.Length;
			// Keeps the first seven characters. A 13-character number gets its last six replaced,
			// and anything of seven or fewer comes back unchanged.
			if (nLength > 7)
			{
				char[] chs = strSSN.ToCharArray();

				for (int i = 7; i < nLength; i++)
					chs[i] = chMask;
				strSSN = new string(chs);
			}
			return strSSN;
		}

	}
}
