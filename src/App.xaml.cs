namespace Sysavan
{
    public partial class App : System.Windows.Application
    {
    }
}
