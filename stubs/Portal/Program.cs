/*
 * Stand-in for the web portal that the plug-in talks to, serving on 127.0.0.1:PORT the three
 * addresses that RSIDataTransport puts to, and printing each request body and its reply.
 * - /automation/test.php: validation; "Portal:Success:Validated:REF" when Passcode equals TOKEN.
 * - /warroom/adminFunctions.php: a ping gets the next line typed on standard input (such as
 *   "chat;hello" or "map;x"), or an empty reply; a war request joins or leaves a faction.
 * - /warroom/serverInput.php: the end-of-match statistics; the reply tells what it read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

if (args.Length != 2) {
    Console.WriteLine("usage: dotnet run --project stubs/Portal -- PORT TOKEN");
    return 1;
}
ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
new Thread(() => {
    for (string line; (line = Console.ReadLine()) != null;)
        typed.Enqueue(line);
}) { IsBackground = true }.Start();

Dictionary<string, string> factions = new Dictionary<string, string>();
int nextReference = 100;
HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
Console.WriteLine("Portal listening on 127.0.0.1:" + args[0]);
while (true) {
    HttpListenerContext context = listener.GetContext();
    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
    string reply;
    try {
        reply = Answer(context.Request.Url.AbsolutePath, JsonDocument.Parse(body).RootElement);
    } catch (Exception e) {
        reply = "Error " + e.Message;
    }
    Console.WriteLine("PUT " + context.Request.Url.AbsolutePath + " " + body + Environment.NewLine + "  -> " + reply);
    byte[] bytes = Encoding.UTF8.GetBytes(reply);
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

string Answer(string path, JsonElement form) {
    switch (path) {
        case "/automation/test.php":
            if (form.GetProperty("Passcode").GetString() != args[1])
                return "Portal:Failed:Wrong passcode";
            return "Portal:Success:Validated:" + Interlocked.Increment(ref nextReference);
        case "/warroom/adminFunctions.php":
            if (form.TryGetProperty("ping", out _))
                return typed.TryDequeue(out string line) ? line : "";
            string name = form.GetProperty("Username").GetString();
            string faction = form.GetProperty("join").GetString().ToUpperInvariant();
            if (faction == "NO")
                return factions.Remove(name) ? name + " has left the war." : "Error " + name + " is in no faction.";
            if (factions.GetValueOrDefault(name) == faction)
                return "Error " + name + " is already with " + faction + ".";
            factions[name] = faction;
            return name + " has joined the war with " + faction + ".";
        case "/warroom/serverInput.php":
            JsonElement[] teams = form.GetProperty("team").EnumerateArray().ToArray();
            return string.Format("Stats received: map {0}, {1} teams, {2} players, {3} kills, {4} movement snapshots",
                form.GetProperty("map").GetString(), teams.Length, teams.Sum(t => t.GetProperty("players").GetArrayLength()),
                form.GetProperty("killLog").GetArrayLength(), form.GetProperty("moveLog").GetArrayLength());
        default:
            return "Error no such page";
    }
}
