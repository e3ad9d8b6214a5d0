using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Welronia.Fpsico.Helpers
{
    ////////////////////////////////////////////////////////////////////////////////
    // Clase que controla los eventos del documento Pdf a generar. En definitiva,
    // personaliza el documento.
    // Sólo se incluye en la cabecera el logotipo del SELNELIX y la paginación,
    // mientras que en el pie el estudio y la unidad de análisis
    // Tema: iTextSharp
    public class GeneralReportPageEvents : PdfPageEventHelper
    {
        private readonly GeneralReportToPdf _parent;

        private PdfContentByte _cb;
        private readonly ReportClasses rc;

        private readonly Image _logo;

        /// <summary>
        /// Set by the caller to the template page count before the document opens; body page
        /// numbers are offset by it.
        /// </summary>
        public int numPagesPart1;
        public string sTitle;
        public string sFileName;
        /// <summary>
        /// Must stay equal to the constants of the same name in GeneralReportToPdf so footers look
        /// the same on template pages and body pages.
        /// </summary>
        public const int footerRowHeight = 10;
        public const int footerLengthFirstLine = 70;

        // Con esta plantilla se consigue que la paginación se inserte justamente al lado
        // del literal "Página X de Y"
        private PdfTemplate _footerTemplate;

        // Constructor
        public GeneralReportPageEvents(GeneralReportToPdf parent)
        {
            // Se establece el tipo de letra (Helvetica) a emplear en el documento
            rc = new ReportClasses {BaseFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false)};

            // Se coge el logotipo que encabezará a cada página
            _parent = parent;
            string resourcePath =
                $@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name
                    };component/Images/Logo_SELNELIX.png";
            _logo = rc.GetImage(resourcePath);
        }

        public override void OnOpenDocument(PdfWriter
            writer, Document document)
        {
            _cb = writer.DirectContent;
            // Drawn as a placeholder on every page and filled only in OnCloseDocument, once the
            // total page count is known.
            _footerTemplate = _cb.CreateTemplate(800, 450);
        }

        // Aquí es donde se gestionan los textos que aparecerán en cada cabecera y pie de página
        public override void OnEndPage(PdfWriter writer, Document document)
        {
            base.OnEndPage(writer, document);

            // Cabecera. Tabla de 2 columnas con una fila y un total de 100.
            PdfPTable table = new PdfPTable(2) {TotalWidth = document.PageSize.Width - 166};
            table.SetWidths(new float[] {33.0f, 67.0f});

            PdfPCell cell = new PdfPCell { HorizontalAlignment = Element.ALIGN_LEFT, BorderWidth = 0 };
            cell.AddElement(_logo);
            table.AddCell(cell);

            cell = new PdfPCell(new Paragraph("", rc.FontBold))
            {
                HorizontalAlignment = Element.ALIGN_RIGHT,
                VerticalAlignment = Element.ALIGN_BOTTOM,
                BorderWidth = 0
            };

            table.AddCell(cell);

            //Insertamos el literal "Página X de Y"
            //Aquí es donde se produce la llamada al fichero de recursos con los literales.
            string pageXofY = string.Format(
                (string) _parent.ResourceDictionary["PrintedSurveyPaging"], (writer.PageNumber + numPagesPart1));
            float sizePageXofY = rc.BaseFont.GetWidthPoint(pageXofY, 10);
            _cb.BeginText();
            _cb.SetFontAndSize(rc.BaseFont, 10);
            // Placed so the text ends exactly where _footerTemplate begins (83 + 12 points in from
            // the right edge), leaving room for the total drawn later.
            _cb.SetTextMatrix(document.PageSize.GetRight(83 + sizePageXofY + 12),
                document.PageSize.GetTop(80 - table.TotalHeight + 8));
            _cb.ShowText(pageXofY);
            _cb.EndText();

            //Aquí insertamos el total de páginas
            _cb.AddTemplate(_footerTemplate, document.PageSize.GetRight(83 + 12),
                document.PageSize.GetTop(80 - table.TotalHeight + 8));

            //Una vez que hemos calculado la anchura de la tabla, colocamos la tabla completa
            float x = document.PageSize.GetLeft(83);
            float y = document.PageSize.GetTop(80 - table.TotalHeight - 18);
            table.WriteSelectedRows(0, -1, x, y, _cb);

            _cb.BeginText();
            _cb.SetFontAndSize(rc.BaseFont, 8);

            //A continuación se escriben dos literales en el pie de página, alineado a la izquierda
            List<string> footerRows = BitMapEditHelper.getLongFileNameInRows(sFileName, footerLengthFirstLine);
            // Rows are laid out top-down: with three rows they land at y = 50, 40 and 30, with the
            // analysis-unit line at 20, matching the footer stamped on template pages.
            int currentRowHeight = footerRows.Count() * footerRowHeight;

            string rowPrefix = "INFORME AGRUPADO. ESTUDIO: ";
            foreach (string rowString in footerRows)
            {
                currentRowHeight -= footerRowHeight;
                _cb.SetTextMatrix(83, document.PageSize.GetBottom(50 + currentRowHeight - 20));
                _cb.ShowText(rowPrefix + rowString);
                // Only the first row carries the prefix.
                rowPrefix = "";
            }
            _cb.SetTextMatrix(83, document.PageSize.GetBottom(20));

            _cb.ShowText("Unidad de análisis: " + sTitle);

            _cb.EndText();

            _cb.Stroke();

        }

        // Cierre de documento, cuya función es escribir el nº total de páginas en la plantilla previamente creada.
        public override void
            OnCloseDocument(PdfWriter writer, Document document)
        {
            base.OnCloseDocument(writer, document);

            _footerTemplate.BeginText();
            _footerTemplate.SetFontAndSize(rc.BaseFont, 10);
            _footerTemplate.SetTextMatrix(0, 0);
            // At close PageNumber is one past the last page, hence the -1; with 3 template pages
            // and 10 body pages every page shows 13.
            _footerTemplate.ShowText((writer.PageNumber - 1 + numPagesPart1).ToString());
            _footerTemplate.EndText();
        }
    }
}
