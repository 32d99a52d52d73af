using PridaRen;

namespace SolteDex
{
    /// <summary>
    /// Page de signature : le dessin validé va dans l'image (result en Base64 et Source), puis la page se ferme.
    /// </summary>
    class Signature : ContentPage
    {
        internal Signature(LandevikImage img)
        {
            Title = "Signature";
            LandevikDrawing drawing = new LandevikDrawing();
            drawing.ValidationEvent += async (Stream stream) =>
            {
                stream.Position = 0;
                byte[] png = General.GetBytesFromStream(stream);
                img.result = Convert.ToBase64String(png);
                img.Source = ImageSource.FromStream(() => new MemoryStream(png));
                await Navigation.PopModalAsync();
            };
            Content = drawing;
        }
    }
}
