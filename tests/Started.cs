using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The one start of the plug-in that every test shares, as the game loads it once: in a new working
// folder whose settings file holds the earlier defaults, with the update check answered by a server
// on this machine.
static class Started
{
    public static readonly string StartLog;
    public static readonly string WebBase;

    static Started()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("skilldrasil").FullName);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/pritarex.skilldrasil.cfg", "[Progression]\nFirstPointXp = 80\nCostExponent = 1.5\n");
        WebBase = ReleaseServer.Start();
        Environment.SetEnvironmentVariable("STUB_WEB_BASE", WebBase);
        StartLog = Capture(() => Host.Start("character.txt"));
    }

    public static string Capture(Action action)
    {
        var old = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        try { action(); }
        finally { System.Console.SetOut(old); }
        return output.ToString();
    }

    // Typed lines, as the host reads them; what they printed.
    public static string Run(params string[] lines) => Capture(() => { foreach (var line in lines) Host.Do(line); });

    // What shows the game's console, a text input, the menu, chat or the inventory.
    public static readonly Action<bool>[] Overlays =
    {
        v => global::Console.s_visible = v, v => TextInput.s_visible = v, v => Menu.s_visible = v,
        v => Chat.instance.m_hasFocus = v, v => InventoryGui.s_visible = v,
    };

    // A new console with devcommands on.
    public static void Cheats()
    {
        global::Console.instance = new global::Console();
        Run("devcommands");
    }

    // Into the world with a character file of these lines.
    public static string Play(params string[] characterLines)
    {
        Host.CharacterFile = Path.GetTempFileName();
        File.WriteAllLines(Host.CharacterFile, characterLines);
        return Run("play");
    }
}

// A releases server on a free loopback port, apart from Started so that it can answer while the
// plug-in starts.
static class ReleaseServer
{
    public static readonly List<string> Requests = new List<string>();
    public static string Body = "{\"tag_name\": \"v9.9.9\"}";

    // Answers Body to each request and notes the path asked for.
    public static string Start()
    {
        var url = "http://127.0.0.1:" + FreePort();
        var http = new HttpListener();
        http.Prefixes.Add(url + "/");
        http.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = http.GetContext();
                lock (Requests) Requests.Add(context.Request.Url.AbsolutePath);
                var body = Encoding.UTF8.GetBytes(Body);
                context.Response.ContentLength64 = body.Length;
                try { context.Response.OutputStream.Write(body); context.Response.Close(); }
                catch (HttpListenerException) { }   // the client gave up
            }
        }) { IsBackground = true }.Start();
        return url;
    }

    // a loopback port that nothing listens on
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
