/*
 * Runs MirrorForm windows under xUnit and checks what they show and what they send on. Most facts
 * start agent.exe, count its output lines in _agentLines, show the form and pump messages with
 * WaitFor until the picture box holds a 540×1200 frame. Clicks are made by invoking Control's
 * protected mouse handlers, and their effect is read as lines newly appended to adb-input.log
 * beside the test binaries. Other facts run without that process, against a local HttpListener, or
 * with a private field set by reflection.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Xunit;

// One class, so that no two windows run at once.
public class MirrorFormTests {
    /// <summary>
    /// Written by the process's output-reading thread through Interlocked and read on the test
    /// thread; xUnit makes a new instance per fact, so each fact counts from zero.
    /// </summary>
    int _agentLines; // what the agent stand-in printed: its start line, then one a request

    /// <summary>Pumps the window's messages until the condition holds or the time is up.</summary>
    static bool WaitFor(Func<bool> done, int ms = 20000) {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) {
            // Messages are pumped before each check, so handlers queued by the form run first;
            // with ms of zero the condition is never checked and false is returned.
            Application.DoEvents();
            if (done()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    /// <summary>
    /// Depth-first: each child comes before its own descendants, and Find takes the first match in
    /// this order.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// The default text matches every control, so Find returns the first control of type T; it
    /// throws if none matches.
    /// </summary>
    static T Find<T>(Control form, string text = "") where T : Control => All(form).OfType<T>().First(c => c.Text.StartsWith(text));

    static string[] AdbInput() {
        var log = Path.Combine(AppContext.BaseDirectory, "adb-input.log");
        // A missing log counts as empty, so Click's count starts at zero.
        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }

    /// <summary>Presses at one point of the view and lets go at another; returns what reaches adb then, or null.</summary>
    static string? Click(PictureBox view, Point down, Point up, int ms = 20000) {
        // The count is taken first so that only a line added after this press is returned.
        var before = AdbInput().Length;
        foreach (var (on, p) in new[] { ("OnMouseDown", down), ("OnMouseUp", up) })
            typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, [new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0)]);
        return WaitFor(() => AdbInput().Length > before, ms) ? AdbInput()[before] : null;
    }

    static Point Centre(Control c) => new(c.ClientSize.Width / 2, c.ClientSize.Height / 2);

    /// <summary>
    /// Skips the three command words, so "shell input tap 540 1200" gives [540, 1200]; a null line
    /// throws.
    /// </summary>
    static int[] Numbers(string? line) => line!.Split(' ').Skip(3).Select(int.Parse).ToArray();

    /// <summary>Starts the agent stand-in and a window; runs the test once the agent's first frame is shown.</summary>
    void WithAgentFrame(Action<MirrorForm, PictureBox> test, Action<MirrorForm>? beforeFrame = null) {
        // Standard output must be redirected for OutputDataReceived to fire.
        using var agent = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "agent.exe")) { RedirectStandardOutput = true, UseShellExecute = false })!;
        agent.OutputDataReceived += (_, _) => Interlocked.Increment(ref _agentLines);
        agent.BeginOutputReadLine();
        var form = new MirrorForm();
        try {
            // The form is shown only after the process has printed its start line.
            Assert.True(WaitFor(() => _agentLines > 0));
            form.Show();
            beforeFrame?.Invoke(form);
            var view = Find<PictureBox>(form);
            Assert.True(WaitFor(() => view.Image?.Size == new Size(540, 1200)));
            test(form, view);
        } finally {
            // The window is closed and the process killed even when an assertion fails.
            form.Close();
            agent.Kill();
            agent.WaitForExit();
        }
    }

    [Fact]
    public void ShowsTheAgentsFramesWithSizeAndRate() => WithAgentFrame((form, _) =>
        Assert.True(WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(Find<Label>(form).Text, @"540×1200 · \d+ Bilder/s"))));

    [Fact]
    public void WithoutAgentShowsTheAdbScreen() {
        using var form = new MirrorForm();
        form.Show();
        var view = Find<PictureBox>(form);
        Assert.True(WaitFor(() => view.Image?.Size == new Size(1080, 2400)));
        Assert.Equal("adb-Bildschirmkopie · 1080×2400 · langsamer", Find<Label>(form).Text);
        form.Close();
    }

    [Fact]
    public void ClicksAndDragsBecomeTapsAndSwipesOnlyWhileControlIsChecked() => WithAgentFrame((form, view) => {
        var control = Find<CheckBox>(form, "Steuern");
        control.Checked = true;
        var tap = Click(view, Centre(view), Centre(view));
        Assert.StartsWith("shell input tap ", tap);
        // The asserted point is twice the centre of the 540×1200 frame, with two pixels of slack
        // either way.
        Assert.InRange(Numbers(tap)[0], 538, 542);
        Assert.InRange(Numbers(tap)[1], 1198, 1202);
        Assert.Matches(@"^shell input swipe \d+ \d+ \d+ \d+ 200$", Click(view, Centre(view), Centre(view) + new Size(20, 0)));
        control.Checked = false;
        // A short wait, since nothing is expected to arrive.
        Assert.Null(Click(view, Centre(view), Centre(view), 2000));
    });

    [Fact]
    public void AlwaysOnTopFollowsItsBox() {
        using var form = new MirrorForm();
        form.Show();
        var top = Find<CheckBox>(form, "Immer im Vordergrund");
        top.Checked = true;
        Assert.True(form.TopMost);
        top.Checked = false;
        Assert.False(form.TopMost);
        form.Close();
    }

    [Fact]
    public void ScreenshotSavesTheShownFrameAndNothingBeforeIt() {
        // The folder is created so that saving can succeed.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        WithAgentFrame((form, _) => {
            Find<Button>(form).PerformClick();
            var status = Find<Label>(form).Text;
            Assert.StartsWith("Gespeichert: ", status);
            var path = status.Substring("Gespeichert: ".Length);
            using (var png = Image.FromFile(path)) Assert.Equal(new Size(540, 1200), png.Size);
            File.Delete(path);
        }, form => {
            // Runs before any frame is shown, so this click must not save anything.
            Find<Button>(form).PerformClick();
            Assert.DoesNotContain("Gespeichert", Find<Label>(form).Text);
        });
    }

    [Fact]
    public void ClosingStopsTheLoops() => WithAgentFrame((form, _) => {
        form.Close();
        // Requests already in flight get a second to finish before the count is taken.
        Thread.Sleep(1000);
        var requests = _agentLines;
        Thread.Sleep(2000);
        Assert.Equal(requests, _agentLines);
    });

    // The rules that the agent loop rests on.

    [Fact]
    public void AgentThatIsSlowOrHasNoNewFrameIsKept() {
        // An agent that lets the first request run past the 4 s timeout, then has no new frame.
        int requests = 0;
        using var agent = new HttpListener();
        agent.Prefixes.Add("http://127.0.0.1:4751/");
        agent.Start();
        new Thread(() => {
            try {
                // The first request is taken and never answered; every later one gets 204 with no
                // body.
                agent.GetContext();
                while (true) { var ctx = agent.GetContext(); Interlocked.Increment(ref requests); ctx.Response.StatusCode = 204; ctx.Response.Close(); }
            } catch { }
        }) { IsBackground = true }.Start();
        using var form = new MirrorForm();
        form.Show();
        var status = Find<Label>(form);
        // Ends once the form either falls back to adb or has sent five requests.
        Assert.True(WaitFor(() => status.Text.Contains("adb") || requests >= 5));
        Assert.DoesNotContain("adb", status.Text);
        Thread.Sleep(1000);
        // About a second more of polling must stay within this range.
        Assert.InRange(requests, 5, 30); // a pause between polls
        form.Close();
    }

    // The rules that clicks rest on.

    [Fact]
    public void ClickInTheSideBarClampsToTheFramesEdge() => WithAgentFrame((form, view) => {
        Find<CheckBox>(form, "Steuern").Checked = true;
        // x = 5 lies left of the frame, and the tap's x is clamped to 0.
        Assert.Equal(0, Numbers(Click(view, new Point(5, Centre(view).Y), new Point(5, Centre(view).Y)))[0]);
    });

    [Fact]
    public void LandscapeFrameSwapsThePhysicalSize() {
        // No stand-in sends a landscape frame, and without Show no loop replaces this one.
        using var form = new MirrorForm();
        // A landscape device size makes the centre tap come out as (1200, 540), with width and
        // height swapped.
        typeof(MirrorForm).GetField("_dev", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, new Size(1200, 540));
        Find<CheckBox>(form, "Steuern").Checked = true;
        var view = Find<PictureBox>(form);
        var tap = Numbers(Click(view, Centre(view), Centre(view)));
        Assert.InRange(tap[0], 1198, 1202);
        Assert.InRange(tap[1], 538, 542);
    }
}
