/*
 * Helpers that find and talk to the local Node server of one install folder. Port settles the port
 * from the PORT environment variable and the folder's ayarlar.cmd. ListenerPid maps a port to its
 * owning process through the Windows TCP tables, and ImagePath with Mine decide whether a process
 * is the node.exe under that folder's runtime. Call makes a single HTTP request, Proof uses it to
 * check that the server knows the key from masaustu.anahtar, and Number pulls integers out of JSON
 * replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

internal static class Local
{
    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable", SetLastError = true)]
    static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

    public static bool IsAdmin()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Scans ayarlar.cmd for lines such as set "PORT=3100". Outer quotes are trimmed, then the "set
    /// " prefix, then quotes again, leaving PORT=3100 and the value 3100. The prefix and name
    /// compare without case, the last matching line wins, and a missing or unreadable file yields
    /// an empty string.
    /// </summary>
    public static string Setting(string root, string name)
    {
        string value = "";
        try
        {
            foreach (string raw in File.ReadAllLines(Path.Combine(root, "ayarlar.cmd")))
            {
                string line = raw.Trim().Trim('"');
                if (!line.StartsWith("set ", StringComparison.OrdinalIgnoreCase)) continue;
                line = line.Substring(4).Trim().Trim('"');
                if (line.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    value = line.Substring(name.Length + 1).Trim();
            }
        }
        catch (Exception)
        {
        }
        return value;
    }

    /// <summary>
    /// The settings file wins over the environment: with PORT=4000 in the environment and set
    /// PORT=3100 in the file, the result is 3100. A non-numeric value or one outside 1..65535 is
    /// skipped, so PORT=70000 keeps the previous choice.
    /// </summary>
    public static int Port(string root)
    {
        int port = AppStrings.Port;
        int parsed;
        if (int.TryParse(Environment.GetEnvironmentVariable(AppStrings.PortEnv), out parsed) && parsed > 0 && parsed < 65536)
            port = parsed;
        if (int.TryParse(Setting(root, AppStrings.PortEnv), out parsed) && parsed > 0 && parsed < 65536)
            port = parsed;
        return port;
    }

    public static string Node(string root)
    {
        // GetFullPath normalises the path so that Mine can compare it as text with a process image
        // path.
        return Path.GetFullPath(Path.Combine(root, "runtime\\node.exe"));
    }

    public static string Key(string root)
    {
        try
        {
            return File.ReadAllText(Path.Combine(root, "masaustu.anahtar")).Trim();
        }
        catch (IOException)
        {
            return "";
        }
        catch (UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the full executable path of a process, or null when the process cannot be opened or
    /// queried. The handle is closed in the finally block once it has been opened.
    /// </summary>
    public static string ImagePath(int pid)
    {
        IntPtr process = OpenProcess(4096u, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            StringBuilder name = new StringBuilder(1024);
            int size = name.Capacity;
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, so only that many are taken.
            return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// True only for a process whose image path, normalised and compared without case, equals this
    /// root's runtime\node.exe. A node started from another folder is not counted.
    /// </summary>
    public static bool Mine(string root, int pid)
    {
        if (pid <= 0) return false;
        string path = ImagePath(pid);
        try
        {
            return path != null && Path.GetFullPath(path).Equals(Node(root), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Each Process object is disposed after the check, and the result holds only the ids.
    /// </summary>
    public static List<int> OurNodes(string root)
    {
        List<int> pids = new List<int>();
        foreach (Process process in Process.GetProcessesByName("node"))
        {
            using (process)
            {
                if (Mine(root, process.Id)) pids.Add(process.Id);
            }
        }
        return pids;
    }

    public static string ProgramName(int pid)
    {
        try
        {
            using (Process process = Process.GetProcessById(pid))
                return process.ProcessName + ".exe";
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static int ListenerPid(int port)
    {
        // Checks IPv4 (2) and then IPv6 (23). The row size and the offsets of the port and
        // owning-pid fields differ between the two row layouts.
        foreach (int family in new int[] { 2, 23 })
        {
            int rowSize = family == 2 ? 24 : 56;
            int portOffset = family == 2 ? 8 : 20;
            int pidOffset = family == 2 ? 20 : 52;
            int size = 0;
            // The first call, made with no buffer, only reports the needed size. If the table
            // grows before the second call, that call fails and the family is skipped.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 3, 0u);
            if (size <= 0) continue;
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                // continue still passes through finally, so the buffer is freed; the return inside
                // the loop does the same.
                if (GetExtendedTcpTable(table, ref size, false, family, 3, 0u) != 0u) continue;
                int count = Marshal.ReadInt32(table);
                for (int i = 0; i < count; i++)
                {
                    // Rows start after the 4-byte entry count at the head of the table.
                    IntPtr row = new IntPtr(table.ToInt64() + 4L + (long)i * rowSize);
                    int raw = Marshal.ReadInt32(row, portOffset);
                    // The port is stored in network byte order in the low two bytes, so the bytes
                    // are swapped: 3000 (0x0BB8) reads as 0xB80B and comes back as 0x0BB8.
                    int rowPort = (raw & 255) << 8 | raw >> 8 & 255;
                    if (rowPort == port) return Marshal.ReadInt32(row, pidOffset);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
        // 0 means neither table has a row for that port.
        return 0;
    }

    /// <summary>
    /// Returns the HTTP status and fills body, also for error statuses such as 404, whose body is
    /// read from the WebException response. 0 means no response arrived, for example on timeout, a
    /// refused connection or an I/O failure. The timeout in milliseconds applies to both the
    /// connection and the reads.
    /// </summary>
    public static int Call(string method, string url, string key, int timeout, out string body)
    {
        body = "";
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            // A null proxy sends requests straight to the given address instead of through a
            // system proxy.
            request.Proxy = null;
            request.KeepAlive = false;
            if (!string.IsNullOrEmpty(key)) request.Headers.Add("X-Mola-Desktop", key);
            if (method == "POST")
            {
                // POST always sends an empty JSON object as its body.
                byte[] payload = Encoding.UTF8.GetBytes("{}");
                request.ContentType = "application/json";
                request.ContentLength = payload.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(payload, 0, payload.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                body = reader.ReadToEnd();
                return (int)response.StatusCode;
            }
        }
        catch (WebException ex)
        {
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response == null) return 0;
            try
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    body = reader.ReadToEnd();
            }
            catch (Exception)
            {
            }
            return (int)response.StatusCode;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} gives "0aff".
    /// </summary>
    public static string Hex(byte[] bytes)
    {
        StringBuilder text = new StringBuilder();
        foreach (byte b in bytes) text.Append(b.ToString("x2"));
        return text.ToString();
    }

    /// <summary>
    /// Challenge-response check: a fresh 16-byte random nonce (32 hex characters) is sent. The
    /// server must answer with the HMAC-SHA256 of "mola-masaustu-kanit:" plus the nonce, keyed with
    /// the given key, as 64 lowercase hex characters. An empty key, a non-200 reply or a reply
    /// without that field returns false.
    /// </summary>
    public static bool Proof(string origin, string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        byte[] nonceBytes = new byte[16];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            random.GetBytes(nonceBytes);
        string nonce = Hex(nonceBytes);

        string body;
        if (Call("GET", origin + "/api/desktop/kanit?n=" + nonce, null, 1500, out body) != 200) return false;
        // Only lowercase hex is accepted, matching what Hex produces for the expected value.
        Match match = Regex.Match(body, "\"kanit\"\\s*:\\s*\"([0-9a-f]{64})\"");
        if (!match.Success) return false;

        string expected;
        using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            expected = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("mola-masaustu-kanit:" + nonce)));

        string received = match.Groups[1].Value;
        int difference = 0;
        // Differences are ORed over all 64 characters instead of returning at the first mismatch,
        // so the time taken does not depend on how many leading characters match.
        for (int i = 0; i < 64; i++) difference |= expected[i] ^ received[i];
        return difference == 0;
    }

    /// <summary>
    /// Returns the first "name": digits value in the text. It returns -1 when the field is missing,
    /// is not an unsigned integer, or is too large for int, and treats a null json as empty.
    /// </summary>
    public static int Number(string json, string name)
    {
        Match match = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*(\\d+)");
        int value;
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out value)) return -1;
        return value;
    }
}
