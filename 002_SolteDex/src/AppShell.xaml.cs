namespace SolteDex
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Loads the markup: the MainPage and Actions routes, with no flyout.
            InitializeComponent();
        }
    }
}
