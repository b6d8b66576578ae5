using System.Windows;

namespace bos_updater_ng
{
    public partial class App : Application
    {
    }
}
