/// <summary>
/// The project's Windows Forms settings, applied once before the first form is created.
/// </summary>
static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
