/*
 * Finds a pipe name and token in an endpoint file under a user-data folder, connects to that pipe
 * and checks that the other side holds the same token. It sends the token with a fresh random
 * nonce and accepts only a reply carrying the HMAC-SHA256 of a fixed prefix plus that nonce, keyed
 * by the token. Main then copies standard input to the pipe on a background thread and the pipe to
 * standard output, and exits with 0 when either direction ends. Every earlier failure writes one
 * message to standard error and returns 1.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.IO.Pipes;

static class ObvaRio
{
    const string NotRunning = "Privobex Studio is not running, or \"External AI apps (MCP)\" is turned off in its AI settings. Start Privobex Studio, turn it on, then restart this app.";
    const string ProofPrefix = "obvario-server:";

    static int Fail(string message)
    {
        // Any exception from writing to standard error is swallowed, so Fail still returns exit
        // code 1.
        try { Console.Error.WriteLine("[obvario] " + message); }
        catch { }
        return 1;
    }

    static string Hex(byte[] b)
    {
        // Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff", the form the
        // token and welcome patterns require.
        StringBuilder sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // Constant-time ASCII comparison (lengths are fixed for these values).
    static bool SameText(string a, string b)
    {
        if (a.Length != b.Length) return false;
        int d = 0;
        // The loop never stops early, and d stays 0 only if every pair matches; 'a' against 'b'
        // leaves 3.
        for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
        return d == 0;
    }

    /// <summary>
    /// Reads a byte at a time so nothing past the newline is consumed, and returns null on timeout,
    /// end of stream, read error or max bytes without a newline.
    /// </summary>
    static string ReadLine(Stream s, int max, int timeoutMs)
    {
        MemoryStream ms = new MemoryStream();
        byte[] one = new byte[1];
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (ms.Length < max)
        {
            // Recomputed for each byte, so the whole line shares one deadline.
            int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (remaining <= 0) return null;
            Task<int> rt = s.ReadAsync(one, 0, 1);
            try { if (!rt.Wait(remaining)) return null; }
            catch { return null; }
            if (rt.Result != 1) return null;
            if (one[0] == 10) return Encoding.UTF8.GetString(ms.ToArray()).TrimEnd('\r');
            ms.WriteByte(one[0]);
        }
        return null;
    }

    static void Pump(Stream from, Stream to)
    {
        // Flushing after each chunk hands every message on at once instead of waiting for a full
        // buffer.
        byte[] buf = new byte[65536];
        try
        {
            int n;
            while ((n = from.Read(buf, 0, buf.Length)) > 0)
            {
                to.Write(buf, 0, n);
                to.Flush();
            }
        }
        catch { }
    }

    static int Main(string[] args)
    {
        string userData = null;
        foreach (string a in args)
            if (a.StartsWith("--user-data=", StringComparison.Ordinal)) userData = a.Substring(12);
        // Accepts only a drive-rooted path such as "C:\Users\x" with no NUL, CR or LF.
        if (string.IsNullOrEmpty(userData) || !Regex.IsMatch(userData, @"^[A-Za-z]:\\[^\0\r\n]*$"))
            return Fail("Missing --user-data=<folder>. Copy the configuration again from Privobex Studio.");

        string json;
        try
        {
            FileInfo info = new FileInfo(Path.Combine(userData, "mcp-endpoint.json"));
            // A file over 4096 bytes is refused before it is read.
            if (!info.Exists || info.Length > 4096) return Fail(NotRunning);
            json = File.ReadAllText(info.FullName, new UTF8Encoding(false));
        }
        catch { return Fail(NotRunning); }

        // Pattern search, not a JSON parser: the pipe name needs exactly 32 lowercase hex digits
        // and the token 64.
        Match pm = Regex.Match(json, "\"pipe\"\\s*:\\s*\"(obvario-[0-9a-f]{32})\"");
        Match tm = Regex.Match(json, "\"token\"\\s*:\\s*\"([0-9a-f]{64})\"");
        if (!pm.Success || !tm.Success) return Fail(NotRunning);

        NamedPipeClientStream client = new NamedPipeClientStream(".", pm.Groups[1].Value,
            PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        try { client.Connect(3000); }
        catch { return Fail(NotRunning); }

        byte[] rnd = new byte[16];
        using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(rnd);
        // 16 random bytes give a 32-character nonce.
        string nonce = Hex(rnd);
        byte[] hello = new UTF8Encoding(false).GetBytes(
            "{\"t\":\"hello\",\"v\":2,\"token\":\"" + tm.Groups[1].Value + "\",\"nonce\":\"" + nonce + "\"}\n");
        try { client.Write(hello, 0, hello.Length); client.Flush(); }
        catch { return Fail(NotRunning); }

        // The reply must arrive within 5000 ms in at most 512 bytes.
        string welcome = ReadLine(client, 512, 5000);
        Match wm = welcome == null ? null :
            Regex.Match(welcome, @"^\{""t"":""welcome"",""mac"":""([0-9a-f]{64})""\}$");
        string expected;
        // The key is the token's hex text as UTF-8, not the bytes it encodes.
        using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(tm.Groups[1].Value)))
            expected = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(ProofPrefix + nonce)));
        if (wm == null || !wm.Success || !SameText(wm.Groups[1].Value, expected)) return Fail(NotRunning);

        Stream stdin = Console.OpenStandardInput();
        Stream stdout = Console.OpenStandardOutput();
        // A background thread will not keep the process alive, and Environment.Exit ends both
        // directions once either stream closes.
        new Thread(delegate()
        {
            Pump(stdin, client);
            Environment.Exit(0);
        }) { IsBackground = true }.Start();
        Pump(client, stdout);
        Environment.Exit(0);
        return 0;
    }
}
