using System.Windows;

namespace MivaVik;

public partial class App : Application
{
}
