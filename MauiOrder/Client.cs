using System.Net;
using System.Net.Sockets;

namespace MauiOrder
{
    // TcpClient 래퍼 — 로그인, SQL, 파일 전송
    public class Client
    {
        private CalrirenClient _mClient;
        private ClientFiles _cFiles;
        private bool _bConnected = false;
        private bool _bFiles = false;

        public event MsgEventHandler? MsgEvent;
        public bool IsConnected => _bConnected;

        private readonly char _cSTX = (char)2;
        private readonly char _cETX = (char)3;
        private string _sPassword = "1234";
        private string _m_rc = "";

        // DataReceived 청크 대비 누적 버퍼
        private byte[] _byteBuffer = Array.Empty<byte>();
        public Client(string ip, string port)
        {
            _sPassword = Calriren.FromBase64("MQAyADMANAA=");
            _mClient = new CalrirenClient();
            _mClient.DataEvent += TcpClient_Data;
            _mClient.ErrEvent += TcpClient_Err;
            _mClient.Open(ip, port, true);
        }

        public void Close()
        {
            _mClient.Close();
            _mClient.DataEvent -= TcpClient_Data;
            _mClient.ErrEvent -= TcpClient_Err;
        }

        public bool LOGIN(string id, string pw, string rc)
        {
            if (!_bConnected) return false;
            string send =
                "NAME" + Calriren.cx + rc + Calriren.cx + "STORAGE" + Calriren.cx + "LOGIN" + Calriren.cx
                + "Ta" + Calriren.cx + id + Calriren.cx + pw
                + Calriren.cx + Calriren.Company + Calriren.cx + Calriren.Storage
                + HostNameLocalIP();
            EncryptSend(send);
            return true;
        }

        public bool SQL(string sql, int cnt, string rc)
        {
            if (!_bConnected) return false;
            string send = "EXEC" + Calriren.cx + rc + Calriren.cx + "SQL" + Calriren.cx + sql + Calriren.cx + cnt + Calriren.cx + "*" + Calriren.cx;
            EncryptSend(send);
            return true;
        }

        public bool EXEC(string msg, string table, string sql, string rc)
        {
            if (!_bConnected) return false;
            string send = "EXEC" + Calriren.cx + rc + Calriren.cx + "A" + Calriren.cx + msg + Calriren.cx3 + table + Calriren.cx2 + sql + Calriren.cx2;
            EncryptSend(send);
            return true;
        }

        public bool SangJeg(string scode, string jeg, string rc)
        {
            if (!_bConnected) return false;
            string send =
                "SANG" + Calriren.cx + rc + Calriren.cx + "JG" + Calriren.cx + scode + Calriren.cx3 +
                $"{Calriren.Storage:00}" + Calriren.cx3 +
                jeg + Calriren.cx3 + "0" + Calriren.cx3 + "0" + Calriren.cx2;
            EncryptSend(send);
            return true;
        }

        public bool SangDown(string scode, string gu, string rc)
        {
            if (!_bConnected) return false;
            string send = "FILE" + Calriren.cx + rc + Calriren.cx + "R" + Calriren.cx + "SANG" + Calriren.cx + scode + Calriren.cx + gu + Calriren.cx;
            EncryptSend(send);
            return true;
        }

        public bool SangUp(int scode, string gu, string fname, long fsz, string rc)
        {
            if (!_bConnected) return false;
            string sqlGu = (gu ?? "").Replace("'", "''");
            string sql =
                $"insert into img_sang (scode,gu,fname,fsz) values ({scode},'{sqlGu}','s{scode:D5}_{sqlGu}',{fsz})";
            if (!EXEC("[" + fname + "] 상품 이미지 저장", "img_sang", sql, rc))
                return false;
            string send =
                "FILE" + Calriren.cx + rc + Calriren.cx + "F" + Calriren.cx + "SANG" + Calriren.cx +
                fname + Calriren.cx + fsz + Calriren.cx +
                $"{scode:00000}" + Calriren.cx + gu + Calriren.cx;
            EncryptSend(send);
            return true;
        }

