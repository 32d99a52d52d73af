/*
 * Provides a drawing pad: a Grid with a 200-high DrawingView above a 40-high row holding two
 * buttons. Touches inside the view extend a PathF, which is drawn in black over light yellow.
 * "Effacer" discards the path. "Valider" renders the path on white into a Skia bitmap stream,
 * hands that stream to ValidationEvent subscribers and clears the pad.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Skia;
using System.IO;

namespace SolteDex
{
    class LandevikDrawing : Grid
    {
        public delegate void Validation(Stream sr);
        public event Validation ValidationEvent;
        private readonly DrawingView dv;

        public LandevikDrawing()
        {
            this.RowDefinitions.Add(new RowDefinition { Height = 200 });
            this.RowDefinitions.Add(new RowDefinition { Height = 40 });
            dv = new DrawingView { HeightRequest = 200 };
            this.Add(dv);
            Button btnClose = new Button
            {
                Text = "Effacer",
                HorizontalOptions = LayoutOptions.Start,

            };
            Button btnValidation = new Button
            {
                Text = "Valider",
                HorizontalOptions = LayoutOptions.End
            };
            btnClose.Clicked += (s, e) =>
            {
                dv.path = new PathF();
                dv.Invalidate();
            };
            btnValidation.Clicked += (s, e) =>
            {
                // With no subscriber the ?. skips the whole call, GetStreamImage included, so
                // nothing is exported and the pad is not cleared.
                ValidationEvent?.Invoke(dv.GetStreamImage());
            };
            // Both buttons share row 1; their Start and End alignment keeps them at opposite
            // edges.
            this.Add(btnClose, 0, 1);
            this.Add(btnValidation, 0, 1);
        }
    }

    class DrawingView : GraphicsView, IDrawable
    {
        internal PathF path;
        Color backcolor = Colors.LightYellow;
        public DrawingView()
        {
            path = new PathF();
            Drawable = this;
            StartInteraction += OnStartInteraction;
            DragInteraction += OnDragInteraction;
            EndInteraction += OnEndInteraction;
        }
        void OnStartInteraction(object sender, TouchEventArgs e)
        {
            if (e.Touches.Length > 0)
            {
                // Touches outside the view's bounds are dropped, so every point added to the path
                // lies inside the drawing area.
                if (e.Touches[0].X < 0 || e.Touches[0].Y < 0 || e.Touches[0].X > Width || e.Touches[0].Y > Height)
                    return;
                // Each new touch starts a separate subpath, so lifting the finger does not join
                // one stroke to the next.
                path.MoveTo(e.Touches[0].X, e.Touches[0].Y);
                Invalidate();
            }
        }
        void OnDragInteraction(object sender, TouchEventArgs e)
        {
            if (e.Touches.Length > 0)
            {
                if (e.Touches[0].X < 0 || e.Touches[0].Y < 0 || e.Touches[0].X > Width || e.Touches[0].Y > Height)
                    return;
                path.LineTo(e.Touches[0].X, e.Touches[0].Y);
                Invalidate();
            }
        }
        void OnEndInteraction(object sender, TouchEventArgs e)
        {
            if (e.Touches[0].X < 0 || e.Touches[0].Y < 0 || e.Touches[0].X > Width || e.Touches[0].Y > Height)
                return;
            path.LineTo(e.Touches[0].X, e.Touches[0].Y);
            Invalidate();
        }
        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            canvas.FillColor = backcolor;
            canvas.FillRectangle(dirtyRect);
            canvas.StrokeColor = Colors.Black;
            canvas.StrokeSize = 2;
            canvas.DrawPath(path);
        }
        public Stream GetStreamImage()
        {
            // Width and Height are truncated to whole units for the bitmap size; for example, a
            // view 312.7 wide gives 312.
            RectF img = new RectF(0, 0, (int)Width, (int)Height);
            Stream stream = new MemoryStream();
            using SkiaBitmapExportContext skia = new SkiaBitmapExportContext((int)Width, (int)Height, 1, 72, true, true);
            ICanvas canvas = skia.Canvas;
            // The background is white only for the export and is restored right after, so the
            // on-screen pad stays yellow.
            backcolor = Colors.White;
            Draw(canvas, img);
            skia.WriteToStream(stream);
            backcolor = Colors.LightYellow;
            // Exporting also empties the path, so each validation starts a fresh drawing.
            path = new PathF();
            Invalidate();
            return stream;
        }

    }
}
