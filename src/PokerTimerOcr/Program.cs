/*
 * Locates a visible poker lobby window by its title, brings it forward, copies its screen area to
 * a PNG in the temp folder and runs Windows OCR on that image to find tournament rows that carry a
 * euro buy-in and a printed duration. Main drives the steps in order: protocol registration,
 * window lookup into the shared _pokerHwnd field, screen capture, OCR parsing, then one local HTTP
 * response with the results as JSON. Parsing groups recognized words into rows by vertical
 * position, reads the name from the first euro word onward and the duration from words left of it,
 * and uses ParseOcrInt to read letters that look like digits. A debug text file in the temp folder
 * is rewritten with the recognized lines and parsed timers, or with matching window titles when no
 * lobby is found.
 */
using System.Linq;

namespace PokerTimerOcr;

internal class Program
{
    /// <summary>
    /// Win32 ShowWindow command that restores a minimized window to its normal size and position.
    /// </summary>
    private const int SW_RESTORE = 9;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowText(nint hWnd, System.Text.StringBuilder text, int count);

    /// <summary>
    /// Window handle chosen by FindLobbyWindow and read by Main; zero means no lobby window was
    /// found.
    /// </summary>
    private static nint _pokerHwnd;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc enumProc, nint lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetForegroundWindow(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool BringWindowToTop(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    /// <summary>
    /// Field order matches the Win32 RECT layout that GetWindowRect fills: left, top, right and
    /// bottom edges in screen coordinates.
    /// </summary>
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Callback for EnumWindows; returning true continues to the next top-level window and
    /// returning false stops the enumeration.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [System.STAThread]
    static async System.Threading.Tasks.Task Main(string[] args)
    {
        // Runs on every start, before the window search, so the protocol entry is written even
        // when no lobby is found later.
        RegisterProtocol();

        FindLobbyWindow();

        if (_pokerHwnd == System.IntPtr.Zero)
        {
            // debug: list all visible window titles containing a poker site name
            var debugTitles = new System.Collections.Generic.List<string>();
            // This scan is looser than FindLobbyWindow: any visible title containing one of the
            // substrings, in any case, is logged, so titles such as table windows show up too.
            EnumWindows((hWnd, _) =>
            {
                if (!IsWindowVisible(hWnd)) return true;
                var sb = new System.Text.StringBuilder(512);
                // The title is read into a buffer of at most 512 characters, so longer titles are
                // cut off.
                GetWindowText(hWnd, sb, sb.Capacity);
                var title = sb.ToString().Trim();
                if (!string.IsNullOrEmpty(title) &&
                    (title.IndexOf("poker", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     title.IndexOf("coolbet", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     title.IndexOf("paf", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     title.IndexOf("svenska", System.StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    debugTitles.Add(title);
                }
                return true;
            }, System.IntPtr.Zero);

            var debugPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PokerTimerOcr_debug.txt");
            // Overwrites the same debug file that RunOcrAsync writes after a successful scan, so
            // only the latest run is kept.
            System.IO.File.WriteAllLines(debugPath, new[] { "Window not found. Visible titles:" }.Concat(debugTitles));
            ShowMessage("Could not find the poker lobby window.\nMake sure the iPoker lobby is open (Svenska Spel, Paf.se, or Coolbet.se).\n\nDebug log: " + debugPath);
            return;
        }

        // The capture below copies screen pixels rather than the window's own content, so the
        // window is activated, restored and raised first, and the 800 ms pause leaves time for it
        // to come to the front and repaint.
        SetForegroundWindow(_pokerHwnd);
        ShowWindow(_pokerHwnd, SW_RESTORE);
        BringWindowToTop(_pokerHwnd);
        await System.Threading.Tasks.Task.Delay(800);

        GetWindowRect(_pokerHwnd, out var r);
        int w = r.Right - r.Left;
        int h = r.Bottom - r.Top;
        // A failed GetWindowRect call, whose return value is ignored, or a degenerate rectangle
        // ends the run here instead of creating an empty bitmap.
        if (w <= 0 || h <= 0)
        {
            ShowMessage("Could not get the poker window size.");
            return;
        }

        string pngPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PokerTimerOcr.png");
        using (var bmp = new System.Drawing.Bitmap(w, h))
        using (var gfx = System.Drawing.Graphics.FromImage(bmp))
        {
            // Copies the window's screen rectangle into the bitmap starting at its top-left
            // corner, so bitmap coordinates equal window-relative coordinates.
            gfx.CopyFromScreen(r.Left, r.Top, 0, 0, new System.Drawing.Size(w, h), System.Drawing.CopyPixelOperation.SourceCopy);
            // The image goes to a file because RunOcrAsync reopens it by path through the Windows
            // storage API.
            bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
        }

        System.Collections.Generic.List<TimerCandidate> results;
        try
        {
            results = await RunOcrAsync(pngPath);
        }
        catch (System.Exception ex)
        {
            // Any failure in decoding or recognition, including the missing-engine exception
            // thrown by RunOcrAsync, ends the run with a message.
            ShowMessage("OCR failed: " + ex.Message);
            return;
        }

        if (results == null || results.Count == 0)
        {
            ShowMessage("No tournament rows were detected. Try a clearer view of the lobby.");
            return;
        }

        // Properties are written with camelCase names, so Name is serialized as name and Seconds
        // as seconds.
        string json = System.Text.Json.JsonSerializer.Serialize(results, new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });

        // The process stays alive only while ServeResultAsync waits for a request; Main ends when
        // it returns.
        await ServeResultAsync(json);
    }

    /// <summary>
    /// Answers local HTTP requests with the JSON for up to 30 seconds. If the port cannot be bound,
    /// Start throws and the method returns without serving. A CORS preflight gets a 204 and the
    /// loop keeps waiting; the first request of any other kind, including an empty or unreadable
    /// one, gets the JSON and ends the loop.
    /// </summary>
    static async System.Threading.Tasks.Task ServeResultAsync(string json)
    {
        const int port = 19847;
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
        try { listener.Start(); } catch { return; }

        try
        {
            // Serve the JSON for up to 30s
            var deadline = System.DateTime.UtcNow.AddSeconds(30);
            bool served = false;
            System.Threading.Tasks.Task<System.Net.Sockets.TcpClient>? accept = null;
            while (!served && System.DateTime.UtcNow < deadline)
            {
                // Keeps the same accept task across polling rounds, so a timeout does not start a
                // second accept while one is still pending.
                accept ??= listener.AcceptTcpClientAsync();
                // The 500 ms wait bounds each round, so the 30-second deadline is checked at least
                // twice a second even when no client connects.
                var timeout = System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMilliseconds(500));
                if (await System.Threading.Tasks.Task.WhenAny(accept, timeout) == accept)
                {
                    var pending = accept;
                    // Cleared before awaiting so the next round starts a fresh accept after this
                    // connection is handled.
                    accept = null;
                    using var client = await pending;
                    using var stream = client.GetStream();
                    stream.ReadTimeout = 2000;

                    // Read the HTTP request
                    var buf = new byte[4096];
                    int read = 0;
                    try
                    {
                        // A single read of at most 4096 bytes; only the start of the request is
                        // needed to tell OPTIONS from other methods.
                        read = await stream.ReadAsync(buf, 0, buf.Length);
                    }
                    catch { }

                    var request = System.Text.Encoding.UTF8.GetString(buf, 0, read);

                    // Handle CORS preflight (OPTIONS)
                    if (request.StartsWith("OPTIONS", System.StringComparison.OrdinalIgnoreCase))
                    {
                        var corsResponse = "HTTP/1.1 204 No Content\r\n" +
                            "Access-Control-Allow-Origin: *\r\n" +
                            "Access-Control-Allow-Methods: GET, OPTIONS\r\n" +
                            "Access-Control-Allow-Headers: *\r\n" +
                            "Connection: close\r\n\r\n";
                        var corsBytes = System.Text.Encoding.UTF8.GetBytes(corsResponse);
                        await stream.WriteAsync(corsBytes, 0, corsBytes.Length);
                        // The client and stream are disposed at the end of this block, and served
                        // stays false, so the loop waits for the follow-up request.
                        continue; // keep listening
                    }

                    // Serve the JSON result as the response body
                    var bodyBytes = System.Text.Encoding.UTF8.GetBytes(json);
                    var headers = "HTTP/1.1 200 OK\r\n" +
                        "Content-Type: application/json; charset=utf-8\r\n" +
                        $"Content-Length: {bodyBytes.Length}\r\n" +
                        "Access-Control-Allow-Origin: *\r\n" +
                        "Connection: close\r\n\r\n";
                    var headerBytes = System.Text.Encoding.UTF8.GetBytes(headers);
                    await stream.WriteAsync(headerBytes, 0, headerBytes.Length);
                    await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
                    // Ends the loop after one full response; the using declarations close the
                    // connection.
                    served = true;
                }
            }
        }
        catch { }
        finally
        {
            // Releases the port whether serving ended by response, deadline or error.
            listener.Stop();
        }
    }

    /// <summary>
    /// The first visible window whose title exactly matches one of the four lobby titles wins and
    /// stops the enumeration. Otherwise a title containing "Poker" but none of "|", "Level", "Hold"
    /// or "Omaha" is kept as a fallback; for example "Poker Lobby" qualifies while "Hold'em | Level
    /// 3" does not. When several titles qualify, the one enumerated last is used.
    /// </summary>
    static void FindLobbyWindow()
    {
        // First pass: exact title matches for all poker lobbies
        nint bestMatch = System.IntPtr.Zero;
        EnumWindows((hWnd, _) =>
        {
            if (!IsWindowVisible(hWnd)) return true;
            var sb = new System.Text.StringBuilder(512);
            GetWindowText(hWnd, sb, sb.Capacity);
            var title = sb.ToString().Trim();
            if (string.IsNullOrEmpty(title)) return true;

            // Match titles from Svenska Spel / Paf.se / Coolbet.se lobbies
            if (title.Equals("Svenska Spel Poker", System.StringComparison.OrdinalIgnoreCase) ||
                title.Equals("Paf.se Poker", System.StringComparison.OrdinalIgnoreCase) ||
                title.Equals("Coolbet.se Poker", System.StringComparison.OrdinalIgnoreCase) ||
                title.Equals("Coolbet.se", System.StringComparison.OrdinalIgnoreCase))
            {
                _pokerHwnd = hWnd;
                // Returning false stops EnumWindows at the first exact match.
                return false;
            }

            // Fallback: contains "Poker" but not a table window
            if (title.IndexOf("Poker", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                title.IndexOf("|", System.StringComparison.Ordinal) < 0 &&
                title.IndexOf("Level", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                title.IndexOf("Hold", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                title.IndexOf("Omaha", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Each later qualifying window overwrites this one.
                bestMatch = hWnd;
            }
            return true;
        }, System.IntPtr.Zero);

        // The fallback is used only when no exact title was found.
        if (_pokerHwnd == System.IntPtr.Zero && bestMatch != System.IntPtr.Zero)
        {
            _pokerHwnd = bestMatch;
        }
    }

    /// <summary>
    /// Decodes the saved PNG into a SoftwareBitmap, recognizes text, then rebuilds table rows from
    /// word positions because OCR lines may not follow the lobby's columns. Each row with a word
    /// starting with "€" yields at most one candidate with a name and a duration in seconds.
    /// </summary>
    static async System.Threading.Tasks.Task<System.Collections.Generic.List<TimerCandidate>> RunOcrAsync(string pngPath)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(pngPath);
        using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        using var bmp = await decoder.GetSoftwareBitmapAsync();

        // English recognition is tried first; if that language is not installed, the user's
        // profile languages are used, and with neither Main reports the exception.
        var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en"));
        
        if (engine == null)
        {
            engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        }
        if (engine == null)
        {
            throw new System.Exception("No OCR engine available.");
        }

        var result = await engine.RecognizeAsync(bmp);

        var candidates = new System.Collections.Generic.List<TimerCandidate>();
        var debugPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PokerTimerOcr_debug.txt");

        // Dump all recognized lines for debugging
        var debugLines = new System.Collections.Generic.List<string>();

        // First pass: collect all words with their screen coordinates
        var allWords = new System.Collections.Generic.List<(double y, double x, string text)>();
        foreach (var line in result.Lines)
        {
            debugLines.Add(line.Text);
            foreach (var word in line.Words)
            {
                var rect = word.BoundingRect;
                // Each word is reduced to the centre point of its bounding box, which the row
                // grouping and column comparisons use.
                double y = rect.Y + rect.Height / 2.0;
                double x = rect.X + rect.Width / 2.0;
                allWords.Add((y, x, word.Text));
            }
        }

        // Sort all words by Y for spatial reconstruction
        allWords.Sort((a, b) => a.y.CompareTo(b.y));

        // Group words into rows by Y proximity (within ~15px)
        var rows = new System.Collections.Generic.List<(double midY, System.Collections.Generic.List<(double x, string text)> words)>();
        // A word joins the first row whose running mean centre lies within 15 pixels, otherwise it
        // starts a new row. Example: a row at y=100 with one word gets a word at y=110 and becomes
        // (100*1+110)/2 = 105; a word at y=118 is then 13 away, joins, and the mean becomes
        // (105*2+118)/3 ≈ 109.3.
        foreach (var w in allWords)
        {
            bool added = false;
            for (int i = 0; i < rows.Count; i++)
            {
                // The comparison is strict, so a word exactly 15 pixels from the row's mean starts
                // a new row.
                if (System.Math.Abs(w.y - rows[i].midY) < 15)
                {
                    rows[i].words.Add((w.x, w.text));
                    // recompute midY as weighted approx
                    rows[i] = (
                        (rows[i].midY * (rows[i].words.Count - 1) + w.y) / rows[i].words.Count,
                        rows[i].words
                    );
                    added = true;
                    break;
                }
            }
            if (!added)
            {
                rows.Add((w.y, new System.Collections.Generic.List<(double, string)> { (w.x, w.text) }));
            }
        }

        // Sort rows top-to-bottom
        rows.Sort((a, b) => a.midY.CompareTo(b.midY));

        debugLines.Add("--- ROW BUCKETS ---");
        foreach (var row in rows)
        {
            // Sorting in place matters beyond the log: the name scan, the first-euro lookup and
            // durationWords all rely on left-to-right order.
            row.words.Sort((a, b) => a.x.CompareTo(b.x));
            string rowText = string.Join(" ", row.words.Select(w => w.text));
            debugLines.Add($"  y={row.midY:F0}: {rowText}");

            // FirstOrDefault on a value tuple returns a default whose text is null, so a null text
            // means no word in the row starts with "€".
            bool hasEuro = row.words.FirstOrDefault(w => w.text.StartsWith("€")).text != null;
            if (hasEuro)
            {
                // Reconstruct name starting at the first Euro buy-in word,
                // collecting words until 'NLH'/'PLO'/'aaoo', another buy-in or a number.
                var nameWords = new System.Collections.Generic.List<string>();
                bool foundStart = false;
                
                // Example: the words "€10 Turbo Bounty NLH" give the name "€10 Turbo Bounty". A
                // bare integer stops the name only after two words are collected, so "€5 100 NLH"
                // gives "€5 100".
                foreach (var w in row.words)
                {
                    if (w.text.StartsWith("€") && !foundStart)
                    {
                        foundStart = true;
                        nameWords.Add(w.text);
                    }
                    else if (foundStart)
                    {
                        // After name started — stop at buy-in marker or stop words
                        if (System.Text.RegularExpressions.Regex.IsMatch(w.text, @"^(NLH|PLO|aaoo)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                            System.Text.RegularExpressions.Regex.IsMatch(w.text, @"^[0-9]+([.,][0-9]+)?€$") ||
                            w.text.StartsWith("€") ||
                            (System.Text.RegularExpressions.Regex.IsMatch(w.text, @"^\d+$") && nameWords.Count > 1))
                        {
                            break;
                        }
                        nameWords.Add(w.text);
                    }
                }
                
                if (nameWords.Count == 0) continue;
                
                string name = string.Join(" ", nameWords).Trim();
                
                // Reject names ending in a "|D<num>" TD/ID pattern or containing " - "
                if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"[|lI]D[0-9lIi]+\s*$") && !name.Contains(" - "))
                {
                    // Get printed duration from columns left of the Euro buy-in
                    double euroX = row.words.First(w => w.text.StartsWith("€")).x;
                    var durationWords = row.words.Where(w => w.x < euroX).ToList();
                    
                    // Scan durationWords for hour and minute markers
                    int hIdx = -1;
                    int minIdx = -1;
                    // Later matches overwrite earlier ones, so each index points at the rightmost
                    // token of its kind.
                    for (int i = 0; i < durationWords.Count; i++)
                    {
                        var text = durationWords[i].text;
                        // Accepts a bare "h", digits ending in "h" such as "2h", or digits, "h"
                        // and another digit such as "1h30", with letters that look like digits
                        // allowed in place of digits.
                        if (text == "h" || System.Text.RegularExpressions.Regex.IsMatch(text, @"[0-9IlOo]+h$") || System.Text.RegularExpressions.Regex.IsMatch(text, @"[0-9IlOo]+h[0-9IlOoJ]"))
                        {
                            hIdx = i;
                        }
                        // Accepts minute words and their OCR variants at the end of a token,
                        // standalone "mn" or "mm", or digits followed by "n" at the start, such as
                        // "5n".
                        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?i)mi[nm]t?$|ni[nm]t?$|^mn$|^m[nm]$|^mint$") ||
                            System.Text.RegularExpressions.Regex.IsMatch(text, @"^[0-9IlOo]+n[^a-zA-Z0-9]*"))
                        {
                            minIdx = i;
                        }
                    }
                    
                    int hours = 0;
                    int minutes = 0;
                    bool foundDuration = false;

                    if (hIdx >= 0)
                    {
                        var hText = durationWords[hIdx].text;
                        // A combined token sets both values at once, e.g. "1h30" gives 1 hour and
                        // 30 minutes, and the minute marker is not consulted.
                        var combinedMatch = System.Text.RegularExpressions.Regex.Match(hText, @"([0-9IlOo]+)h([0-9IlOoJ]+)");
                        if (combinedMatch.Success)
                        {
                            hours = ParseOcrInt(combinedMatch.Groups[1].Value);
                            minutes = ParseOcrInt(combinedMatch.Groups[2].Value);
                        }
                        else
                        {
                            // A token such as "2h" gives 2 hours; a bare "h" takes its hours from
                            // the preceding token when that token is purely digit-like, e.g. "3 h"
                            // gives 3.
                            var hourOnlyMatch = System.Text.RegularExpressions.Regex.Match(hText, @"([0-9IlOo]+)\s*h$");
                            if (hourOnlyMatch.Success && hourOnlyMatch.Groups[1].Value.Length > 0)
                            {
                                hours = ParseOcrInt(hourOnlyMatch.Groups[1].Value);
                            }
                            else if (hIdx > 0)
                            {
                                var prev = durationWords[hIdx - 1].text;
                                if (System.Text.RegularExpressions.Regex.IsMatch(prev, @"^[0-9IlOo]+$"))
                                {
                                    hours = ParseOcrInt(prev);
                                }
                            }
                            
                            // Extract minutes using helper
                            if (minIdx >= 0)
                            {
                                // Passing hIdx keeps ExtractMinutes from reading the hour token as
                                // the minute number.
                                minutes = ExtractMinutes(durationWords, minIdx, hIdx);
                            }
                            else if (hIdx + 1 < durationWords.Count)
                            {
                                // Without a minute marker, the first digit run in the token after
                                // the hour marker is used, e.g. "2h 15" gives 15 minutes.
                                var next = durationWords[hIdx + 1].text;
                                var m = System.Text.RegularExpressions.Regex.Match(next, @"([0-9IlOo]+)");
                                if (m.Success)
                                    minutes = ParseOcrInt(m.Groups[1].Value);
                            }
                        }
                        
                        // Any hour value parsed as zero becomes 1, including a "0h" token, so
                        // every row with an hour marker counts as having a duration.
                        if (hours == 0) hours = 1; // "h" with no number = 1 hour
                        foundDuration = hours > 0 || minutes > 0;
                    }
                    else if (minIdx >= 0)
                    {
                        // Without an hour marker, a row needs a minute marker and a minute value
                        // above zero to count.
                        minutes = ExtractMinutes(durationWords, minIdx, -1);
                        foundDuration = minutes > 0;
                    }
                    
                    if (foundDuration)
                    {
                        // Example: 1 hour and 30 minutes give 3600 + 1800 = 5400 seconds.
                        int seconds = hours * 3600 + minutes * 60;
                        
                        // Only keep a positive duration with a usable name
                        if (seconds > 0 && !string.IsNullOrWhiteSpace(name) && name.Length >= 3)
                        {
                            var durationStr = string.Join(" ", durationWords.Select(w => w.text));
                            debugLines.Add($"    -> TIMEWORDS: [{durationStr}] hIdx={hIdx} minIdx={minIdx}");
                            debugLines.Add($"    -> TIME: {hours}h {minutes}min = {seconds}s | NAME: {name}");
                            
                            // Duplicates are dropped only when both the name, ignoring case, and
                            // the seconds match; the same name with another duration is kept as a
                            // separate candidate.
                            if (!candidates.Any(t =>
                                t.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase) &&
                                t.Seconds == seconds))
                            {
                                candidates.Add(new TimerCandidate { Name = name, Seconds = seconds });
                            }
                        }
                    }
                }
            }
        }

        debugLines.Add("--- PARSED TIMERS ---");
        debugLines.Add($"Total: {candidates.Count}");
        foreach (var c in candidates)
        {
            debugLines.Add($"  {c.Name} => {c.Seconds}s ({c.Seconds / 60}min)");
        }
        // Rewrites the debug file with every recognized line, the row buckets and the parsed
        // timers, replacing any earlier contents.
        System.IO.File.WriteAllLines(debugPath, debugLines);

        return candidates;
    }

    /// <summary>
    /// Extract minutes value for the 'mi' marker at minIdx.
    /// Returns 0 if no plausible minute value is found.
    /// </summary>
    static int ExtractMinutes(System.Collections.Generic.List<(double x, string text)> leftWords, int minIdx, int hIdx)
    {
        // The checks run in order and the first plausible value wins; the results for the
        // neighbouring-token checks are limited to 1 through 59, while the match in the second
        // check is not capped at 59.
        var minToken = leftWords[minIdx].text;
        
        // 1. Try parsing previous tokens as a split-column number (e.g. [5], [0]mi, or [10])
        if (minIdx > 0 && minIdx - 1 != hIdx)
        {
            var prev = leftWords[minIdx - 1].text;
            // Previous token must be purely numeric and not a marker
            if (System.Text.RegularExpressions.Regex.IsMatch(prev, @"^[0-9IlOoSJ]+$") &&
                !System.Text.RegularExpressions.Regex.IsMatch(prev, @"(?i)^(h|min|mim|mn|LR|'XR|iR)$"))
            {
                int val = ParseOcrInt(prev);
                // Example: words "1", "0", "mi" with the marker at index 2 read "0" as the
                // previous value, then join the single digit "1" before it into 10.
                if (val >= 0 && val <= 9 && minIdx > 1 && minIdx - 2 != hIdx)
                {
                    // Check if the token before that is also a single digit (e.g. 1 0mi -> 10)
                    var prevPrev = leftWords[minIdx - 2].text;
                    if (System.Text.RegularExpressions.Regex.IsMatch(prevPrev, @"^[0-9IlOoSJ]$"))
                    {
                        int val2 = ParseOcrInt(prevPrev);
                        int combined = val2 * 10 + val;
                        // A joined value must lie from 1 to 59, otherwise the single previous
                        // value is tried next.
                        if (combined > 0 && combined < 60) return combined;
                    }
                }
                if (val > 0 && val < 60) return val;
            }
        }

        // 2. Try regex match at the start of minToken (e.g. 15mim, 5mir, 0mi)
        var m = System.Text.RegularExpressions.Regex.Match(minToken, @"^([0-9IlOoSJ]+)(?:mi[nm]t?|ni[nm]t?|mn|m[nm]|n[^a-zA-Z0-9])");
        if (m.Success)
        {
            int val = ParseOcrInt(m.Groups[1].Value);
            if (val > 0) return val;
        }

        // 3. Fallback: parse initial digits from minToken
        var digitMatch = System.Text.RegularExpressions.Regex.Match(minToken, @"^([0-9IlOoSJ]+)");
        if (digitMatch.Success)
        {
            int val = ParseOcrInt(digitMatch.Groups[1].Value);
            if (val > 0 && val < 60) return val;
        }

        // 4. Default: check if previous token is a valid minute number
        if (minIdx > 0)
        {
            var prev = leftWords[minIdx - 1].text;
            // Here the previous token only needs one digit-like character somewhere, so a token
            // like "a5" is read as 5 after ParseOcrInt drops the other letters.
            if (System.Text.RegularExpressions.Regex.IsMatch(prev, @"[0-9IlOoSJ]"))
            {
                int val = ParseOcrInt(prev);
                if (val > 0 && val < 60) return val;
            }
        }

        // No plausible minute value found
        return 0;
    }

    /// <summary>
    /// Keeps digits, maps look-alike letters to digits ("I", "l" and "|" to 1, "O", "o" and "J" to
    /// 0, "S" and "s" to 5, "B" to 8) and drops every other character. Example: "3Omin" becomes
    /// "30" and returns 30. An input with no usable characters, or a number too large for int,
    /// returns 0.
    /// </summary>
    static int ParseOcrInt(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char c in s)
        {
            if (char.IsDigit(c))
            {
                sb.Append(c);
            }
            else if (c == 'I' || c == 'l' || c == '|')
            {
                sb.Append('1');
            }
            else if (c == 'O' || c == 'o')
            {
                sb.Append('0');
            }
            else if (c == 'J')
            {
                sb.Append('0');
            }
            else if (c == 'S' || c == 's')
            {
                sb.Append('5');
            }
            else if (c == 'B')
            {
                sb.Append('8');
            }
        }

        if (sb.Length == 0) return 0;
        int.TryParse(sb.ToString(), out int result);
        return result;
    }

    static string ToBase64Url(string s)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(s);
        var base64 = System.Convert.ToBase64String(bytes);
        // URL-safe base64: replace + with -, / with _, remove padding =
        return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Writes a per-user URL protocol entry, so opening a pokertimerocr: link starts this
    /// executable with the link passed as its first argument. The entry is rewritten on each run
    /// with the current executable path, and any registry or process error is ignored.
    /// </summary>
    static void RegisterProtocol()
    {
        try
        {
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (string.IsNullOrEmpty(exePath)) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\pokertimerocr");
            if (key == null) return;
            key.SetValue("", "PokerTimer OCR Scanner");
            // An empty "URL Protocol" value is what marks this class key as a URL scheme handler
            // for Windows.
            key.SetValue("URL Protocol", "");
            using var iconKey = key.CreateSubKey("DefaultIcon");
            // The icon is taken from the executable's first icon resource, index 0.
            iconKey?.SetValue("", "\"" + exePath + "\",0");
            using var cmdKey = key.CreateSubKey("shell\\open\\command");
            cmdKey?.SetValue("", "\"" + exePath + "\" \"%1\"");
        }
        catch { }
    }

    static void ShowMessage(string message)
    {
        // Messages go to standard output only, so they are visible only when the program runs with
        // a console.
        System.Console.WriteLine(message);
    }
}
