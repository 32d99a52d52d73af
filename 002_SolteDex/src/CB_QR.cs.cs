/*
 * Shows a modal page that adds a rear-camera barcode reader to SL, waits for the first detection,
 * and passes the collected values to CbReadEvent subscribers before closing itself. AddCb starts
 * from the constructor and suspends on a TaskCompletionSource that the detection handler
 * completes. The cancel button disconnects the readers and closes the page without raising the
 * event.
 */
using Microsoft.Maui.Controls.Shapes;
using Plugin.Maui.Audio;
using System.Threading.Tasks;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace SolteDex;

public partial class CB_QR : ContentPage
{
    public event CBRead CbReadEvent;
    public delegate void CBRead(List<string> data);
    /// <summary>
    /// Filled by the detection handler and handed to subscribers as this same list instance.
    /// </summary>
    public List<string> result = new List<string>();

    public CB_QR()
    {
        InitializeComponent();
        AddCb();
    }

    private async void AddCb()
    {
        Permission.Camera();

        var Cb = new CameraBarcodeReaderView
        {
            Options = new BarcodeReaderOptions
            {
                AutoRotate = true,
                Multiple = false,
                TryHarder = true,
                TryInverted = true
            }
        };

        // Inverts the reader's torch state as it was when the view was created.
        Cb.IsTorchOn = !Cb.IsTorchOn;
        Cb.CameraLocation = CameraLocation.Rear;
        SL.Children.Add(Cb);

        TaskCompletionSource<string> CbC = new TaskCompletionSource<string>();

        Cb.BarcodesDetected +=
            (sender, e) =>
            {
                
                try
                {
                    
                    result.AddRange
                    (
                        e.Results.Where(cb => cb != null).Select(cb => cb.Value)
                    );
                    // A second detection before disconnection makes SetResult throw, and the empty
                    // catch absorbs it.
                    CbC.SetResult("");
                    Cb.DisconnectHandlers();
                    
                }
                catch
                {
                  
                }
            };

        // The constructor has already returned by this point, so the code below runs later.
        await CbC.Task;

        try
        {
            Ai.IsRunning = true; Ai.IsVisible = true;
            CbReadEvent?.Invoke(result);
             Navigation.PopModalAsync();
        }
        catch (Exception e)
        {
           await DisplayAlert("Erreur", e.Message, "ok");
        }
    }

  

    private void BtnCancel_Clicked(object sender, EventArgs e)
    {
        // This path never completes CbC, so AddCb stays suspended and CbReadEvent is not raised.
        foreach (var cb in SL.Children.OfType<CameraBarcodeReaderView>()) cb.DisconnectHandlers();
        Navigation.PopModalAsync();
    }
}
