/*
 * Drives the program's private static members through reflection: Main end to end against real
 * windows, the loopback HTTP server, number parsing and OCR row reading. Lobby puts up a titled
 * Form with one Label per row on its own STA thread and returns once it is shown, so window search
 * and screen capture can see it. RunMain and FoundTitle clear the static _pokerHwnd first, so
 * every search starts with no window found. Send retries the port until something listens, which
 * lets a test start Main or ServeResultAsync and only then make its request.
 */
using System.Linq;
using Xunit;

// The tests share port 19847, the screen and the program's static window handle.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PokerTimerOcr.Tests;

public class ProgramTests
{
    [Fact]
    public async System.Threading.Tasks.Task Scan_ServesTheLobbyRowsAsJson_AndRegistersTheLinkScheme()
    {
        // Deleting the scheme key first means the final assertion passes only if this run of Main
        // registers it again; false keeps a missing key from throwing.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\pokertimerocr", false);
        using (new Lobby("Paf.se Poker", "20:00   15min   €5 Turbo NLH   €1,000 GTD", "21:30   1h 30min   €10 Deepstack Bounty PLO   €500"))
        using (new Lobby("Notes", "A window over the lobby"))
        {
            // Main is awaited only after the GET, because serving that one request is what lets it
            // finish.
            var main = RunMain();
            var response = await Send("GET");
            await main;
            Assert.EndsWith("\r\n\r\n[{\"seconds\":900,\"name\":\"\\u20AC5 Turbo\"},{\"seconds\":5400,\"name\":\"\\u20AC10 Deepstack Bounty\"}]", response);
        }
        using var command = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Classes\\pokertimerocr\\shell\\open\\command");
        // The registered open command must end with the quoted "%1" argument.
        Assert.EndsWith("\" \"%1\"", (string)command!.GetValue(""));
    }

