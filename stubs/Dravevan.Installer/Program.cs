// Stand-in for the Dravevan Installer, the program that the setup installs and starts; the real one can't be had here.
// Its only work: append the arguments it was started with, as one line, to started.txt beside its own exe.
namespace Dravevan.Installer
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
