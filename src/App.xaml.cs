using System.Windows;

namespace AppUI
{
    public partial class App : Application
    {
    }
}
