// Stand-in for the app's local agent: draws 540×1200 frames (counter and time) about ten times a
// second and serves the newest on GET http://127.0.0.1:4751/api/mirror/frame?since=N.
// Prints each request it gets.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;

var gate = new object();
byte[] png = [];
long seq = 0;
new Thread(() => {
    using var font = new Font(FontFamily.GenericSansSerif, 32);
    for (long n = 1; ; n++) {
        using var bmp = new Bitmap(540, 1200);
        using (var g = Graphics.FromImage(bmp)) {
            g.Clear(Color.FromArgb(40, 20, 80));
            g.DrawString($"Agent-Stand-in\nBild {n}\n{DateTime.Now:HH:mm:ss.f}", font, Brushes.White, 30, 300);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        lock (gate) { png = ms.ToArray(); seq = n; Monitor.PulseAll(gate); }
        Thread.Sleep(100);
    }
}) { IsBackground = true }.Start();

var http = new HttpListener();
http.Prefixes.Add("http://127.0.0.1:4751/");
http.Start();
Console.WriteLine("Agent-Stand-in hört auf http://127.0.0.1:4751/");
while (true) {
    var ctx = http.GetContext();
    Console.WriteLine(ctx.Request.Url.PathAndQuery);
    _ = Task.Run(() => Answer(ctx));
}

// A frame newer than since, waited for up to a second; 204 when none came.
void Answer(HttpListenerContext ctx) {
    var res = ctx.Response;
    if (ctx.Request.Url.AbsolutePath != "/api/mirror/frame" || !long.TryParse(ctx.Request.QueryString["since"], out var since)) {
        res.StatusCode = 404;
        res.Close();
        return;
    }
    byte[] body;
    long n;
    var waited = Stopwatch.StartNew();
    lock (gate) {
        while (seq <= since && waited.ElapsedMilliseconds < 1000) Monitor.Wait(gate, Math.Max(1, 1000 - (int)waited.ElapsedMilliseconds));
        (body, n) = (png, seq);
    }
    if (n <= since) {
        res.StatusCode = 204;
    } else {
        res.ContentType = "image/png";
        res.Headers["X-Seq"] = n.ToString();
        res.OutputStream.Write(body, 0, body.Length);
    }
    res.Close();
}
