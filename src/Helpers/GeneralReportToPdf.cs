/*
 * Builds a grouped psychosocial-risk PDF report in two parts and then merges them. Generate shows
 * progress through ProgressProperties and loads per-factor worker counts and statistics into the
 * ReportInfoAgrupado. It then writes the results body into a temporary PDF with
 * GenerateSectionResultados, which places blocks top-down through InsertTable and hands each
 * question block to WriteDatosPreguntas. UpdateTemplate stamps a cover, footers and page numbers
 * onto a copy of a language-specific template. Both temporary files go to rc.MergeAndEncrypt,
 * which produces the requested file. The fonts in rc, the Language, the ResourceDictionary and the
 * _database context are set up before the layout methods read them.
 */
using Welronia.Fpsico.Data;
using Welronia.Fpsico.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using static Welronia.Fpsico.Helpers.ReportClasses;
using Font = iTextSharp.text.Font;
using Color = iTextSharp.text.BaseColor;

namespace Welronia.Fpsico.Helpers
{
    /// <summary>
    /// Generator for the grouped report, derived from FPSICOReport. The layout methods depend on
    /// per-run state (Language, ResourceDictionary, _database) that only Generate assigns.
    /// </summary>
    public class GeneralReportToPdf: FPSICOReport
    {
        /// <summary>
        /// Receives the progress flags and messages. Every write to it in this class is wrapped in
        /// Application.Current.Dispatcher.Invoke with Send priority, so it is only changed on the
        /// dispatcher's thread.
        /// </summary>
        public IProgressProperties ProgressProperties { get; set; }
        /// <summary>
        /// Set by Generate from the languageId it receives, and passed to the chart generator for
        /// the variable questions.
        /// </summary>
        public Language Language { get; set; }
        /// <summary>
        /// Loaded by Generate for the chosen language. It supplies the template file name
        /// (PdfReportAgrupadoTemplate) and the page-number format (PrintedSurveyPaging) used by
        /// UpdateTemplate.
        /// </summary>
        public ResourceDictionary ResourceDictionary { get; set; }

        // The padding between the page's edges and the content
        public const float ContentMarginTop = 80;
        /// <summary>
        /// Lower limit for body content: InsertTable starts a new page once a table would reach
        /// down to 50 points above the page bottom. UpdateTemplate also reuses this value as the
        /// left and bottom edge of the cover columns.
        /// </summary>
        public const float ContentMarginBottom = 50;
        /// <summary>
        /// Left x of every body table and footer line. CreateTextTable subtracts twice this value
        /// from the page width, which leaves 429 of the 595 points of an A4 page.
        /// </summary>
        public const float ContentMarginLeft = 83;
        public const float ContentMarginRight = 83;

        /// <summary>
        /// Vertical gap that InsertTable leaves below every table. UpdateTemplate also uses it as
        /// the y position (20 points) of the analysis-unit footer line.
        /// </summary>
        public const float ContentSpacing = 20;

        /// <summary>
        /// Points by which the second and third cover titles move down for each extra line the
        /// study name is estimated to wrap to; see numberRow in UpdateTemplate.
        /// </summary>
        public const int titleRowHeight = 33;
        /// <summary>
        /// Line pitch in points between the rows of a wrapped study name in the footer.
        /// </summary>
        public const int footerRowHeight = 10;

        /// <summary>
        /// Number of characters assumed to fit on one cover title line when estimating how many
        /// lines the study name needs.
        /// </summary>
        public const int titleLengthPerLine = 37;
        /// <summary>
        /// Row length passed to BitMapEditHelper.getLongFileNameInRows when the study name is split
        /// for the footer.
        /// </summary>
        public const int footerLengthFirstLine = 70;

        /// <summary>
        /// Shared helper that holds the fonts built in the constructor and provides the paragraph,
        /// cell, image and merge helpers used throughout.
        /// </summary>
        private readonly ReportClasses rc;
        /// <summary>
        /// Created in Generate and disposed in its finally block. GenerateSectionResultados reads
        /// the zone list from it, so that method only works after Generate has created the context.
        /// </summary>
        private FpsicoModel _database;

        /// <summary>
        /// Builds every font once so that all sections share them. The Arial fonts come from
        /// FontFactory, while the others use Helvetica with the CP1252 encoding, which covers the
        /// accented Spanish characters in the fixed texts.
        /// </summary>
        public GeneralReportToPdf(IProgressProperties progressProperties)
        {
            rc = new ReportClasses();
            rc.BaseFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
            rc.FontNormal = new Font(FontFactory.GetFont("Arial", 10, Font.NORMAL, Color.Black));
            rc.FontUnderline = new Font(FontFactory.GetFont("Arial", 10, Font.UNDERLINE, Color.Black));
            rc.FontBold = new Font(FontFactory.GetFont("Arial", 10, Font.BOLD, Color.Black));
            rc.FontSmall = new Font(rc.BaseFont, 10, Font.NORMAL, Color.Black);
            rc.FontXSmall = new Font(rc.BaseFont, 8, Font.NORMAL, Color.Black);
            rc.FontBig = new Font(rc.BaseFont, 16, Font.NORMAL, Color.Black);
            rc.FontBigBold = new Font(rc.BaseFont, 18, Font.NORMAL, Color.Black);
            rc.FontXtraSmall = new Font(FontFactory.GetFont("Arial", 4, Font.NORMAL, Color.Black));

            ProgressProperties = progressProperties;
        }

