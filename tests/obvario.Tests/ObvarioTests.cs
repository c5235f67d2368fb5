/*
 * Runs the built obvario.dll and studio.dll as child processes through dotnet and checks their
 * standard streams and exit codes. Every refusal goes through AssertFails, which wants empty
 * stdout, exactly one stderr line and exit code 1. Endpoint files are written into a temp folder
 * that is also the processes' working folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

public class ObvarioTests
{
    const string NotRunning = "[obvario] Privobex Studio is not running, or \"External AI apps (MCP)\" is turned off in its AI settings. Start Privobex Studio, turn it on, then restart this app.";
    /// <summary>
    /// Fixed values in the same shape the studio makes: the pipe is "obvario-" plus 32 lowercase
    /// hex digits, and the token is 64 lowercase hex digits.
    /// </summary>
    const string Pipe = "obvario-0123456789abcdef0123456789abcdef";
    const string Token = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    const string Good = "{\"pipe\":\"" + Pipe + "\",\"token\":\"" + Token + "\"}";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    Process Start(string dll, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The dll is taken from beside the test assembly, where the build puts it.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi);
    }

    static void AssertFails(Process p, string expected)
    {
        // Closing stdin first means the process cannot be left waiting for input.
        p.StandardInput.Close();
        string err = p.StandardError.ReadToEnd();
        Assert.Equal("", p.StandardOutput.ReadToEnd());
        Assert.True(p.WaitForExit(10000));
        Assert.Equal(1, p.ExitCode);
        // Normalizing CRLF lets one expected string match on every OS.
        Assert.Equal(expected + "\n", err.Replace("\r\n", "\n"));
    }

    string Endpoint(string json)
    {
        // Where C:\data is rooted, Path.Combine returns it unchanged. Elsewhere it becomes a
        // folder with that literal name inside dir.
        Directory.CreateDirectory(Path.Combine(dir, @"C:\data"));
        File.WriteAllText(Path.Combine(dir, @"C:\data", "mcp-endpoint.json"), json);
        return @"--user-data=C:\data";
    }

    [Fact]
    public void MissingOrNotDriveRootedUserDataIsRefused()
    {
        const string missing = "[obvario] Missing --user-data=<folder>. Copy the configuration again from Privobex Studio.";
        AssertFails(Start("obvario.dll"), missing);
        AssertFails(Start("obvario.dll", "--user-data=/tmp/x"), missing);
    }

    [Fact]
    public void StudioNotRunningIsReported()
    {
        // No endpoint file, an upper-case token and a valid file with no pipe served all give the
        // same message.
        AssertFails(Start("obvario.dll", @"--user-data=C:\none"), NotRunning);
        AssertFails(Start("obvario.dll", Endpoint(Good.Replace(Token, Token.ToUpperInvariant()))), NotRunning);
        AssertFails(Start("obvario.dll", Endpoint(Good)), NotRunning);
    }

    [Fact]
    public void BridgeRelaysLinesBothWaysThroughTheStudio()
    {
        using Process studio = Start("studio.dll", @"--user-data=C:\data");
        try
        {
            // The studio prints this line only after writing the endpoint file, so the bridge
            // never starts before the file exists.
            Assert.StartsWith("[studio] Serving", studio.StandardOutput.ReadLine());
            using Process bridge = Start("obvario.dll", @"--user-data=C:\data");
            string[] lines = { "{\"jsonrpc\":\"2.0\",\"id\":1}", "{\"jsonrpc\":\"2.0\",\"id\":2}" };
            foreach (string line in lines) bridge.StandardInput.WriteLine(line);
            bridge.StandardInput.Flush();
            // The studio echoes every line, so the output must match the input in order.
            foreach (string line in lines) Assert.Equal(line, bridge.StandardOutput.ReadLine());
            bridge.StandardInput.Close();
            Assert.True(bridge.WaitForExit(10000));
            Assert.Equal(0, bridge.ExitCode);

            // An endpoint file over 4096 bytes is refused even while the studio serves its pipe.
            File.AppendAllText(Path.Combine(dir, @"C:\data", "mcp-endpoint.json"), new string(' ', 4096));
            AssertFails(Start("obvario.dll", @"--user-data=C:\data"), NotRunning);
        }
        finally { studio.Kill(); }
    }

    [Fact]
    public void PeerThatFailsTheProofIsRefused()
    {
        // Two runs: a welcome with a mac made under a wrong key, and a plain disconnect.
        foreach (bool reply in new[] { true, false })
        {
            using NamedPipeServerStream server = new NamedPipeServerStream(Pipe, PipeDirection.InOut, 1);
            Process bridge = Start("obvario.dll", Endpoint(Good));
            server.WaitForConnection();
            StreamReader reader = new StreamReader(server);
            // The real nonce is used so that only the key is wrong.
            string nonce = Regex.Match(reader.ReadLine(), "\"nonce\":\"([0-9a-f]{32})\"").Groups[1].Value;
            if (reply)
            {
                // "0011…" becomes "1111…", so the mac cannot match.
                byte[] mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(Token.Replace('0', '1')),
                    Encoding.UTF8.GetBytes("obvario-server:" + nonce));
                byte[] welcome = Encoding.UTF8.GetBytes("{\"t\":\"welcome\",\"mac\":\"" + Convert.ToHexStringLower(mac) + "\"}\n");
                server.Write(welcome, 0, welcome.Length);
                server.Flush();
            }
            else server.Disconnect();
            AssertFails(bridge, NotRunning);
        }
    }
}
