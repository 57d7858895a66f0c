// Stand-in for Android's adb and the phone behind it: only the calls the mirror makes.
// The phone's screen (1080×2400) is drawn here; taps and swipes go to adb-input.log beside adb.exe.
using System.Drawing;
using System.Drawing.Imaging;

var log = Path.Combine(AppContext.BaseDirectory, "adb-input.log");
var cmd = string.Join(" ", args);
if (cmd == "shell wm size") Console.WriteLine("Physical size: 1080x2400");
else if (cmd.StartsWith("shell input ")) File.AppendAllText(log, cmd + "\n");
else if (cmd == "exec-out screencap -p") {
    var last = File.Exists(log) ? File.ReadLines(log).LastOrDefault() : null;
    using var bmp = new Bitmap(1080, 2400);
    using (var g = Graphics.FromImage(bmp))
    using (var font = new Font(FontFamily.GenericSansSerif, 48)) {
        g.Clear(Color.FromArgb(20, 60, 40));
        g.DrawString($"adb-Stand-in\n{DateTime.Now:HH:mm:ss}\nLetzte Eingabe:\n{last ?? "keine"}", font, Brushes.White, new RectangleF(60, 200, 960, 2000));
    }
    using var png = new MemoryStream();
    bmp.Save(png, ImageFormat.Png);
    png.WriteTo(Console.OpenStandardOutput());
} else {
    Console.Error.WriteLine("adb-Stand-in kennt nicht: " + cmd);
    return 1;
}
return 0;
