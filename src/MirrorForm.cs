/*
 * Mirrors a phone screen into a window and can forward mouse gestures to the phone as taps or
 * swipes. After the form is shown, a background loop polls a local HTTP endpoint for frames. After
 * three failed responses it takes up to eight adb screencap frames, then tries the endpoint again.
 * Both paths record the frame size in _dev, which Map and Send use to turn window clicks into
 * device coordinates. One cancellation source, cancelled when the form closes, stops polling, adb
 * calls and waits.
 */
using System.Diagnostics;

sealed partial class MirrorForm : Form {
    /// <summary>
    /// One client shared by all polls, with a 4-second timeout and the two headers sent on every
    /// request.
    /// </summary>
    static readonly HttpClient Http = MakeHttp();

    readonly PictureBox _view;
    readonly Label _status;
    readonly CheckBox _control, _top;
    readonly Button _shot;
    readonly FlowLayoutPanel _bar;
    readonly CancellationTokenSource _cts = new();
    string? _adb;
    Size _dev; // Bildgröße vom Gerät (Eingabe-Koordinatenraum)
    Size _phys; // physische Display-Größe von `adb shell wm size`
    /// <summary>
    /// Holds the MouseDown position until MouseUp pairs it with the release point in Send.
    /// </summary>
    Point _down;
    /// <summary>
    /// The bitmap currently on screen; ShowFrame sets it and Save writes it.
    /// </summary>
    Bitmap? _last;

    static HttpClient MakeHttp() => new HttpClient {
        Timeout = TimeSpan.FromSeconds(4),
        DefaultRequestHeaders = { { "X-BRALAZO", "1" }, { "Origin", "http://127.0.0.1:4751" } },
    };

    public MirrorForm() {
        Text = "BRALAZO Controller Mirror";
        ClientSize = new Size(900, 480);
        MinimumSize = new Size(320, 200);
        BackColor = Color.Black;

        _view = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        _status = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = Color.FromArgb(170, 162, 196), BackColor = Color.FromArgb(14, 9, 28), Padding = new Padding(8, 4, 0, 0) };

        _control = new CheckBox { Text = "Steuern (Klick = Tippen)", AutoSize = true, ForeColor = Color.White, Margin = new Padding(8, 6, 8, 0) };
        _top = new CheckBox { Text = "Immer im Vordergrund", AutoSize = true, ForeColor = Color.White, Margin = new Padding(8, 6, 8, 0) };
        _shot = new Button { Text = "Screenshot", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Margin = new Padding(8, 2, 8, 0) };

