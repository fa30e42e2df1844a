using System.Windows;
using System.Windows.Controls;
using WindowsShortcutFactory;
using NorteRo.Properties;
using TordeLin.Configuration;
using Inedo.UPack;
using Inedo.UPack.Net;
using Inedo.UPack.Packaging;
using Microsoft.Win32;

namespace NorteRo
{
    public partial class App : Application
    {
    }
}
