using System.Windows;

namespace TalviRen.App;

public partial class App : Application
{
}
