using System.Windows;

namespace NorteRo
{
    public partial class App : Application
    {
    }
}
