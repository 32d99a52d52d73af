// Stand-in for ZXing.Net.Maui (CameraBarcodeReaderView): a plain view; the host raises its detection with the scanned text.
namespace ZXing.Net.Maui
{
    public enum CameraLocation { Rear, Front }

    public record BarcodeReaderOptions
    {
        public bool AutoRotate { get; init; }
        public bool TryHarder { get; init; }
        public bool TryInverted { get; init; }
        public bool Multiple { get; init; }
    }

    public record BarcodeResult
    {
        public string Value { get; init; } = "";
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) { Results = results; }
        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;
        public BarcodeReaderOptions Options { get; set; } = new();
        public bool IsTorchOn { get; set; }
        public CameraLocation CameraLocation { get; set; }

        /// <summary>What the camera does on a detection: the host calls it with the scanned texts.</summary>
        public void RaiseBarcodesDetected(params BarcodeResult[] results)
            => BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(results));
    }
}
