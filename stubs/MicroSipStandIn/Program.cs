// Stand-in for the MicroSIP softphone (an outside program) that MicroSipExecutablePath points at. It
// plays only MicroSIP's part toward the connector: the first start keeps running until "/exit"; a
// later start hands its command line to the running instance (as MicroSIP does) and ends. Commands:
// a number to dial, /answer, /hangupall, /hangupincoming, /transfer:<number>, /dtmf:<digits>, /exit,
// and /incoming:<number> (stand-in only: a call arrives). Each call is kept in Calls.xml beside
// microsip.ini; the [Settings] commands cmdIncomingCall, cmdCallStart, cmdCallAnswer and cmdCallEnd are run with the
// other party's number appended, and with autoRecording=1 an ended call leaves a short silent WAV
// file "yyyyMMdd_HHmmss_<in|out>_<number>.wav" in recordingPath. No SIP, no audio.
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

// Keeps one running phone per folder. A named mutex, whose name is derived from the upper-cased
// base directory, shows a later start that an instance already runs. That later start then writes
// its arguments, joined by newlines, to the pipe of the same name and exits. The first start
// handles its own arguments, then serves one pipe client at a time, splitting each message back
// into trimmed commands until /exit sets Quit. StandInPhone holds at most one current call: Begin
// ends any open call first, and each change is saved to Calls.xml before the matching hook runs.
var folder = AppContext.BaseDirectory;
var pipeName = "MicroSipStandIn-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder.ToUpperInvariant())))[..16];
using var instance = new Mutex(false, pipeName);
bool running;
try
{
    running = !instance.WaitOne(0);
}
catch (AbandonedMutexException)
{
    running = false;
}

if (running)
{
    using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
    client.Connect(10_000);
    using var writer = new StreamWriter(client);
    writer.Write(string.Join('\n', args));
    return;
}

var phone = new StandInPhone(folder);
phone.Handle(args);
while (!phone.Quit)
{
    using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1);
    server.WaitForConnection();
    using var reader = new StreamReader(server);
    phone.Handle(reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}

internal sealed class StandInPhone
{
    private readonly string _iniPath;
    private readonly string _callsPath;
    private readonly XDocument _calls;
    private XElement? _current;

    public StandInPhone(string folder)
    {
        _iniPath = Path.Combine(folder, "microsip.ini");
        _callsPath = Path.Combine(folder, "Calls.xml");
        if (!File.Exists(_iniPath))
        {
            File.WriteAllText(_iniPath, "[Settings]\r\n");
        }

        _calls = File.Exists(_callsPath) ? XDocument.Load(_callsPath) : new XDocument(new XElement("calls"));
    }

    public bool Quit { get; private set; }

    public void Handle(IEnumerable<string> commands)
    {
        foreach (var command in commands.Where(c => c.Length > 0))
        {
            var (verb, value) = command.IndexOf(':') is var colon and > 0 && command.StartsWith('/')
                ? (command[..colon], command[(colon + 1)..])
                : (command, string.Empty);
            switch (verb)
            {
                case "/exit":
                    End();
                    Quit = true;
                    break;
                case "/answer" when _current is { } call && (string?)call.Attribute("answer") is null:
                    call.SetAttributeValue("answer", Now());
                    Save();
                    RunHook("cmdCallAnswer", call);
                    break;
                case "/hangupall":
                case "/transfer":
                    End();
                    break;
                case "/hangupincoming" when _current is { } call && (string?)call.Attribute("answer") is null:
                    End();
                    break;
                case "/dtmf":
                    Console.WriteLine($"DTMF {value}");
                    break;
                case "/incoming":
                    Begin(value, "in");
                    break;
                default:
                    if (!verb.StartsWith('/'))
                    {
                        Begin(verb, "out");
                    }

                    break;
            }
        }
    }

    /// <summary>A dialled call is connected at once; an arriving one rings until answered.</summary>
    private void Begin(string target, string direction)
    {
        End();
        var number = target.Replace("sip:", string.Empty).Replace("tel:", string.Empty).Split('@')[0];
        _current = new XElement("call",
            new XAttribute("id", Guid.NewGuid().ToString("N")),
            new XAttribute("number", number),
            new XAttribute("name", string.Empty),
            new XAttribute("direction", direction),
            new XAttribute("start", Now()));
        if (direction == "out")
        {
            _current.SetAttributeValue("answer", Now());
        }

        _calls.Root!.AddFirst(_current);
        Save();
        RunHook(direction == "out" ? "cmdCallStart" : "cmdIncomingCall", _current);
    }

    private void End()
    {
        if (_current is not { } call)
        {
            return;
        }

        _current = null;
        call.SetAttributeValue("end", Now());
        Save();
        if ((string?)call.Attribute("answer") is { } answered && Setting("autoRecording") == "1" && Setting("recordingPath") is { Length: > 0 } folder)
        {
            var started = DateTimeOffset.Parse((string)call.Attribute("start")!).ToLocalTime();
            // The silent file lasts the seconds since the answer, clamped to 1–10: a 45-second
            // call leaves 10 seconds and a call ended at once leaves 1. MicroSIP's own recording
            // holds the call's audio for its whole length.
            var seconds = (int)Math.Clamp((DateTimeOffset.UtcNow - DateTimeOffset.Parse(answered)).TotalSeconds, 1, 10);
            var number = string.Concat(((string)call.Attribute("number")!).Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
            Directory.CreateDirectory(folder);
            WriteSilentWav(Path.Combine(folder, $"{started:yyyyMMdd_HHmmss}_{(string)call.Attribute("direction")!}_{number}.wav"), seconds);
        }

        RunHook("cmdCallEnd", call);
    }

    /// <summary>Runs the configured command with the other party's number appended, as MicroSIP does.</summary>
    private void RunHook(string key, XElement call)
    {
        var command = Setting(key);
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        var quoted = command.StartsWith('"') && command.IndexOf('"', 1) > 0;
        var split = quoted ? command.IndexOf('"', 1) : command.IndexOf(' ') is var space and > 0 ? space : command.Length;
        var file = quoted ? command[1..split] : command[..split];
        var arguments = $"{command[Math.Min(command.Length, split + 1)..].Trim()} \"{(string)call.Attribute("number")!}\"".Trim();
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Console.Error.WriteLine($"{key} ({file}) konnte nicht gestartet werden: {exception.Message}");
        }
    }

    /// <summary>A key of microsip.ini's [Settings] section, read fresh each time as MicroSIP's settings change.</summary>
    private string? Setting(string key)
    {
        var section = string.Empty;
        foreach (var line in File.ReadAllLines(_iniPath).Select(l => l.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
            }
            else if (section.Equals("Settings", StringComparison.OrdinalIgnoreCase) && line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                return line[(key.Length + 1)..].Trim();
            }
        }

        return null;
    }

    private void Save() => _calls.Save(_callsPath);

    private static string Now() => DateTimeOffset.UtcNow.ToString("O");

    /// <summary>8 kHz, 16-bit mono PCM silence.</summary>
    private static void WriteSilentWav(string path, int seconds)
    {
        const int SampleRate = 8000;
        var dataLength = SampleRate * 2 * seconds;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + dataLength);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataLength);
        writer.Write(new byte[dataLength]);
    }
}
