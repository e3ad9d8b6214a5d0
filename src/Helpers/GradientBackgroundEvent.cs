using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Welronia.Fpsico.Helpers
{
    /// <summary>
    /// Cell event that fills a table cell with a linear gradient from color1 to color2, running
    /// across the cell's rectangle from its bottom-left to its top-right corner.
    /// </summary>
    public class GradientBackgroundEvent : IPdfPCellEvent
    {
        private PdfWriter w;
        private BaseColor color1;
        private BaseColor color2;

        public GradientBackgroundEvent(PdfWriter w, BaseColor color1, BaseColor color2)
        {
            this.w = w;
            this.color1 = color1;
            this.color2 = color2;
        }

        public void CellLayout(PdfPCell cell, Rectangle position, PdfContentByte[] canvases)
        {
            // The axial shading is rebuilt for each layout call because it uses this cell's own
            // coordinates; both extend flags are true.
            ShadingColor shading = new ShadingColor(new PdfShadingPattern(
              PdfShading.SimpleAxial(w,
                position.Left, position.Bottom,
                position.Right, position.Top,
                color1, color2, true, true)));

            // Drawing on the background canvas keeps the gradient underneath the cell's text.
            PdfContentByte canvas = canvases[PdfPTable.BACKGROUNDCANVAS];
            position.BackgroundColor = shading;
            canvas.Rectangle(position);
        }
    }
}