        public bool MapDown(string mcode, string gu, string rc)
        {
            if (!_bConnected) return false;
            string send = "FILE" + Calriren.cx + rc + Calriren.cx + "R" + Calriren.cx + "MAP" + Calriren.cx + mcode + Calriren.cx + gu + Calriren.cx;
            EncryptSend(send);
            return true;
        }

        public void EncryptSend(string st)
        {
            string dd = "*" + Calriren.Encrypt(st, _sPassword);
            Send(dd);
        }

        private async void Send(string st)
        {
            MsgStr(_bConnected ? "==>" : "~~>", st);
            byte[] bytes = System.Text.Encoding.Default.GetBytes(_cSTX + st + _cETX);
            await _mClient.SendAsync(bytes);
        }

        private void TcpClient_Data(object? sender, byte[] bb)
        {
            if (_bFiles)
            {
                string str = _cFiles?.ByteToFile(bb) ?? "E";
                if (str == "OK")
                {
                    string rc = _cFiles!.m_Rc;
                    _bFiles = false;
                    string close = _cFiles.Close();
                    _cFiles = null;
                    EncryptSend(close);
                    MsgStr("<down>", rc + ":OK");
                }
                else if (str == "E")
                {
                    MsgStr("msg>", "ByteToFile 오류 — 파일 수신 중단");
                    _bFiles = false;
                    try { _cFiles?.Close(); } catch { }
                    _cFiles = null;
                }
                return;
            }

            _byteBuffer = _byteBuffer.Concat(bb).ToArray();
            string all = System.Text.Encoding.Default.GetString(_byteBuffer);
            string[] parts = all.Split(_cETX);
            if (parts.Length > 1)
            {
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (parts[i].Length > 0 && parts[i][0] == _cSTX)
                        DataStr(parts[i].Substring(1));
                }
                string rest = parts[parts.Length - 1];
                _byteBuffer = string.IsNullOrEmpty(rest)
                    ? Array.Empty<byte>()
                    : System.Text.Encoding.Default.GetBytes(rest);
            }
        }

        private void DataStr(string st)
        {
            if (st.Length > 0 && st[0] == '*')
            {
                string str = Calriren.Decrypt(st.Substring(1), _sPassword);
                MsgStr("DATA", str);
                DataCase(str);
            }
            else
            {
                DataCase(st);
            }
        }

