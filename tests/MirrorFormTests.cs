using System.Diagnostics;
using Xunit;

// One class, so that no two windows run at once.
public class MirrorFormTests {
    /// <summary>Pumps the window's messages until the condition holds or 20 s pass.</summary>
    static bool WaitFor(Func<bool> done, int ms = 20000) {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) {
            Application.DoEvents();
            if (done()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    static T Find<T>(Control c) where T : Control => c.Controls.OfType<T>().FirstOrDefault() ?? c.Controls.Cast<Control>().Select(Find<T>).First(x => x != null);

    [Fact]
    public void WithoutAgentShowsTheAdbScreen() {
        using var form = new MirrorForm();
        form.Show();
        var view = Find<PictureBox>(form);
        Assert.True(WaitFor(() => view.Image?.Size == new Size(1080, 2400)));
        Assert.Equal("adb-Bildschirmkopie · 1080×2400 · langsamer", Find<Label>(form).Text);
        form.Close();
    }
}
