/// <summary>
/// Starts the Windows Forms app with a PairForm given the command-line arguments.
/// </summary>
internal class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Blocks until this form closes, then Main returns and the process ends.
        Application.Run(new PairForm(args));
    }
}
