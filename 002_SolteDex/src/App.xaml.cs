/*
 * Loads the app's XAML resources and gives each requested window a new AppShell as its root.
 */
namespace SolteDex
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new AppShell());
        }
    }
}
