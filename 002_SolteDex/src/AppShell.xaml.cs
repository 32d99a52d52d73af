namespace SolteDex
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Loads the markup: a single MainPage route with no flyout.
            InitializeComponent();
        }
    }
}
