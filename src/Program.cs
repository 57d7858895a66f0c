/// <summary>
/// Starts WinForms with default settings and runs the mirror window.
/// </summary>
internal class Program
{
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new MirrorForm());
    }
}
