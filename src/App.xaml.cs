namespace FoxLauncherUpdater
{
    public partial class App : System.Windows.Application
    {
    }
}
