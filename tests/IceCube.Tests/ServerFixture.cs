// One dedicated server for all tests, as stubs/Server builds it: the plug-in is loaded once through
// the loader stand-in (Harmony patches must be applied once per process). The portal is a loopback
// listener that records each request and answers it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using IceCube;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> {
}

public class ServerFixture {
    public readonly StringWriter Output = new StringWriter();
    public readonly List<(string Path, string Body)> Requests = new List<(string, string)>();
    public readonly Queue<string> PingReplies = new Queue<string>();
    public string ValidationReply = "Portal:Success:ok:77";

    public ServerFixture() {
        Environment.SetEnvironmentVariable("HARMONY_LOG_FILE", Path.Combine(Path.GetTempPath(), "harmony.log"));
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener portal = new HttpListener();
        portal.Prefixes.Add("http://127.0.0.1:" + port + "/");
        portal.Start();
        new Thread(() => Serve(portal)) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("WEB_REQUEST_HOST", "http://127.0.0.1:" + port);

        string config = Path.GetTempFileName();
        File.WriteAllText(config, string.Join("\n", "[ServerSettings]", "Name=Fixture Server", "GameMode=Siege",
            "[SiegeMode]", "NumberOfAI=4", "SiegeMapTimes=Outpost:25,Broken,Refinery:15",
            "[ArenaMode]", "NumberOfAI=6", "ArenaMapTimes=Pit:10",
            "[Elvevia]", "EnableDynamicBotCount=true", "vsAIOffset=1.5", "WarToken=secret", "MapList=Refinery,Pit,Glacier"));
        Console.SetOut(Output);
        DedicatedServer.Start(config);
        Chainloader.LoadPlugins(typeof(Plugin).Assembly.Location);
        DedicatedServer.CreateBots();
    }

    private void Serve(HttpListener portal) {
        while (true) {
            HttpListenerContext context = portal.GetContext();
            string path = context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string reply;
            lock (Requests) {
                Requests.Add((path, body));
                if (path.EndsWith("test.php"))
                    reply = ValidationReply;
                else if (path.EndsWith("serverInput.php"))
                    reply = "Stats received";
                else if (body.Contains("\"ping\":true"))
                    reply = PingReplies.Count > 0 ? PingReplies.Dequeue() : "";
                else
                    reply = body.Contains("\"no\"") ? "Error not in a faction" : "Joined the war";
            }
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
            context.Response.Close();
        }
    }

    /// <summary>
    /// Runs frames (a twentieth of a second each, ten milliseconds apart) until the condition holds.
    /// </summary>
    public bool RunFrames(Func<bool> until) {
        for (int i = 0; i < 1000 && !until(); i++) {
            Engine.Frame(0.05f);
            Thread.Sleep(10);
        }
        return until();
    }

    /// <summary>
    /// What the server printed while the action ran and, where a text is given, the frames after
    /// it until the server has printed that text.
    /// </summary>
    public string Said(Action action, string until = null) {
        int mark = Output.ToString().Length;
        action();
        if (until != null)
            RunFrames(() => Output.ToString().IndexOf(until, mark) >= 0);
        return Output.ToString().Substring(mark);
    }

    /// <summary>
    /// The body of the first request to the page, holding the text, that arrives after the action,
    /// with frames run until it does.
    /// </summary>
    public string NextRequest(string page, string containing, Action action) {
        int mark;
        lock (Requests)
            mark = Requests.Count;
        action();
        string body = null;
        RunFrames(() => {
            lock (Requests)
                body = Requests.Skip(mark).Where(r => r.Path.EndsWith(page) && r.Body.Contains(containing)).Select(r => r.Body).FirstOrDefault();
            return body != null;
        });
        return body;
    }

    public void Idle() {
        GameplayManager.Instance.CurrentGameState = GameplayState.IDLE;
        GameplayManager.Instance.GameTimeElapsed = 0;
    }

    public static PlayerInfo Player(string name) {
        return PlayerManager.Instance.FindPlayerByName(name);
    }
}
