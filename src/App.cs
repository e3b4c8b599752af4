using System.Windows;

namespace Telsalix.AgentDesktop;

public partial class App : Application
{
}
