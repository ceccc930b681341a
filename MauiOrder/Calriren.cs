using System.Globalization;
using System.Text;

namespace MauiOrder
{
    public static class Calriren
    {
        // 구분자 문자열 분석용 문자 상수 (MFC의 cx='\x11', cx2='\x0E', cx3='\x12')
        public static char cx  = (char)0x11;  // 17 — 메시지 구분자
        public static char cx2 = (char)0x0e;  // 14 — 필드 구분자
        public static char cx3 = (char)0x12;  // 18 — 서브필드 구분자
        // 서버로부터 받는 데이터
        public static int Company = 0;
        public static string Company_name = "";
        public static int Storage = 0;
        public static string Storage_name = "";
        public static string UC_send = "WAITING";

        // 로그인 사용자
        public static int UP_code = 0;
        public static string UP_name = "";
        public static string UP_gu = "";
        // 사용자마스터
        public static int UM_code = -1;

        // 현재 세션의 클라이언트
        public static Client client = null;

        public static void Load_ini()
        {
        }

        // ── 로그 ──────────────────────────────────────────────
        public static void Log(string st)
        {
            Lorroren.Log(st);
        }

        // ── Null 처리 ─────────────────────────────────────────
        public static string CalrirenNull(string st)
            => string.IsNullOrEmpty(st) ? "" : st;

        public static object CalrirenNull(object obj)
            => Convert.IsDBNull(obj) ? "" : obj;

        public static string Null(object obj)
            => Convert.IsDBNull(obj) ? "" : obj.ToString()!;

        public static object CalrirenNull0(object obj)
            => Convert.IsDBNull(obj) ? 0 : obj;

        public static long Int64(object obj)
            => Convert.IsDBNull(obj) ? 0L : Convert.ToInt64(obj);

        public static int Int32(object obj)
        {
            if (Convert.IsDBNull(obj)) return 0;
            if (obj.ToString() == "") return 0;
            return Convert.ToInt32(obj.ToString());
        }


        public static double Null0(object obj)
            => Convert.IsDBNull(obj) ? 0.0 : Convert.ToDouble(obj);

        public static decimal ToDecimal(object obj)
            => Convert.IsDBNull(obj) || obj.ToString() == "" ? 0m : Convert.ToDecimal(obj);

        public static string NumStr(object obj)
            => Convert.IsDBNull(obj)
                ? "0"
                : Convert.ToDecimal(obj).ToString("0.###");

        public static decimal CalrirenVal(object? obj)
        {
            if (obj == null) return 0m;
            var s = obj.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            // 쉼표 제거
            s = s.Replace(",", "").Trim();
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }

        public static string CalrirenFormat(object? obj)
        {
            if (obj == null) return "";
            var s = obj.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(s)) return "";
            var v = decimal.Round(CalrirenVal(obj), 3, MidpointRounding.AwayFromZero);
            return v == Math.Truncate(v) ? v.ToString("#,0") : v.ToString("#,0.###");
        }

        // ── 날짜 ──────────────────────────────────────────────
        public static DateTime LastDate(DateTime dt)
        {
            var first = new DateTime(dt.Year, dt.Month, 1);
            return first.AddMonths(1).AddDays(-1);
        }

        public static string LastDay(DateTime dt)
        {
            var first = new DateTime(dt.Year, dt.Month, 1);
            var last = first.AddMonths(1).AddDays(-1);
            return last.ToString("yyyy-MM-dd");
        }

        // ── Base64 ────────────────────────────────────────────
        public static string ToBase64(string s)
            => Convert.ToBase64String(Encoding.Unicode.GetBytes(s));

        public static string FromBase64(string s)
        {
            byte[] bytes = Convert.FromBase64String(s);
            return Encoding.Unicode.GetString(bytes);
        }

        // ── 암호화 / 복호화 ───────────────────────────────────
        public static string Decrypt(string str, string pw)
        {
            Encoding enc = Encoding.GetEncoding("euc-kr");
            byte[] vv = Convert.FromBase64String(str);
            byte[] pwB = enc.GetBytes(pw);
            int ii = 0;
            for (int i = 0; i < vv.Length; i++)
            {
                vv[i] ^= pwB[ii];
                if (++ii >= pwB.Length) ii = 0;
            }
            for (int i = vv.Length - 1; i > 0; i--)
                vv[i] ^= vv[i - 1];

            return enc.GetString(vv).Substring(12);
        }

        public static string Encrypt(string str, string pw)
        {
            DateTime pDD = DateTime.Now;
            string prefix = pDD.ToString("ssmmhhyyMMdd");

            Encoding enc = Encoding.GetEncoding("euc-kr");
            byte[] vv = enc.GetBytes(prefix + str);
            byte[] pwB = enc.GetBytes(pw);

            for (int i = 1; i < vv.Length; i++)
                vv[i] ^= vv[i - 1];

            int ii = 0;
            for (int i = 0; i < vv.Length; i++)
            {
                vv[i] ^= pwB[ii];
                if (++ii >= pwB.Length) ii = 0;
            }
            return Convert.ToBase64String(vv);
        }

        public static string ABC(int ii)
        {
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            int quotient = ii / 26;
            int remainder = ii % 26;
            return quotient < 1
                ? letters.Substring(remainder, 1)
                : letters.Substring(quotient - 1, 1) + letters.Substring(remainder, 1);
        }
    }
}