        /// <summary>
        /// Produces the whole report at sFileName. The steps run in order: check for surveys, load
        /// data on rInfoAgrup, write the body into one temporary file, stamp the template into
        /// another, then merge. I/O, permission, entity and data errors come out as
        /// DataException("BDBusyException"). An empty survey list comes out as
        /// ArgumentException("zeroSurveys"), and every other failure as
        /// Exception("GenericException"), so callers tell outcomes apart by the message.
        /// </summary>
        public async override System.Threading.Tasks.Task Generate(Study study, string sFileName, int languageId, ObservableCollection<AdminGeneralReportParam> parameters, ReportInfoAgrupado rInfoAgrup, string sUaName = "", int selectedAnalysisUnitId = 0)
        {
            // Path.GetTempFileName creates both files on disk, empty. newFile receives the stamped
            // template and createdPdfFile the generated body. The finally block deletes both
            // whether the run succeeds or fails.
            string newFile = Path.GetTempFileName();
            string createdPdfFile = System.IO.Path.GetTempFileName();
            try
            {
                #region OPEN INITIAL TASKS
                // With no surveys there is nothing to report. The else branch throws
                // ArgumentException("zeroSurveys"), which the first catch filter does not match;
                // the second catch recognises it by its message and rethrows it unchanged.
                if (rInfoAgrup.SurveyList.Any())
                {
                    // Dispatcher.Invoke is synchronous and Send is the highest dispatcher
                    // priority, so the message is shown before the following work starts.
                    Application.Current.Dispatcher.Invoke(new Action(
                        () =>
                        {
                            ProgressProperties.IsIndeterminated = true;
                            ProgressProperties.ShowProgress = true;
                            ProgressProperties.ProgressMessage = "Paso 1 de 5 - Calculando datos para generar el informe ...";

                        }
                    ), DispatcherPriority.Send);

                    // First throws when no language has this id. That exception does not match the
                    // first catch filter, so it surfaces as GenericException.
                    Language = App.Current.DB.Languages.First(x => x.LanguageId == languageId);
                    ResourceDictionary = new ResourceDictionary();
                    ResourceDictionary.Source = App.GetLanguageUri(Language.Code);

                    // Created here because GenerateSectionResultados queries zones through
                    // _database. The null-conditional Dispose in finally also covers runs that
                    // fail before this line.
                    _database = new FpsicoModel();

                    Application.Current.Dispatcher.Invoke(new Action(
                        () =>
                        {
                            ProgressProperties.IsIndeterminated = true;
                            ProgressProperties.ShowProgress = true;
                            ProgressProperties.ProgressMessage = "Paso 2 de 5 - Calculando trabajadores por factor y riesgo ...";

                        }
                    ), DispatcherPriority.Send);

                    // We load the list of workers per factor and scale
                    rInfoAgrup.LoadTrabajadoresPorFactorYRiesgo();

                    Application.Current.Dispatcher.Invoke(new Action(
                        () =>
                        {
                            ProgressProperties.IsIndeterminated = true;
                            ProgressProperties.ShowProgress = true;
                            ProgressProperties.ProgressMessage = "Paso 3 de 5 - Calculando estadísticas por factor ...";

                        }
                    ), DispatcherPriority.Send);

                    // We load the statistics per factor
                    rInfoAgrup.LoadEstadisticasPorFactor();

                    // Generate filter text
                    var sFilterText = this.ObtenerTextoFiltro(languageId, parameters);

                    // We get the path to the file containing the template:
                    string pdfTemplate = System.AppDomain.CurrentDomain.BaseDirectory + "\\" + ResourceDictionary["PdfReportAgrupadoTemplate"] as string;

                    string finalReportFile = sFileName;

                    // Total page count shown in the template footers: the template's own pages
                    // plus the pages written for the body.
                    int PaginasTotales = 0;

                    #endregion

                    #region PART1 - CREATE INITIAL REVIEW CONTENT

                    // The path to a temporary output file in which to write the PDF 
                    using (FileStream fos = new FileStream(createdPdfFile, FileMode.Append, FileAccess.Write, FileShare.None))
                    {
                        // FileMode.Append works on the empty file created by GetTempFileName.
                        // FileShare.None keeps the file locked until the using block ends, which
                        // happens before MergeAndEncrypt reads it.
                        Application.Current.Dispatcher.Invoke(new Action(
                            () =>
                            {
                                ProgressProperties.ProgressMessage = "Creando un fichero PDF ...";

                            }
                        ), DispatcherPriority.Send);
                        // Create a Document object
                        Document document = new Document(new iTextSharp.text.Rectangle(PageSize.A4));
                        // Create a new PdfWriter object, specifying the output stream
                        PdfWriter writer = PdfWriter.GetInstance(document, fos);
                        // The template is opened here only to count its pages, and the reader is
                        // closed as soon as the page events are configured.
                        PdfReader reader = new PdfReader(pdfTemplate);

                        PaginasTotales = reader.NumberOfPages;

                        // The page-events object is given the template's page count, the filter
                        // text and the output file's base name. It is attached to the writer
                        // before document.Open, so it is in place for the first body page.
                        GeneralReportPageEvents pageEvents = new GeneralReportPageEvents(this)
                        {
                            numPagesPart1 = reader.NumberOfPages,
                            sTitle = sFilterText,
                            sFileName = Path.GetFileNameWithoutExtension(sFileName)
                        };
                        reader.Close();

                        writer.PageEvent = pageEvents;

                        document.Open();

                        // Layout starts 80 points below the top edge. On an A4 page (842 points
                        // high) currentY begins at 762 and moves down as InsertTable writes each
                        // table.
                        var currentY = document.PageSize.Height - ContentMarginTop;

                        this.GenerateSectionResultados(document, writer, sFilterText, study, ref currentY, rInfoAgrup);
                        // Read before document.Close, while writer.PageNumber still holds the
                        // number of the last body page.
                        PaginasTotales += writer.PageNumber;
                        document.Close();
                    }

                    #endregion

                    #region PART2 - CREATE FINAL FILE

                    Application.Current.Dispatcher.Invoke(new Action(
                        () =>
                        {
                            ProgressProperties.IsIndeterminated = true;
                            ProgressProperties.ShowProgress = true;
                            ProgressProperties.ProgressMessage = "Paso 5 de 5 - Generando documento .pdf ...";

                        }
                    ), DispatcherPriority.Send);

                    // The template is stamped only now because its footers need PaginasTotales,
                    // which is known only once the body is complete.
                    UpdateTemplate(pdfTemplate, newFile, sFilterText, PaginasTotales,Path.GetFileNameWithoutExtension(sFileName));

                    Application.Current.Dispatcher.Invoke(new Action(
                        () =>
                        {
                            ProgressProperties.ProgressMessage = "Finalizando...";
                        }
                    ), DispatcherPriority.Send);

                    // The stamped template (newFile) and the body (createdPdfFile) are passed in
                    // this order, together with the destination path and a fixed label.
                    rc.MergeAndEncrypt(newFile, createdPdfFile, finalReportFile, "ERP Informe agrupado");
                    #endregion
                }
                else
                {
                    throw new ArgumentException("zeroSurveys");
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is EntityException || ex is DataException)
            {
                // Expected I/O, permission and data-layer errors are logged and replaced by
                // DataException("BDBusyException"). The original exception is not attached, so its
                // details are only in the log.
                App.LogCurrentException(ex);
                throw new DataException("BDBusyException");
            }
            catch (Exception ex)
            {
                // Only the zeroSurveys exception keeps its identity; a bare throw preserves its
                // stack trace. Any other failure is logged and replaced by a generic exception.
                App.LogCurrentException(ex);
                if (ex.Message == "zeroSurveys")
                    throw;
                else
                    throw new Exception("GenericException");
            }
            finally
            {
                // Runs on every path. The context is disposed, both temporary files are deleted
                // and the progress indicator is hidden. A failed delete is only logged, so it
                // cannot replace the exception already being thrown.
                _database?.Dispose();
                // The temporary files must be deleted
                try
                {
                    File.Delete(newFile);
                    File.Delete(createdPdfFile);
                }
                catch (Exception ex)
                {
                    App.LogCurrentException(ex);
                }
                Application.Current.Dispatcher.Invoke(new Action(
                    () =>
                    {
                        ProgressProperties.ShowProgress = false;
                    }
                ), DispatcherPriority.Send);
            }
        }

        /// <summary>
        /// Reads the template PDF, adds content to it and saves it to a new PDF file 
        /// </summary>
        /// <param name="filePath">The path to and name of the PDF file to save</param>
        private void UpdateTemplate(string localTemplatepathFile, string filePath, string titleFooter, int TotalPages
            , string sFileName)
        {
            // The cover is written on page 1 and the footers on pages 2 onward. The template file
            // itself is only read, and the result is written to filePath.
            PdfReader reader = new PdfReader(localTemplatepathFile);

            using FileStream output = new FileStream(filePath, FileMode.Create);
            // With RotateContents set to false, stamped coordinates are applied as given, without
            // compensating for any page rotation.
            PdfStamper stamper = new PdfStamper(reader, output)
            {
                RotateContents = false
            };
            // Page 1 is the cover. Its three titles are placed below through separate ColumnText
            // objects on the same over-content layer.
            PdfContentByte overContent = stamper.GetOverContent(1);

            Phrase phrase = new Phrase(titleFooter, rc.FontBig);
            Phrase phraseUnidadAnalisis = new Phrase("UNIDAD DE ANÁLISIS", rc.FontBig);

            // Each cover title is a borderless, centred one-cell table 400 points wide. The top
            // edge of its ColumnText sets the title's vertical position.
            PdfPTable table = new PdfPTable(1);
            table.SetWidths(new float[] { 400 });
            table.TotalWidth = 400f;
            table.DefaultCell.Border = PdfPCell.BOTTOM_BORDER;
            table.HorizontalAlignment = Element.ALIGN_CENTER;
            PdfPCell cell = new PdfPCell(new Paragraph("ESTUDIO: " + sFileName, rc.FontBigBold))
            {
                BorderWidth = 0,
                Padding = 4,
                Colspan = 4,
                HorizontalAlignment = PdfPCell.ALIGN_CENTER
            };
            table.AddCell(cell);

            ColumnText ct = new ColumnText(stamper.GetOverContent(1));
            ct.AddElement(table);
            // The column spans from (50, 50) to (530, 440). ColumnText fills from the top, so the
            // study title starts just under y 440 and wraps downward when it is long.
            ct.SetSimpleColumn(ContentMarginBottom, ContentMarginBottom, 530, 440);
            
            ct.Go();


            // Estimates the extra lines the study title takes. A 60-character name gives 60/37 =
            // 1, which is not above 1, so 0. An 80-character name gives 2, so 1, and the lower
            // titles move 33 points down. A 111-character name gives 3, so 2, a shift of 66
            // points.
            int numberRow = sFileName.Length / titleLengthPerLine > 1 ? sFileName.Length / titleLengthPerLine - 1 : 0;


            table = new PdfPTable(1);
            table.SetWidths(new float[] { 400 });
            table.TotalWidth = 400f;
            table.DefaultCell.Border = PdfPCell.BOTTOM_BORDER;
            table.HorizontalAlignment = Element.ALIGN_CENTER;
            cell = new PdfPCell(new Paragraph(phraseUnidadAnalisis))
            {
                BorderWidth = 0,
                Padding = 4,
                Colspan = 4,
                HorizontalAlignment = PdfPCell.ALIGN_CENTER
            };
            table.AddCell(cell);

            ColumnText ct3 = new ColumnText(stamper.GetOverContent(1));
            ct3.AddElement(table);
            // Column top 60 points below the study title's, lowered by titleRowHeight for each
            // estimated extra line so the texts do not overlap.
            ct3.SetSimpleColumn(ContentMarginBottom, ContentMarginBottom, 530, 380 - titleRowHeight * numberRow);
            
            ct3.Go();

            table = new PdfPTable(1);
            table.SetWidths(new float[] { 400 });
            table.TotalWidth = 400f;
            table.DefaultCell.Border = PdfPCell.BOTTOM_BORDER;
            table.HorizontalAlignment = Element.ALIGN_CENTER;
            cell = new PdfPCell(new Paragraph(phrase))
            {
                BorderWidth = 0,
                Padding = 4,
                Colspan = 4,
                HorizontalAlignment = PdfPCell.ALIGN_CENTER
            };
            table.AddCell(cell);

            ColumnText ct2 = new ColumnText(stamper.GetOverContent(1));
            ct2.AddElement(table);
            // The analysis-unit text goes another 40 points lower, with the same shift applied.
            ct2.SetSimpleColumn(ContentMarginBottom, ContentMarginBottom, 530, 340 - titleRowHeight * numberRow);
            
            ct2.Go();

            // Footer and paging on every page after the cover
            List<string> lstParams = BitMapEditHelper.getLongFileNameInRows(sFileName, footerLengthFirstLine);
            // Footer and paging are stamped on every template page from 2 onward. The body pages
            // are not touched here.
            for (int i = 2; i <= reader.NumberOfPages; i++)
            {
                overContent = stamper.GetOverContent(i);

                // A single row is written at y 30 with the fixed report prefix.
                if (lstParams.Count() <= 1)
                {
                    ColumnText.ShowTextAligned(overContent, Element.ALIGN_LEFT,
                        new Phrase("INFORME AGRUPADO. ESTUDIO: " + lstParams[0], rc.FontXSmall),
                        ContentMarginLeft, 30, 0);
                }
                else
                {
                    // Several rows are stacked upward from y 30. With three rows, y starts at 30;
                    // each pass first subtracts 10, so the rows land at 50, 40 and 30, and the
                    // first row, which carries the prefix, is on top.
                    var y = lstParams.Count() * footerRowHeight;
                    string footerTitle = "INFORME AGRUPADO. ESTUDIO: ";
                    foreach(string p in lstParams)
                    {
                        y = y - footerRowHeight;
                        ColumnText.ShowTextAligned(overContent, Element.ALIGN_LEFT,
                        new Phrase(footerTitle + p, rc.FontXSmall),
                        ContentMarginLeft, 30+y, 0);
                        // Clearing the prefix leaves it only on the first, highest row.
                        footerTitle = "";
                    }
                }

                // Written at y 20 (ContentSpacing), below the study rows, with the filter text as
                // the analysis-unit name.
                ColumnText.ShowTextAligned(overContent, Element.ALIGN_LEFT,
                    new Phrase("Unidad de análisis: " + titleFooter, rc.FontXSmall),
                    ContentMarginLeft, ContentSpacing, 0);

 
                // The resource format receives the page index as {0}, and the total count is
                // appended after the formatted text. For page 3 of 25 the result is the formatted
                // text followed by 25. It is drawn at x 440, y 783, near the top right of an A4
                // page.
                string paging = string.Format(ResourceDictionary["PrintedSurveyPaging"] as string, i) + TotalPages.ToString();
                ColumnText.ShowTextAligned(overContent, Element.ALIGN_LEFT,
                    new Phrase(paging, rc.FontNormal), 
                        440, 
                        783, 
                        0);

            }

            // Close writes the stamped PDF to output. The using-declared stream is disposed
            // afterwards, when the method returns.
            stamper.Close();
        }

        /// <summary>
        /// Writes section 4 in flow order: the introductory text, two participation charts, one
        /// chart per variable question, the main factors chart, and then for each factor a heading,
        /// a chart, the worker and statistics tables and the per-question detail. Every block goes
        /// through InsertTable, which advances currentY and breaks pages. currentY is passed by ref
        /// so the caller sees the final position.
        /// </summary>
        public void GenerateSectionResultados(Document doc, PdfWriter writer, string sFooter, Study study, ref float currentY,ReportInfoAgrupado rInfo)
        {
            Application.Current.Dispatcher.Invoke(new Action(
                        () =>
                        {
                            ProgressProperties.ProgressMessage = "Generando el texto inicial...";
                        }
                    ), DispatcherPriority.Send);

            // With a single column this width only sets a proportion. The real width comes from
            // the TotalWidth that CreateTextTable sets.
            float iWidth = doc.PageSize.Width - 286;
            float[] widthsTotal = new[] { iWidth };

            #region INITIAL TEXT

            PdfPTable table = CreateTextTable(doc, widthsTotal);
            table.AddCell(rc.AddParagraph(doc, "4. RESULTADOS", rc.FontBold));
            table.AddCell(rc.AddParagraph(doc, "4.1 Identificación del colectivo", rc.FontBold));
            table.AddCell(rc.AddParagraph(doc, sFooter.ToUpper(), rc.FontNormal));
            table.AddCell(rc.AddParagraph(doc, "4.2 Datos sociodemográficos de la población", rc.FontBold));
            table.AddCell(rc.AddParagraph(doc, "Se ofrecen los gráficos de participación para el conjunto de la muestra seleccionada y para cada unidad de análisis, así como un gráfico con la tasa de participación global.", rc.FontNormal));

            currentY = InsertTable(doc, writer, currentY, table);

            #endregion

            // Adds 10 points of space on top of the 20-point gap that InsertTable already left.
            currentY = currentY - 10;

            #region REPORT CHARTS, TASA PARTICIPACION EN %

            Application.Current.Dispatcher.Invoke(new Action(
                () =>
                {
                    ProgressProperties.ProgressMessage = "Generando el gráfico \"Tasa de participación\"...";
                }
            ), DispatcherPriority.Send);

            table = CreateTextTable(doc, widthsTotal);
            using Bitmap chartParticipation = GraphicsMaker.Agrupado.GetParticipationRate(study, 430, rInfo);
            
            // The using declarations keep each bitmap alive until the method ends, after its image
            // has been added to a table.
            table.AddCell(rc.AddImage(chartParticipation));
            currentY = InsertTable(doc, writer, currentY, table);

            currentY = currentY - 10;


            #endregion

            #region REPORT CHARTS, TASA PARTICIPACION EN %

            Application.Current.Dispatcher.Invoke(new Action(
                () =>
                {
                    ProgressProperties.ProgressMessage = "Generando el gráfico \"Tasa de participación\"...";
                }
            ), DispatcherPriority.Send);

            PdfPTable table3 = CreateTextTable(doc, widthsTotal);
            using Bitmap chartParticipation3 = GraphicsMaker.Agrupado.GetParticipationRatePercent(study, 430, rInfo);
            table3.AddCell(rc.AddImage(chartParticipation3));
            currentY = InsertTable(doc, writer, currentY, table3);

            currentY = currentY - 10;


            #endregion

            #region REPORT CHARTS, DEMO CHARTS BY VARIABLE QUESTIONS

            Application.Current.Dispatcher.Invoke(new Action(
                () =>
                {
                    ProgressProperties.ProgressMessage = "Generando los gráficos de preguntas variables...";

                }
            ), DispatcherPriority.Send);

            // Only the study's questions flagged as variable, in QuestionId order. The query runs
            // when the foreach below enumerates it.
            IQueryable<Question> questionsDemo = (from s in App.Current.DB.Questions.OrderBy(x => x.QuestionId).Where(x => x.StudyId == study.StudyId && x.IsVariable == true).Select(x => x) select s);

            // Gathers several variable charts so they share pages. It is flushed through
            // InsertTable when the next chart would not fit, and then replaced by a new table.
            PdfPTable tableVar = new PdfPTable(1)
            {
                WidthPercentage = 100,
                TotalWidth = doc.PageSize.Width - 2 * ContentMarginLeft
            };

            // Treated as the usable page height for a chart: 842 - 130 = 712 points on A4. The
            // checks below take a third of a bitmap's pixel height as its printed height, so any
            // chart taller than 2136 pixels is split.
            float fNewPageYBottomLimit = doc.PageSize.Height - 130;

            PdfPCell CellSpacing = new PdfPCell()
            {
                BorderWidth = 0,
            };
            foreach (Question question in questionsDemo)
            {
                try
                {
                    using Bitmap questionVarChart = GraphicsMaker.Agrupado.GetParticipationRate_byVariable(study, this.Language, 430, rInfo, question);
                    // If adding this chart would pass the limit, the charts gathered so far are
                    // written first, with an empty spacing cell at the end, and a new table is
                    // started.
                    if ((tableVar.TotalHeight + (questionVarChart.Height / 3)) > fNewPageYBottomLimit)
                    {
                        tableVar.AddCell(CellSpacing);
                        currentY = InsertTable(doc, writer, currentY, tableVar);
                        currentY = currentY - 10;
                        tableVar = new PdfPTable(1)
                        {
                            WidthPercentage = 100,
                            TotalWidth = doc.PageSize.Width - 2 * ContentMarginLeft
                        };
                    }
                    // Slices a chart that is too tall for one page. For a 5000-pixel chart the
                    // first slice covers rows 0–2136, leaving a remainder of 5000 - 2136 + 15 =
                    // 2879 pixels. 2879/3 = 959, still above 712, so a second 2136-pixel slice
                    // leaves 758 pixels (252 points), which ends the loop.
                    if((questionVarChart.Height / 3) > fNewPageYBottomLimit)
                    {
                        Bitmap subBitmap = questionVarChart;
                        Int32 margin = 15;
                        Int32 newY = (Int32)(fNewPageYBottomLimit * 3);
                        do
                        {
                            using Bitmap cropped = BitMapEditHelper.CropBitmap(subBitmap, new System.Drawing.Rectangle(0, 0, questionVarChart.Width, newY));
                            // Each full slice is written at once in its own table, so every slice
                            // starts on a fresh page or directly below the previous content.
                            tableVar.AddCell(rc.AddImage(cropped));
                            tableVar.AddCell(CellSpacing);
                            currentY = InsertTable(doc, writer, currentY, tableVar);
                            tableVar = new PdfPTable(1)
                            {
                                WidthPercentage = 100,
                                TotalWidth = doc.PageSize.Width - 2 * ContentMarginLeft
                            };
                            Bitmap previousBitmap = subBitmap;
                            // The next slice starts margin (15) pixels above the cut, so the rows
                            // around each break appear on both sides of it.
                            subBitmap = BitMapEditHelper.CropBitmap(subBitmap, new System.Drawing.Rectangle(0, (newY - margin), 
                                                                                questionVarChart.Width, subBitmap.Height - newY + margin));
                            // The original chart is disposed by its using declaration, so only the
                            // intermediate remainders are disposed here.
                            if (previousBitmap != questionVarChart) previousBitmap.Dispose();
                        }
                        while ((subBitmap.Height / 3) > fNewPageYBottomLimit);
                        // The final remainder fits on a page and stays in tableVar, to be written
                        // together with the following charts.
                        tableVar.AddCell(rc.AddImage(subBitmap));
                        subBitmap.Dispose();
                    }
                    else
                    {
                        tableVar.AddCell(rc.AddImage(questionVarChart));
                        tableVar.AddCell(CellSpacing);
                    }
                }
                catch (Exception e)
                {
                    // A chart that fails is logged and left out. Whatever was gathered before it
                    // is written, and a new table is started so the loop can continue with the
                    // next question.
                    App.LogCurrentException(e);
                    // The charts already gathered are written before going on with the next question.
                    if (tableVar.TotalHeight > 0)
                    {
                        currentY = InsertTable(doc, writer, currentY, tableVar);
                    }
                    tableVar = new PdfPTable(1)
                    {
                        WidthPercentage = 100,
                        TotalWidth = doc.PageSize.Width - 2 * ContentMarginLeft
                    };
                }
                
            }
            // Add the remaining table
            if (tableVar.TotalHeight > 0)
            {
                // Writes the charts still gathered after the last question, if any.
                currentY = InsertTable(doc, writer, currentY, tableVar);
            }

            #endregion

            #region REPORT CHARTS, MAIN FACTORS

            Application.Current.Dispatcher.Invoke(new Action(
                () =>
                {
                    ProgressProperties.ProgressMessage = "Generando el gráfico \"Valoración de la exposición a los factores de riesgo psicosocial\"...";

                }
            ), DispatcherPriority.Send);

            table = CreateTextTable(doc, widthsTotal);
            table.AddCell(rc.AddParagraph(doc, "4.3. Valoración de la exposición a los factores de riesgo psicosocial", rc.FontBold));
            table.AddCell(rc.AddParagraph(doc, "Se muestra el gráfico resumen de la exposición para cada uno de los nueve factores que analiza el método FPSICO 4.1 para las siguientes unidades de análisis: " + sFooter.ToUpper(), rc.FontNormal));

            currentY = InsertTable(doc, writer, currentY, table);

            currentY = currentY - 10;

            Application.Current.Dispatcher.Invoke(new Action(
                () =>
                {
                    ProgressProperties.ProgressMessage = "Generando el gráfico principal...";

                }
            ), DispatcherPriority.Send);

            // All factors in FactorId order. This list feeds both the summary chart and the
            // per-factor loop, so the numbering in that loop follows the same order.
            List<Factor> factors = (from s in App.Current.DB.Factors.OrderBy(x => x.FactorId).Select(x => x) select s).ToList();

            using Bitmap chartMainFactors = GraphicsMaker.Agrupado.GetMainFactorsImage(study, 430, rInfo, factors, true, true);
            PdfPTable table1 = CreateTextTable(doc, widthsTotal);
            table1.AddCell(rc.AddImage(chartMainFactors));
            currentY = InsertTable(doc, writer, currentY, table1);

            PdfPTable tableText = CreateTextTable(doc, widthsTotal);
            tableText.AddCell(rc.AddParagraph(doc, "A continuación se exponen detalladamente los distintos factores de riesgo psicosocial.", rc.FontNormal));
            currentY = InsertTable(doc, writer, currentY, tableText);

            // Generate reports factor by factor
            int factorIndex = 0;

            // Supplies the per-question answer data for each factor; it is disposed after the
            // factor loop.
            OleDbOperationsReports DB = new OleDbOperationsReports();
            // Zone descriptions for the study's template, in ZoneId order, used as labels in each
            // factor chart.
            List<string> zoneList = (from s in _database.Zones.Where(x => x.StudyTemplateId == study.StudyTemplateId).OrderBy(x => x.ZoneId).Select(x => x.Description) select s).ToList();

            foreach (Factor factor in factors)
            {
                // 1-based position of the factor in the list. It numbers the headings 4.3.1, 4.3.2
                // and so on, and is cast to short for the worker-count lookup, so that lookup
                // receives the position rather than FactorId.
                factorIndex++;

                Application.Current.Dispatcher.Invoke(new Action(
                () =>
                {
                    ProgressProperties.IsIndeterminated = true;
                    ProgressProperties.ShowProgress = true;
                    ProgressProperties.ProgressMessage = string.Format("Paso 4 de 5 - Calculando datos Factor ({0}) ...", factor.Code);

                }
                ), DispatcherPriority.Send);

                #region FACTOR
                // We add a cell with the factor heading
                PdfPTable tableFactor = CreateTextTable(doc, widthsTotal);
                tableFactor.AddCell(rc.AddParagraph(doc, "4.3." + factorIndex + " " + factor.Description, rc.FontBold));
                currentY = InsertTable(doc, writer, currentY, tableFactor);

                #endregion

                #region FACTOR BAR CHART
                // We add a cell with the factor chart
                PdfPTable tableFactorChart = CreateTextTable(doc, widthsTotal);
                using Bitmap oneFactorChart = GraphicsMaker.Agrupado.GetOneFactorImage(430, rInfo, zoneList, factor.FactorId, factor.Code, factor.Description, true, true);
                tableFactorChart.AddCell(rc.AddImage(oneFactorChart));
                currentY = InsertTable(doc, writer, currentY, tableFactorChart);
                #endregion

                #region FACTOR WORKERS AND STATISTICS

                // Four equal columns. The first row is one header cell spanning all four, followed
                // by one cell per zone with its description and then one cell per zone with its
                // count. With four zones this gives a header row, a row of names and a row of
                // counts.
                PdfPTable tableWorkers = new PdfPTable(4);
                tableWorkers.SetWidths(new float[] { 108, 108, 108, 108 });
                tableWorkers.TotalWidth = doc.PageSize.Width - 2 * ContentMarginLeft;
                PdfPCell cell = new PdfPCell(new Phrase("Nº de trabajadores en cada nivel de riesgo", rc.FontNormal))
                {
                    BorderWidth = 1,
                    Padding = 4,
                    Colspan = 4,
                    HorizontalAlignment = PdfPCell.ALIGN_CENTER
                };
                tableWorkers.AddCell(cell);
                // Lists every zone in App.Current.DB, unlike zoneList, which is filtered by the
                // study's template. The value loop below uses the same ordering, so names and
                // counts line up.
                foreach (Zone errow in App.Current.DB.Zones.OrderBy(x=>x.ZoneId))
                {
                    rc.SetCell(ref tableWorkers, errow.Description);

                } 
                foreach (Zone errow in App.Current.DB.Zones.OrderBy(x => x.ZoneId))
                {
                    // SingleOrDefault yields 0 when there is no entry for this factor and zone,
                    // and throws when there is more than one.
                    Int32 counted = ((from worker in rInfo.TrabajadoresPorFactorYRiesgo((short)factorIndex, errow.ZoneId) select worker.Workers).SingleOrDefault());
                    PdfPCell cellValue = new PdfPCell(new Phrase(counted.ToString(), rc.FontNormal))
                    {
                        BorderWidth = 1,
                        Padding = 4,
                        
                    };
                    // Each known colour name maps to a fixed fill. A zone with any other Colour
                    // value keeps the default cell background.
                    if(errow.Colour == "Verde")
                    {
                        cellValue.BackgroundColor = new Color(ColorTranslator.FromHtml("#00b04f"));
                    }
                    if (errow.Colour == "Amarillo")
                    {
                        cellValue.BackgroundColor = new Color(ColorTranslator.FromHtml("#ffff00"));
                    }
                    if (errow.Colour == "Naranja")
                    {
                        cellValue.BackgroundColor = new Color(ColorTranslator.FromHtml("#ffbf00"));
                    }
                    if (errow.Colour == "Rojo")
                    {
                        cellValue.BackgroundColor = new Color(ColorTranslator.FromHtml("#ff0000"));
                    }

                    cellValue.HorizontalAlignment = PdfPCell.ALIGN_CENTER;
                    tableWorkers.AddCell(cellValue);                  
                }
                currentY = InsertTable(doc, writer, currentY, tableWorkers);

                PdfPTable tableStats = new PdfPTable(4);
                tableStats.SetWidths(new float[] { 85, 85, 85, 85 });
                
                // 429 - 80 = 349 points on A4. The table spans x 123 to 472 with the 40-point
                // shift passed to InsertTable, leaving it 40 points inside each side of the usual
                // 83–512 content band.
                tableStats.TotalWidth = doc.PageSize.Width - 2 * ContentMarginLeft - ContentMarginTop;
                rc.SetCell(ref tableStats, "Rango");
                rc.SetCell(ref tableStats, "Media");
                rc.SetCell(ref tableStats, "Desviación típica");
                rc.SetCell(ref tableStats, "Mediana");
                // Expects at most one statistics entry per factor; SingleOrDefault throws when
                // there are more.
                StatisticData stat = (from statistic in rInfo.EstadisticasPorFactor(factor.FactorId) select statistic).SingleOrDefault();
                rc.SetCell(ref tableStats, stat.Rank);
                // A NaN value is printed as 0.00. The {0:0.00} format always shows two decimals,
                // using the current culture's decimal separator.
                rc.SetCell(ref tableStats, string.Format("{0:0.00}", stat.Mean.ToString() == "NaN" ? 0d : stat.Mean));
                
                rc.SetCell(ref tableStats, string.Format("{0:0.00}", stat.StandardDeviation.ToString() == "NaN" ? 0d : stat.StandardDeviation));
                rc.SetCell(ref tableStats, string.Format("{0:0.00}", stat.Median.ToString() == "NaN" ? 0d : stat.Median));

                currentY = InsertTable(doc, writer, currentY, tableStats, 40);

                #endregion

                #region PREGUNTAS (DEVELOP QUESTIONS)
                // List of questions for current factor 
                List<PreguntasPorFactor> lPreguntas = DB.GetDatosPreguntasPorFactor(study.StudyId, factor.FactorId, rInfo);
                // Number of surveys in the grouping. WriteDatosPreguntas divides every answer
                // count by it to get percentages.
                int iSurveys = rInfo.SurveyList.Count();

                PdfPTable tablePre = CreateTextTable(doc, widthsTotal);
                // Three factor codes split their items into named blocks by fixed item codes, each
                // block with its own underlined subheading. Any other code lists all of its
                // questions in a single block.
                switch (factor.Code)
                    {
                    case "AU":
                        tablePre.AddCell(rc.AddParagraph(doc, $"La evaluación de {factor.Description} se recoge en dos grandes bloques partir de los siguientes 12 ítems de los que se adjuntan el porcentaje de respuestas dadas a cada pregunta y el gráfico que lo representa:", rc.FontNormal));
                        tablePre.AddCell(rc.AddParagraph(doc, " ", rc.FontNormal));

                        tablePre.AddCell(rc.AddParagraph(doc, "Autonomía temporal", rc.FontUnderline));
                        currentY = InsertTable(doc, writer, currentY, tablePre);
                        // Items are picked by Code. A listed code missing from lPreguntas simply
                        // produces no entry. The matching rows are ordered by QuestionId and
                        // reduced to distinct question texts before writing.
                        List<string> lCodesAU = new List<string>() { "3", "7", "8", "9" };
                        List<PreguntasPorFactor> lpreguntasCodesAU = (from x in lPreguntas.OrderBy(x => x.Code)
                                                                      where lCodesAU.Contains(x.Code)
                                                                      select x).ToList();
                        List<string> lstPreguntasAU = (from x in lpreguntasCodesAU.OrderBy(x => x.QuestionId)
                                                       select x.Pregunta).Distinct().ToList();
                        currentY = WriteDatosPreguntas(doc, writer, currentY, widthsTotal, lpreguntasCodesAU, iSurveys, lstPreguntasAU);

                        tablePre = CreateTextTable(doc, widthsTotal);
                        tablePre.AddCell(rc.AddParagraph(doc, "Autonomía decisional", rc.FontUnderline));
                        currentY = InsertTable(doc, writer, currentY, tablePre);
                        // The same pattern repeats for every block: filter by a code list, reduce
                        // to distinct texts, then call WriteDatosPreguntas, which returns the new
                        // Y.
                        lCodesAU = new List<string>() { "10a", "10b", "10c", "10d", "10e", "10f", "10g", "10h" };
                        lpreguntasCodesAU = (from x in lPreguntas.OrderBy(x => x.Code)
                                             where lCodesAU.Contains(x.Code)
                                             select x).ToList();
                        lstPreguntasAU = (from x in lpreguntasCodesAU.OrderBy(x => x.QuestionId)
                                          select x.Pregunta).Distinct().ToList();
                        currentY = WriteDatosPreguntas(doc, writer, currentY, widthsTotal, lpreguntasCodesAU, iSurveys, lstPreguntasAU);
                        break;
                    case "CT":
                        tablePre.AddCell(rc.AddParagraph(doc, $"La evaluación de {factor.Description} se recoge en tres grandes bloques a partir de los siguientes 13 ítems de los que se adjuntan el porcentaje de respuestas dadas a cada pregunta y el gráfico que lo representa:", rc.FontNormal));
                        tablePre.AddCell(rc.AddParagraph(doc, " ", rc.FontNormal));

                        tablePre.AddCell(rc.AddParagraph(doc, "Presiones de tiempos", rc.FontUnderline));
                        currentY = InsertTable(doc, writer, currentY, tablePre);
                        List<string> lCodesCT = new List<string>() { "23", "24", "25" };
                        List<PreguntasPorFactor> lpreguntasCodesCT = (from x in lPreguntas.OrderBy(x => x.Code)
                                                                      where lCodesCT.Contains(x.Code)
                                                                      select x).ToList();
                        List<string> lstPreguntasCT = (from x in lpreguntasCodesCT.OrderBy(x => x.QuestionId)
                                                       select x.Pregunta).Distinct().ToList();
                        currentY = WriteDatosPreguntas(doc, writer, currentY, widthsTotal, lpreguntasCodesCT, iSurveys, lstPreguntasCT);

                        tablePre = CreateTextTable(doc, widthsTotal);
                        tablePre.AddCell(rc.AddParagraph(doc, "Esfuerzo de atención", rc.FontUnderline));
                        currentY = InsertTable(doc, writer, currentY, tablePre);
                        lCodesCT = new List<string>() { "21", "22", "27", "30", "31", "32" };
                        lpreguntasCodesCT = (from x in lPreguntas.OrderBy(x => x.Code)
                                             where lCodesCT.Contains(x.Code)
                                             select x).ToList();
                        lstPreguntasCT = (from x in lpreguntasCodesCT.OrderBy(x => x.QuestionId)
                                          select x.Pregunta).Distinct().ToList();
                        currentY = WriteDatosPreguntas(doc, writer, currentY, widthsTotal, lpreguntasCodesCT, iSurveys, lstPreguntasCT);

                        tablePre = CreateTextTable(doc, widthsTotal);
                        tablePre.AddCell(rc.AddParagraph(doc, "Cantidad y dificultad de la tarea", rc.FontUnderline));
                        currentY = InsertTable(doc, writer, currentY, tablePre);
                        // Item code 4 is grouped in this block together with the codes in the
                        // twenties.
                        lCodesCT = new List<string>() { "26", "28", "29", "4" };
                        lpreguntasCodesCT = (from x in lPreguntas.OrderBy(x => x.Code)
                                             where lCodesCT.Contains(x.Code)
                                             select x).ToList();
                        lstPreguntasCT = (from x in lpreguntasCodesCT.OrderBy(x => x.QuestionId)
                                          select x.Pregunta).Distinct().ToList();
                        currentY = WriteDatosPreguntas(doc, writer, currentY, widthsTotal, lpreguntasCodesCT, iSurveys, lstPreguntasCT);
                        break;
                    case "DP":
                        tablePre.AddCell(rc.AddParagraph(doc, $"La evaluación de {factor.Description} se recoge en dos grandes bloques a partir de los siguientes 9 ítems de los que se adjuntan el porcentaje de respuestas dadas a cada pregunta y el gráfico que lo representa:", rc.FontNormal));
                        tablePre.AddCell(rc.AddParagraph(doc, " ", rc.FontNormal));

                        tablePre.AddCell(rc.AddParagraph(doc, "Exigencias cognitivas", rc.FontUnderline));
                        currentY = InsertTable(doc, writer, currentY, tablePre);
                        //Identifico las preguntas de Exigencias Cognitivas
                        List<string> lCodesExigenciasCognitivas = new List<string>() { "33a", "33b","33c","33d","33e" };
                        //Filtro la Nap por la operación para las preguntas identificadas
                        List<PreguntasPorFactor> lpreguntasCodesExigenciasCognitivas = (from x in lPreguntas.OrderBy(x => x.Code)
                                                                                        where lCodesExigenciasCognitivas.Contains(x.Code)
                                                                                        select x).ToList();

                        List<string> lstPreguntasExigenciasCognitivas = (from x in lpreguntasCodesExigenciasCognitivas.OrderBy(x => x.QuestionId)
                                                                         select x.Pregunta).Distinct().ToList();
                        currentY = WriteDatosPreguntas(doc, writer, currentY, widthsTotal, lpreguntasCodesExigenciasCognitivas, iSurveys, lstPreguntasExigenciasCognitivas);


                        tablePre = CreateTextTable(doc, widthsTotal);
                        tablePre.AddCell(rc.AddParagraph(doc, "Exigencias emocionales", rc.FontUnderline));
                        currentY = InsertTable(doc, writer, currentY, tablePre);
                        //Identifico las preguntas de Exigencias Emocionales
                        lCodesExigenciasCognitivas = new List<string>() { "33f", "34a", "34b", "34c", "34d", "35", "36" };
                        //Filtro la Nap por la operación para las preguntas identificadas
                        lpreguntasCodesExigenciasCognitivas = (from x in lPreguntas.OrderBy(x => x.Code)
                                                                                        where lCodesExigenciasCognitivas.Contains(x.Code)
                                                                                        select x).ToList();

                        List<string> lstPreguntasExigenciasEmocionales = (from x in lpreguntasCodesExigenciasCognitivas.OrderBy(x => x.QuestionId)
                                                                             select x.Pregunta).Distinct().ToList();
                        currentY = WriteDatosPreguntas(doc, writer, currentY, widthsTotal, lpreguntasCodesExigenciasCognitivas, iSurveys, lstPreguntasExigenciasEmocionales);

                        break;
                    default:
                        // Every question of the factor is written in one block, ordered by
                        // QuestionId and reduced to distinct texts.
                        List<string> lstPreguntasFactor = (from x in lPreguntas.OrderBy(x => x.QuestionId)
                                                           select x.Pregunta).Distinct().ToList();
                        tablePre.AddCell(rc.AddParagraph(doc, $"La evaluación de {factor.Description} se hace a partir de los siguientes ítems de los que se adjunta el porcentaje de respuestas dadas a cada pregunta y el gráfico que lo representa:", rc.FontNormal));
                        currentY = InsertTable(doc, writer, currentY, tablePre);
                        currentY = WriteDatosPreguntas(doc, writer, currentY, widthsTotal, lPreguntas, iSurveys, lstPreguntasFactor);
                        break;
                }
                #endregion
            }
            // Disposed only after every factor has been written.
            DB.Dispose();
            #endregion
        }

        /// <summary>
        /// For each question text in lstPreguntas, writes a heading line and a two-column block:
        /// the answers with their percentages on the left and a bar chart on the right. lPreguntas
        /// holds one row per question and answer, each with a Count, and percentages are computed
        /// against iSurveys. Returns the Y below the last block so the caller can continue from
        /// there.
        /// </summary>
        private float WriteDatosPreguntas(Document doc, PdfWriter writer, float currentY, float[] widths, List<PreguntasPorFactor> lPreguntas, int iSurveys, List<string> lstPreguntas)
        {
            foreach (String question in lstPreguntas)
            {
                // Several rows share a question text, one per answer. The first of them supplies
                // the code and the text for the heading.
                PreguntasPorFactor sq = (from x in lPreguntas.Where(x => x.Pregunta == question) select x).First();
                //En el caso de las preguntas escala adicionamos al texto de la pregunta la aclaración de que es informativo y responde a la redacción estandarizada junto con la pregunta
                string sPregunta = sq.Pregunta;

                // Items 19, 21 and 22 get a note appended to their text saying they are
                // descriptive only.
                List<string> lstCodigosEscala_adicional = new List<string>() { "19", "21", "22" };
                if (lstCodigosEscala_adicional.Contains(sq.Code))
                {
                    sPregunta = $"{sPregunta} (Sólo a título descriptivo)";
                }

                string sQuestion = (from x in lPreguntas.Where(x => x.Pregunta == question) select x.Code).First() + " - " + sPregunta;

                PdfPTable tablePre = CreateTextTable(doc, widths);
                tablePre.AddCell(rc.AddParagraph(doc, sQuestion, rc.FontNormal));
                currentY = InsertTable(doc, writer, currentY, tablePre);

                #region Control de repetidos
                // Keeps one row per answer text: the last one in AnswerTemplateId order. With rows
                // A("Sí"), B("Sí") and C("No"), A is removed because "Sí" appears twice. B then
                // finds only itself and stays, and C stays.
                List<PreguntasPorFactor> lstPreguntasPesadas = (from x in lPreguntas.OrderBy(x => x.AnswerTemplateId) where x.Pregunta == question select x).ToList();
                List<PreguntasPorFactor> lstPreguntasPesadas2 = new List<PreguntasPorFactor>();
                lstPreguntasPesadas2.AddRange(lstPreguntasPesadas);
                    foreach (PreguntasPorFactor ppf in lstPreguntasPesadas2)
                    {
                        if ((from x in lstPreguntasPesadas where x.Respuesta == ppf.Respuesta select x).Count() > 1)
                        {
                            lstPreguntasPesadas.Remove(ppf);
                        }
                    }
                #endregion
    
                // 139 + 290 = 429 relative units, equal to the A4 content width, so the columns
                // come out at 139 and 290 points.
                PdfPTable tablePresentacionDatos = new PdfPTable(2);
                //La tabla interna de datos ocupa dos columnas
                tablePresentacionDatos.SetWidths(new float[] { 139, 290 });
                tablePresentacionDatos.DefaultCell.Border = PdfPCell.NO_BORDER;
                tablePresentacionDatos.TotalWidth = doc.PageSize.Width - 2 * ContentMarginLeft;

                PdfPTable tableData = new PdfPTable(2);
                //La columna izquierda acoge los datos numéricos de las respuestas a lo largo de dos celdas por respuesta
                tableData.SetWidths(new float[] { 90, 40 });
                tableData.TotalWidth = 130f;

                // Sum of the per-answer percentages, each rounded to one decimal, taken over the
                // deduplicated rows.
                double answersPercent = (double)lstPreguntasPesadas.Sum(x => decimal.Round((decimal)(x.Count * 100) / iSurveys, 1));

                // Last answer, in AnswerTemplateId order, with a non-zero count; it receives
                // whatever is missing from 100 %.
                int idLastAnswer = lstPreguntasPesadas.LastOrDefault(x => x.Count != 0)?.AnswerId ?? 0;
                // The gap covers rounding and also surveys without an answer. With 3 surveys and
                // counts 1, 1, 1, each answer is 33.3, the sum is 99.9 and the last one shows
                // 33.4. With counts 1 and 0, the gap is 66.7 and the first answer shows 100.
                double missingPerc = Math.Round(100f - answersPercent, 1);

                foreach (PreguntasPorFactor ppf in lstPreguntasPesadas.OrderBy(x => x.AnswerTemplateId))
                {
                    //Volteamos la cuenta a porcentaje por el camino largo
                    rc.SetCell(ref tableData, ppf.Respuesta);

                    // Percentage of surveys giving this answer, rounded to one decimal; 2 of 3
                    // gives 66.7.
                    double val = (double) (decimal.Round(decimal.Divide((decimal)ppf.Count, iSurveys) * 100, 1));
                    if(missingPerc != 0 && ppf.AnswerId == idLastAnswer)
                    {
                        val = Math.Round(val + missingPerc, 1);
                    }
                    
                    // Each answer fills one row of tableData: its text in the first cell and the
                    // percentage with a % sign in the second.
                    rc.SetCell(ref tableData, ((iSurveys > 0) ? val : 0).ToString() + " %");
                }

                tablePresentacionDatos.AddCell(tableData);

                // The chart gets this question's rows before deduplication, in AnswerTemplateId
                // order, drawn at 280 pixels wide.
                PdfPTable tableGraph = CreateTextTable(doc, widths);
                using Bitmap questionBarChart = GraphicsMaker.Agrupado.GetQuestionDetailImage(280,
                                                                                        iSurveys,
                                                                                        (from x in lPreguntas.OrderBy(x => x.AnswerTemplateId) where x.Pregunta == question select x).ToList()
                                                                                        , false,true);

                tableGraph.AddCell(rc.AddImage(questionBarChart));
                tablePresentacionDatos.AddCell(tableGraph);
                // Heading and data block go through separate InsertTable calls, so a page break
                // can fall between them.
                currentY = InsertTable(doc, writer, currentY, tablePresentacionDatos);
            }

            return currentY;
        }


        #region Private methods

        /// <summary>
        /// Add a PdfPTable to a ColumnText and add it to the Document
        /// </summary>
        /// The Document
        /// <param name="doc"></param>
        /// The PdfWriter
        /// <param name="writer"></param>
        /// The current Y position on the document
        /// <param name="currentY"></param>
        /// The table to eventually insert
        /// <param name="table"></param>
        /// The new Y position on the document
        /// <returns></returns>
        private static float InsertTable(iTextSharp.text.Document doc, PdfWriter writer, float currentY, PdfPTable table, Int32 leftShift = 0)
        {
            // Moves to a new page when the table would reach the bottom margin. At currentY 300, a
            // 240-point table ends at 60, above 50, so it fits and the method returns 300 - 240 -
            // 20 = 40. A following 10-point table would end at 30, so it goes to a new page at
            // 762.
            if (currentY - table.TotalHeight <= ContentMarginBottom)
            {
                doc.NewPage();
                currentY = doc.PageSize.Height - ContentMarginTop;
            }

            // leftShift moves the table right from the normal left margin; the statistics table
            // uses 40.
            float columnPositionX = ContentMarginLeft + leftShift;
            float columnPositionY = currentY;
            // WriteSelectedRows(0, -1, ...) writes all rows with the table's top-left corner at
            // the given point, directly on the page and outside the document's own flow. That is
            // why the code tracks Y itself.
            table.WriteSelectedRows(0, -1, columnPositionX, columnPositionY, writer.DirectContent);

            // The next block starts below this table plus the 20-point gap.
            currentY -= table.TotalHeight + ContentSpacing;
            return currentY;
        }

        private static PdfPTable CreateTextTable(iTextSharp.text.Document doc, float[] widths)
        {
            // One-column table at the full content width, 429 points on A4. The widths array only
            // fixes the column's proportion.
            PdfPTable table = new PdfPTable(1);
            table.SetWidths(widths);
            table.TotalWidth = doc.PageSize.Width - 2 * ContentMarginLeft;
            return table;
        }
        #endregion


        #region METODOS PROPIO DEL GENERADOR GENERAL

        /// <summary>
        /// Builds the readable filter text as "question: answer" pairs in the chosen language, or
        /// "Todas" when no answer is selected. It opens and disposes its own context, separate from
        /// _database.
        /// </summary>
        public string ObtenerTextoFiltro(int languageId, ObservableCollection<AdminGeneralReportParam> parameters)
        {
            var sFilterText = "";
            using FpsicoModel DB = new FpsicoModel();
            foreach (var param in parameters)
            {
                // An answer id of 0 means that question does not filter, so it is left out of the
                // text.
                if (param.SelectedAnswerId != 0)
                {
                    // SingleOrDefault gives null for a missing literal, which string.Format prints
                    // as empty text. More than one literal for the same id and language throws.
                    var QuestionLiteral = DB.Literals.Where(x => x.QuestionId == param.QuestionId && x.LanguageId == languageId)
                        .Select(x => x.LiteralText).SingleOrDefault();
                    var AnswerLiteral = DB.Literals.Where(x => x.AnswerId == param.SelectedAnswerId && x.LanguageId == languageId)
                        .Select(x => x.LiteralText).SingleOrDefault();

                    sFilterText += string.Format("{0}: {1}, ", QuestionLiteral, AnswerLiteral);
                }
            }

            if(sFilterText != "")
            {
                // Removes the trailing ", " left after the last pair, so "Q1: A1, Q2: A2, "
                // becomes "Q1: A1, Q2: A2".
                sFilterText = sFilterText.Substring(0, sFilterText.Length - 2);
            }
            else
            {
                // With no selected answers the whole population is covered, and the text says so.
                sFilterText = "Todas";
            }
            
            return sFilterText;
        }


        #endregion
    }
}
