namespace ItemsControlTest
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
