/*
 * Stand-in for the studio's MCP pipe, for trying and testing obvario; it is not the studio. At each
 * start it makes a fresh random pipe name and token, writes them to mcp-endpoint.json in the
 * --user-data folder, then serves that pipe to one client at a time for as long as it runs: it
 * answers a hello that carries its token with the welcome proof obvario checks, closes without a
 * reply on any other first line, and then writes back every further line unchanged.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

static class Studio
{
    static int Main(string[] args)
    {
        string userData = null;
        foreach (string a in args)
            if (a.StartsWith("--user-data=", StringComparison.Ordinal)) userData = a.Substring(12);
        if (string.IsNullOrEmpty(userData))
        {
            Console.Error.WriteLine("[studio] Missing --user-data=<folder>.");
            return 1;
        }

        string pipe = "obvario-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(userData);
        File.WriteAllText(Path.Combine(userData, "mcp-endpoint.json"),
            "{\"pipe\":\"" + pipe + "\",\"token\":\"" + token + "\"}", new UTF8Encoding(false));
        Console.WriteLine("[studio] Serving " + pipe + " for " + userData);

        while (true)
        {
            using (NamedPipeServerStream server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1))
            {
                server.WaitForConnection();
                try { Serve(server, token); }
                catch (IOException) { }
            }
        }
    }

    static void Serve(Stream s, string token)
    {
        StreamReader reader = new StreamReader(s, new UTF8Encoding(false));
        StreamWriter writer = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        Match hello = Regex.Match(reader.ReadLine() ?? "",
            "^\\{\"t\":\"hello\",\"v\":2,\"token\":\"([0-9a-f]{64})\",\"nonce\":\"([0-9a-f]{32})\"\\}$");
        if (!hello.Success || hello.Groups[1].Value != token) return;

        byte[] mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(token),
            Encoding.UTF8.GetBytes("obvario-server:" + hello.Groups[2].Value));
        writer.WriteLine("{\"t\":\"welcome\",\"mac\":\"" + Convert.ToHexStringLower(mac) + "\"}");
        string line;
        while ((line = reader.ReadLine()) != null) writer.WriteLine(line);
    }
}