        private void DataCase(string st)
        {
            string[] sb = st.Split(Calriren.cx);
            if (sb.Length < 2) { MsgStr("Error", st); return; }
            switch (sb[0])
            {
                case "NAME":
                    if (sb.Length > 2 && sb[2] == "STORAGE")
                    {
                        string result = sb.Length > 3 ? sb[3] : "";
                        if (result == "OK")
                        {
                            Calriren.UP_code    = Calriren.Int32(sb.ElementAtOrDefault(5) ?? "0");
                            Calriren.UP_name    = sb.ElementAtOrDefault(6) ?? "";
                            Calriren.UP_gu      = sb.ElementAtOrDefault(7) ?? "";
                            Calriren.Company    = Calriren.Int32(sb.ElementAtOrDefault(8) ?? "0");
                            Calriren.Company_name = sb.ElementAtOrDefault(9) ?? "";
                            Calriren.Storage    = Calriren.Int32(sb.ElementAtOrDefault(10) ?? "0");
                            Calriren.Storage_name = sb.ElementAtOrDefault(11) ?? "";
                            Calriren.UC_send    = "OK";
                            MsgStr("NAME", "OK:" + sb[2]);
                        }
                        else if (result == "ERR")
                        {
                            Calriren.UC_send = "WAITING";
                            MsgStr("NAME", "ERR:" + sb[2]);
                        }
                        else UserSend(sb);
                    }
                    else UserSend(sb);
                    break;
                case "EXEC":
                    if (sb.Length > 2 && sb[2] == "RET")
                    {
                        MsgStr("SQL", st);
                    }
                    break;
                case "END":
                    MsgStr("END", "CLOSE");
                    break;
                case "FILE":
                    MsgStr("FILE", st);
                    if (sb.Length > 2)
                    {
                        switch (sb[2])
                        {
                            case "E":
                                MsgStr("FILE", "Error");
                                break;
                            case "F":
                                FileSaveSet(sb.ElementAtOrDefault(3) ?? "", sb[1],
                                    sb.ElementAtOrDefault(6) ?? "",
                                    sb.ElementAtOrDefault(4) ?? "",
                                    sb.ElementAtOrDefault(5) ?? "");
                                break;
                            case "R":
                                switch (sb.ElementAtOrDefault(3) ?? "")
                                {
                                    case "SANG":
                                        Calriren_SANG_image(sb[1], sb.ElementAtOrDefault(4) ?? "", sb.ElementAtOrDefault(5) ?? "");
                                        break;
                                    case "GERE":
                                        Calriren_GERE_image(sb[1], sb.ElementAtOrDefault(4) ?? "", sb.ElementAtOrDefault(5) ?? "");
                                        break;
                                    case "MAP":
                                        Calriren_MAP_image(sb[1], sb.ElementAtOrDefault(4) ?? "", sb.ElementAtOrDefault(5) ?? "");
                                        break;
                                }
                                break;
                            case "FR":
                                FileSendAsync(sb[0], sb[1], "",
                                    sb.ElementAtOrDefault(3) ?? "",
                                    sb.ElementAtOrDefault(4) ?? "");
                                break;
                            case "FW":
                                MsgStr("<up>", _m_rc + ":OK");
                                break;
                        }
                    }
                    break;
            }
        }

        public void Calriren_SANG_image(string rc, string fc, string fs)
        {
            SendImageFile("SANG", $"s{fc}_{fs}.jpg", rc, fc, fs, "상품이미지 존재안함");
        }

        public void Calriren_GERE_image(string rc, string fc, string fs)
        {
            SendImageFile("GERE", $"g{fc}_{fs}.jpg", rc, fc, fs, "고객이미지 존재안함");
        }

        public void Calriren_MAP_image(string rc, string fc, string fs)
        {
            SendImageFile("MAP", "map" + fc + ".jpg", rc, fc, fs, "보관위치 존재안함");
        }

        private void SendImageFile(string gu, string fileName, string rc, string fc, string fs, string errMsg)
        {
            try
            {
                string path = Path.Combine(Lorroren.GetImageDir(gu), fileName);
                string msg;
                if (File.Exists(path))
                {
                    long sz = new FileInfo(path).Length;
                    msg = rc == "FF"
                        ? $"FILE{Calriren.cx}F{Calriren.cx}{gu}{Calriren.cx}{path}{Calriren.cx}{sz}{Calriren.cx}{fc}{Calriren.cx}{fs}"
                        : $"FILE{Calriren.cx}{rc}{Calriren.cx}F{Calriren.cx}{gu}{Calriren.cx}{path}{Calriren.cx}{sz}{Calriren.cx}{fc}{Calriren.cx}{fs}";
                }
                else
                {
                    msg = rc == "FF"
                        ? $"FILE{Calriren.cx}E{Calriren.cx}{gu}{Calriren.cx}{fc}{Calriren.cx}{fs}{Calriren.cx}{errMsg}"
                        : $"FILE{Calriren.cx}{rc}{Calriren.cx}E{Calriren.cx}{gu}{Calriren.cx}{fc}{Calriren.cx}{fs}{Calriren.cx}{errMsg}";
                }
                EncryptSend(msg);
            }
            catch (Exception ex)
            {
                MsgStr("msg>", ex.Message);
            }
        }