    [Fact]
    public async System.Threading.Tasks.Task WindowChoice_TakesAnExactTitleOverALooseOne_AndNeverATable()
    {
        // None of these titles may be chosen; the log below must list every one of them in this
        // order.
        using (new Lobby("Paf.se Poker | Table 1"))
        using (new Lobby("Poker Level 3"))
        using (new Lobby("Texas Hold'em Poker"))
        using (new Lobby("Omaha Poker"))
        using (new Lobby("Svenska Spel Casino"))
        {
            var output = await CaptureConsole(RunMain);
            Assert.StartsWith("Could not find the poker lobby window.", output);
            var log = System.IO.File.ReadAllLines(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PokerTimerOcr_debug.txt"));
            Assert.Equal(new[] { "Window not found. Visible titles:", "Paf.se Poker | Table 1", "Poker Level 3", "Texas Hold'em Poker", "Omaha Poker", "Svenska Spel Casino" }, log);

            // A loose match such as "Poker Lounge" is taken once nothing better exists.
            using (new Lobby("Poker Lounge", "No tournaments"))
            {
                Assert.Equal("Poker Lounge", FoundTitle());
                // The exact "Coolbet.se" title wins over the looser "Poker Lounge" window that is
                // still open.
                using (new Lobby("Coolbet.se", "No tournaments"))
                {
                    Assert.Equal("Coolbet.se", FoundTitle());
                    // With a window found, Main gets past the search and fails on the rows
                    // instead, since the only row reads "No tournaments".
                    Assert.StartsWith("No tournament rows were detected.", await CaptureConsole(RunMain));
                }
            }
        }
    }

    [Fact]
    public async System.Threading.Tasks.Task Serve_AnswersThePreflight_ThenServesOneGet()
    {
        var serve = (System.Threading.Tasks.Task)Call("ServeResultAsync", "[1]");

        var preflight = await Send("OPTIONS");
        Assert.StartsWith("HTTP/1.1 204 No Content\r\n", preflight);
        Assert.Contains("Access-Control-Allow-Origin: *\r\n", preflight);
        Assert.Contains("Access-Control-Allow-Methods: GET, OPTIONS\r\n", preflight);
        // Answering the OPTIONS preflight must not end the serving task.
        Assert.False(serve.IsCompleted);

        var get = await Send("GET");
        Assert.StartsWith("HTTP/1.1 200 OK\r\n", get);
        // "[1]" is three bytes, hence the length of 3.
        Assert.Contains("Content-Length: 3\r\n", get);
        Assert.EndsWith("\r\n\r\n[1]", get);
        // The serving task must complete within two seconds of answering the GET.
        Assert.Same(serve, await System.Threading.Tasks.Task.WhenAny(serve, System.Threading.Tasks.Task.Delay(2000)));
    }

    [Theory]
    [InlineData("I5min", 15)]
    [InlineData("lO", 10)]
    [InlineData("", 0)]
    [InlineData("99999999999", 0)]
    public void ParseOcrInt_ReadsLookAlikeLetters(string text, int expected)
    {
        Assert.Equal(expected, (int)Call("ParseOcrInt", text));
    }

    /// <summary>
    /// The marker is always the last word and hIdx -1 means no hour word; "1","0","mi" joins digits
    /// to 10, "15mim" takes 15 from the marker word itself, and "20:00","min" gives 0.
    /// </summary>
    [Theory]
    [InlineData(10, -1, "1", "0", "mi")]
    [InlineData(15, -1, "15mim")]
    [InlineData(0, -1, "20:00", "min")]
    public void ExtractMinutes_ReadsTheNumberBeforeTheMarker(int expected, int hIdx, params string[] words)
    {
        // Each word's x position is just its index as a double.
        var list = words.Select((w, i) => ((double)i, w)).ToList();
        Assert.Equal(expected, (int)Call("ExtractMinutes", list, list.Count - 1, hIdx));
    }

    [Fact]
    public async System.Threading.Tasks.Task RunOcr_TurnsRowsIntoNamesAndSeconds()
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PokerTimerOcr.Tests.png");
        // Per the assertion, "h" alone counts as 3600 and "1h30" as 5400, the repeated Big Freeze
        // row appears once, and the last two rows yield nothing.
        var rows = new[]
        {
            "20:00   h   €5 Turbo NLH",
            "1h30   €10 Deep Stack",
            "15mim   €3 Big Freeze 6 NLH",
            "15mim   €3 Big Freeze 6 NLH",
            "10min   €2 6 Max NLH",
            "10min   €3 Daily |D123",
            "10min   €3 Sit  -  Go",
        };
        // The height gives 40 px per row plus a 20 px margin, matching rows drawn at y = 10 +
        // 40·i.
        using (var bmp = new System.Drawing.Bitmap(900, 40 * rows.Length + 20))
        using (var gfx = System.Drawing.Graphics.FromImage(bmp))
        using (var font = new System.Drawing.Font("DejaVu Sans", 16))
        {
            gfx.Clear(System.Drawing.Color.White);
            for (int i = 0; i < rows.Length; i++) gfx.DrawString(rows[i], font, System.Drawing.Brushes.Black, 10, 10 + 40 * i);
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        // Invoke returns object, so the task must be cast before awaiting.
        var candidates = await (System.Threading.Tasks.Task<System.Collections.Generic.List<TimerCandidate>>)Call("RunOcrAsync", path);

        Assert.Equal(new[] { "€5 Turbo 3600", "€10 Deep Stack 5400", "€3 Big Freeze 900", "€2 6 Max 600" },
            candidates.Select(c => c.Name + " " + c.Seconds));
    }

    static readonly System.Reflection.FieldInfo PokerHwnd =
        typeof(Program).GetField("_pokerHwnd", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

    /// <summary>
    /// Looks up a non-public static Program method by name; exceptions it throws arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    static object Call(string name, params object[] args) =>
        typeof(Program).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args)!;

    /// <summary>Main, as a new process would start it: with no window found yet.</summary>
    static System.Threading.Tasks.Task RunMain()
    {
        PokerHwnd.SetValue(null, System.IntPtr.Zero);
        return (System.Threading.Tasks.Task)Call("Main", new object[] { new string[0] });
    }

    static string FoundTitle()
    {
        PokerHwnd.SetValue(null, System.IntPtr.Zero);
        Call("FindLobbyWindow");
        var title = new System.Text.StringBuilder(512);
        // Reads the title of the handle FindLobbyWindow stored, up to the builder's 512-character
        // capacity.
        Call("GetWindowText", PokerHwnd.GetValue(null), title, title.Capacity);
        return title.ToString();
    }

    static async System.Threading.Tasks.Task<string> CaptureConsole(System.Func<System.Threading.Tasks.Task> run)
    {
        var output = new System.IO.StringWriter();
        var console = System.Console.Out;
        // The finally block restores the console even when the run throws.
        System.Console.SetOut(output);
        try { await run(); }
        finally { System.Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>One request on a new connection to 127.0.0.1:19847, tried until the port answers.</summary>
    static async System.Threading.Tasks.Task<string> Send(string method)
    {
        // A refused connection is retried up to 100 times at 200 ms, about 20 seconds; the next
        // failure propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                await client.ConnectAsync(System.Net.IPAddress.Loopback, 19847);
                using var stream = client.GetStream();
                var request = System.Text.Encoding.ASCII.GetBytes(method + " / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                await stream.WriteAsync(request, 0, request.Length);
                // Reading to the end returns only once the server closes the connection.
                return await new System.IO.StreamReader(stream, System.Text.Encoding.UTF8).ReadToEndAsync();
            }
            catch (System.Net.Sockets.SocketException) when (attempt < 100)
            {
                await System.Threading.Tasks.Task.Delay(200);
            }
        }
    }

    /// <summary>A real X window: a Form titled like a lobby, a Label a row, on a thread of its own.</summary>
    sealed class Lobby : System.IDisposable
    {
        readonly System.Threading.ManualResetEventSlim _shown = new System.Threading.ManualResetEventSlim();
        readonly System.Threading.Thread _thread;
        System.Windows.Forms.Form? _form;

        public Lobby(string title, params string[] rows)
        {
            _thread = new System.Threading.Thread(() =>
            {
                // 40 px per row plus 40 px, so every label fits.
                _form = new System.Windows.Forms.Form { Text = title, Width = 900, Height = 40 * rows.Length + 40 };
                for (int i = 0; i < rows.Length; i++)
                {
                    _form.Controls.Add(new System.Windows.Forms.Label
                    {
                        Text = rows[i], AutoSize = true, Left = 10, Top = 10 + 40 * i, Font = new System.Drawing.Font("DejaVu Sans", 16)
                    });
                }
                _form.Shown += (s, e) => _shown.Set();
                // Application.Run blocks this thread until the form closes.
                System.Windows.Forms.Application.Run(_form);
            });
            // Windows Forms needs a single-threaded apartment thread.
            _thread.SetApartmentState(System.Threading.ApartmentState.STA);
            _thread.Start();
            // Shown fires after the form is displayed, so the constructor waits for a visible
            // window, for at most 10 seconds.
            _shown.Wait(10000);
        }

        public void Dispose()
        {
            // Close must run on the form's own thread; closing ends Application.Run so the Join
            // can return.
            _form!.Invoke(new System.Action(_form.Close));
            _thread.Join(10000);
        }
    }
}