        _bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(22, 14, 40) };
        _bar.Controls.AddRange(new Control[] { _control, _top, _shot });

        Controls.Add(_view);
        Controls.Add(_status);
        Controls.Add(_bar);

        _top.CheckedChanged += (_, _) => TopMost = _top.Checked;
        _shot.Click += (_, _) => Save();
        _view.MouseDown += (_, e) => _down = e.Location;
        _view.MouseUp += (_, e) => { if (_control.Checked) _ = Send(_down, e.Location); };

        FormClosing += (_, _) => _cts.Cancel();
        Shown += (_, _) => Task.Run(Loop);
    }

    /// <summary>
    /// Candidates are tried in order: each semicolon-separated PATH entry, then the SDK
    /// platform-tools folder under LocalApplicationData, then the program folder and its parent.
    /// Returns the first that exists, or null; a check that throws counts as missing.
    /// </summary>
    static string? FindAdb() {
        string[] cands = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')
            .Select(p => Path.Combine(p.Trim(), "adb.exe"))
            .Concat(new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe"),
                Path.Combine(AppContext.BaseDirectory, "adb.exe"),
                Path.Combine(AppContext.BaseDirectory, "..", "adb.exe"),
            }).ToArray();
        return cands.FirstOrDefault(p => { try { return File.Exists(p); } catch { return false; } });
    }

    /// <summary>
    /// Requires _adb to be set. Returns everything adb wrote to stdout, or null if the timeout or
    /// form closing cancels it first, in which case the process tree is killed.
    /// </summary>
    async Task<byte[]?> Adb(string args, int timeoutMs = 5000) {
        using var p = Process.Start(new ProcessStartInfo(_adb!, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!;
        using var ms = new MemoryStream();
        using var to = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        to.CancelAfter(timeoutMs);
        // Stdout is drained before waiting for exit so a large screencap cannot stall adb on a
        // full pipe.
        try { await p.StandardOutput.BaseStream.CopyToAsync(ms, to.Token); await p.WaitForExitAsync(to.Token); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } return null; }
        return ms.ToArray();
    }

    /// <summary>
    /// Marshals onto the UI thread; if the window handle is gone, for example during close, the
    /// update is dropped.
    /// </summary>
    void Status(string s) { try { BeginInvoke(() => _status.Text = s); } catch { } }

    // ---- Weg 1: den BRALAZO-Agent in der App anzapfen --------------------------
    async Task<bool> AgentLoop() {
        // Returns true only when the form is closing, and false when the agent looks unreachable
        // so Loop switches to adb. seq asks the endpoint only for frames newer than the last X-Seq
        // seen.
        long seq = 0;
        int frames = 0, misses = 0;
        var sw = Stopwatch.StartNew();
        while (!_cts.IsCancellationRequested) {
            try {
                using var r = await Http.GetAsync("http://127.0.0.1:4751/api/mirror/frame?since=" + seq, _cts.Token);
                // 204 means no new frame yet, so it waits 100 ms and polls again.
                if (r.StatusCode == System.Net.HttpStatusCode.NoContent || !r.IsSuccessStatusCode) {
                    // Three failed answers in a row switch to adb; 204 is no miss. Any frame resets the count.
                    if (r.StatusCode != System.Net.HttpStatusCode.NoContent && ++misses >= 3) return false; // Agent offensichtlich nicht erreichbar → ADB-Weg
                    await Task.Delay(100, _cts.Token);
                    continue;
                }
                misses = 0;
                // A missing or unparsable X-Seq header throws and counts as a miss in the catch
                // below.
                seq = long.Parse(r.Headers.GetValues("X-Seq").First());
                var b = await r.Content.ReadAsByteArrayAsync(_cts.Token);
                var bmp = new Bitmap(new MemoryStream(b));
                _dev = bmp.Size;
                frames++;
                // Rate example: 31 frames counted over 1240 ms shows 31000/1240 = 25 frames per
                // second.
                if (sw.ElapsedMilliseconds >= 1000) {
                    Status($"BRALAZO-App · {bmp.Width}×{bmp.Height} · {frames * 1000.0 / sw.ElapsedMilliseconds:0} Bilder/s · rein lokal");
                    sw.Restart();
                    frames = 0;
                }
                // ShowFrame takes ownership of bmp and disposes it once it is replaced.
                ShowFrame(bmp);
            } catch (OperationCanceledException) when (_cts.IsCancellationRequested) { return true; }
            catch { if (++misses >= 3) return false; await Task.Delay(300); }
        }
        return true;
    }

    // ---- Weg 2: adb-Bildschirmkopie (langsamer) ---------------------------------
    async Task AdbLoop(int frames) {
        // While adb is not found, the search repeats on every fallback.
        _adb ??= FindAdb();
        // Takes at most frames screenshots and then returns, so Loop gives the agent another
        // chance.
        for (int i = 0; i < frames && !_cts.IsCancellationRequested; i++) {
            var png = _adb is null ? null : await Adb("exec-out screencap -p");
            Bitmap? bmp = null;
            // Empty output or undecodable bytes leave bmp null.
            try { if (png is { Length: > 0 }) bmp = new Bitmap(new MemoryStream(png)); } catch { }
            // The 2-second wait goes through Task.WhenAny, so cancellation ends it without an
            // exception.
            if (bmp is null) {
                Status(_adb is null ? "adb nicht gefunden – keine Bildschirmkopie möglich." : "adb liefert kein Bild (Handy verbunden und entsperrt?).");
                // Kurz warten, damit Loop nicht im Kreis läuft.
                await Task.WhenAny(Task.Delay(2000, _cts.Token));
                return;
            }
            _dev = bmp.Size;
            Status($"adb-Bildschirmkopie · {bmp.Width}×{bmp.Height} · langsamer");
            ShowFrame(bmp);
        }
    }

    /// <summary>
    /// Runs on the UI thread, swaps in the new image and disposes the previous one.
    /// </summary>
    void ShowFrame(Bitmap bmp) => BeginInvoke(() => { var prev = _view.Image; _view.Image = bmp; _last = bmp; if (prev != null && prev != bmp) prev.Dispose(); });

    /// <summary>
    /// Alternates agent and adb until cancelled; AgentLoop returning true ends it.
    /// </summary>
    async Task Loop() {
        while (!_cts.IsCancellationRequested) {
            Status("Verbinde mit dem BRALAZO-Agent …");
            if (await AgentLoop()) return;
            Status("Keine App-Bilder (App im Deck-Bildschirm öffnen). Wechsle auf adb-Bildschirmkopie (langsamer) …");
            await AdbLoop(8);
        }
    }

    Point Map(Point p) { // Form-Klick → Gerätepixel (Letterbox-Zoom der PictureBox)
        // Before any frame there is no size to scale against.
        if (_dev.Width == 0) return Point.Empty;
        // Example: view 900×456, device 1080×2400 gives s = min(0.833, 0.19) = 0.19, image width
        // 205.2, ox = 347.4; a click at x 450 maps to (450 − 347.4) / 0.19 = 540.
        var s = Math.Min((float)_view.ClientSize.Width / _dev.Width, (float)_view.ClientSize.Height / _dev.Height);
        float ox = (_view.ClientSize.Width - _dev.Width * s) / 2, oy = (_view.ClientSize.Height - _dev.Height * s) / 2;
        // Clamping puts clicks in the black bars on the nearest edge pixel.
        return new Point((int)Math.Clamp((p.X - ox) / s, 0, _dev.Width - 1),
                         (int)Math.Clamp((p.Y - oy) / s, 0, _dev.Height - 1));
    }

    async Task Send(Point a, Point b) {
        _adb ??= FindAdb();
        // Does nothing before adb is found or a first frame has set _dev.
        if (_adb is null || _dev.Width == 0) return;
        // Asked once; if the output has no WxH, it is asked again on the next click.
        if (_phys.Width == 0) {
            var size = await Adb("shell wm size", 3000);
            var m = System.Text.RegularExpressions.Regex.Match(System.Text.Encoding.UTF8.GetString(size ?? []), @"(\d+)x(\d+)");
            if (m.Success) _phys = new Size(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }
        var pa = Map(a);
        var pb = Map(b);
        if (_phys.Width > 0) {
            // physische Größe nach der Ausrichtung des Bildes tauschen.
            int pw = _dev.Width >= _dev.Height ? Math.Max(_phys.Width, _phys.Height) : Math.Min(_phys.Width, _phys.Height);
            int ph = _dev.Width >= _dev.Height ? Math.Min(_phys.Width, _phys.Height) : Math.Max(_phys.Width, _phys.Height);
            pa = new Point(pa.X * pw / _dev.Width, pa.Y * ph / _dev.Height);
            pb = new Point(pb.X * pw / _dev.Width, pb.Y * ph / _dev.Height);
        }
        // Distance is measured in window pixels; more than 12 combined X and Y movement becomes a
        // 200 ms swipe.
        bool drag = Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) > 12;
        var cmd = drag ? $"shell input swipe {pa.X} {pa.Y} {pb.X} {pb.Y} 200" : $"shell input tap {pa.X} {pa.Y}";
        await Adb(cmd, 3000);
    }

    void Save() {
        if (_last is null) return;
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var path = Path.Combine(dir, $"BRALAZO-Handy-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        // The file name has one-second precision, so two saves in the same second share a name.
        lock (_last) _last.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        // Save runs from the button click on the UI thread, so the label is set directly.
        _status.Text = "Gespeichert: " + path;
    }
}