        private void FileSaveSet(string gu, string rc, string fc, string fn, string sz)
        {
            if (!int.TryParse(sz, out int fsz)) return;
            _cFiles = new ClientFiles();
            string dd = _cFiles.Savefile(gu, rc, fc, fn, fsz);
            if (dd != "E")
            {
                _bFiles = true;
                EncryptSend(dd);
            }
        }

        private async Task FileSendAsync(string gu, string rc, string fc, string fn, string sz)
        {
            _m_rc = rc;
            try
            {
                using var fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                var buf = new byte[8192];
                int n;
                while ((n = await fs.ReadAsync(buf)) > 0)
                {
                    await _mClient.SendRawAsync(buf, 0, n);
                    await Task.Delay(1);
                }
            }
            catch (Exception ex)
            {
                MsgStr("msg>", ex.Message);
            }
        }

        private string HostNameLocalIP()
        {
            try
            {
                string host = Dns.GetHostName();
                string ip = Dns.GetHostEntry(host).AddressList
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";
                return $"{Calriren.cx}{host}{Calriren.cx}{ip}";
            }
            catch { return $"{Calriren.cx}{Calriren.cx}"; }
        }

        private void UserSend(string[] sb)
        {
            string dd =
                "NAME" + Calriren.cx + sb[1] + Calriren.cx + "STORAGE" + Calriren.cx + Calriren.UC_send + Calriren.cx +
                "socket" + Calriren.cx + "1.5.6" + Calriren.cx +
                "Ta" + Calriren.UP_code + Calriren.cx + Calriren.UP_name + Calriren.cx +
                HostNameLocalIP();
            EncryptSend(dd);
        }

        private void TcpClient_Err(object? sender, string errNo, string errName)
        {
            if (errNo == "[sock]")
            {
                if (errName == "[connect]")
                {
                    MsgStr("sock", "connect");
                    _bConnected = true;
                }
                else if (errName == "[close]")
                {
                    MsgStr("sock", "close");
                    _bConnected = false;
                    _bFiles = false;
                }
                else
                    MsgStr("msg>", errNo + ":" + errName);
            }
            else
            {
                MsgStr("msg>", errNo + ":" + errName);
            }
        }

        private void MsgStr(string gu, string st)
        {
            MsgEvent?.Invoke(gu, st);
        }
    }

    // 수신 파일 처리
    public class ClientFiles
    {
        public string m_Rc = "";
        private string m_Gu = "";
        private string m_Fn = "";
        private int m_Sz = 0;
        private int m_Cur = 0;
        private FileStream? _fs;

        public string Savefile(string gu, string rc, string fc, string fn, int sz)
        {
            m_Rc = rc;
            m_Gu = gu;
            m_Fn = fn;
            m_Sz = sz;
            m_Cur = 0;
            try
            {
                string dir = Lorroren.GetImageDir(gu);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string fname = Path.GetFileName(fn.Replace('\\', '/'));
                string localPath = Path.Combine(dir, fname);
                _fs = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                m_Cur = 0;
                return "FILE" + Calriren.cx + "FR" + Calriren.cx + m_Fn + Calriren.cx + m_Sz + Calriren.cx + "파일전송대기중";
            }
            catch (Exception ex)
            {
                Calriren.Log("ClientFiles.Savefile Error: " + ex.Message);
                return "E";
            }
        }

        public string ByteToFile(byte[] bb)
        {
            try
            {
                _fs?.Write(bb, 0, bb.Length);
                m_Cur += bb.Length;
                if (m_Cur >= m_Sz) return "OK";
                return m_Cur.ToString();
            }
            catch (Exception ex)
            {
                Calriren.Log("ClientFiles.ByteToFile Error: " + ex.Message);
                return "E";
            }
        }

        public string Close()
        {
            _fs?.Flush();
            _fs?.Close();
            _fs = null;
            return "FILE" + Calriren.cx + m_Rc + Calriren.cx + "FW" + Calriren.cx + m_Fn + Calriren.cx + m_Sz + Calriren.cx + "전송완료";
        }
    }
}
