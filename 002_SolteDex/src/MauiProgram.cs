namespace SolteDex
{
    public static class MauiProgram
    {
        /// <summary>
        /// Point d'entrée appelé par la plateforme MAUI : crée l'application.
        /// </summary>
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();
            return builder.Build();
        }
    }
}
