/*
 * Builds report charts as System.Drawing bitmaps. The Agrupado entry points turn zone percentages,
 * survey counts and answer tallies into value lists, and the Comparativo entry points do the same
 * for each group label (AU). Each entry point then hands its lists to a private renderer, which
 * draws either a 100% stacked bar chart or a horizontal bar chart. Every renderer works at three
 * times the requested width, scales fonts, margins and bars by the same factor, and returns the
 * bitmap for the caller to own and dispose. Several entry points dispose and recreate the
 * per-thread FpsicoModel in _database before they query zones, studies, surveys, answers and
 * literals. Layout sizes grow with text length through helpers that divide the longest label or
 * title by fixed characters-per-line constants.
 */
using Welronia.Fpsico.Data;
using static Welronia.Fpsico.Helpers.ReportClasses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Documents;

namespace Welronia.Fpsico.Helpers
{
    /// <summary>
    /// Holds the per-thread database context and the layout constants, and nests the bar data
    /// holders and the two chart groups; every chart method in it is static.
    /// </summary>
    public class GraphicsMaker
    {
        /// <summary>
        /// One FpsicoModel per thread. Each entry point that queries dispose the thread's previous
        /// instance and creates a fresh one, and the new instance stays open after the method
        /// returns until the next such call on the same thread. Every thread starts with null,
        /// which the ?.Dispose() calls handle; a field initializer on a ThreadStatic field would
        /// run for only one thread.
        /// </summary>
        [ThreadStatic]
        static FpsicoModel _database;

        /// <summary>
        /// Scale applied to the requested width. Each renderer declares a local of the same name
        /// with the same value 3, which hides this constant inside those methods.
        /// </summary>
        public const int iIncreaseResolutionFactor = 3;

        /// <summary>
        /// Characters per line for row heights in horizontal bar charts: GetFactorCorreccionHeight
        /// returns longest label length / 120 + 1, so a 130-character label doubles every row band.
        /// </summary>
        public const int textHeightPer2Lines = 120;

        /// <summary>
        /// Serves two roles. As 60 characters per line, it sets the label-column multiplier for
        /// horizontal and comparative charts, capped at 3. Multiplied by the scale, it gives the
        /// 180-pixel band at the bottom of stacked charts that holds the axis percentages and the
        /// legend.
        /// </summary>
        public const int textWidthPerLine = 60;

        /// <summary>
        /// Title characters per line: GetFactorCorreccionTitleWidth turns a title length into a
        /// line count, so 75 characters give 75 / 70 + 1 = 2, and the top margin of a horizontal
        /// bar chart doubles.
        /// </summary>
        public const int titleLengthPerLine = 70;

        /// <summary>
        /// Label and integer count of one bar drawn by CreateGraphic_HrzBar; the axis is scaled to
        /// the largest count in the list.
        /// </summary>
        private class ListBar1
        {
            public string label { get; set; }

            public int value { get; set; }

            public ListBar1(string p1, int p2)
            {
                label = p1;
                value = p2;
            }
        }

        /// <summary>
        /// Same shape as ListBar1 but with a double value, used for percentages that
        /// CreateGraphic_HrzBar_decimal prints with a " %" suffix.
        /// </summary>
        private class ListBar1double
        {
            public string label { get; set; }

            public double value { get; set; }

            public ListBar1double(string p1, double p2)
            {
                label = p1;
                value = p2;
            }
        }

        /// <summary>
        /// One bar of the comparative summary chart: label is a factor code, value is a whole
        /// percentage from 0 to 100, and color is a key. createGraphic_HrzBar2 compares that key
        /// with "LGrey" to pick the lighter fill; any other text gives the darker one.
        /// </summary>
        public class ListBar2
        {
            public string label { get; set; }

            public int value { get; set; }

            public string color { get; set; }

            public ListBar2(string p1, int p2, string p3)
            {
                label = p1;
                value = p2;
                color = p3;
            }
        }

        /// <summary>
        /// Charts for one result set: stacked zone percentages per factor, the answer distribution
        /// of one question, and participation bars.
        /// </summary>
        public class Agrupado
        {
            /// <summary>
            /// Builds one stacked row per factor from the list that rInfo returns for 0. Each row
            /// has four segments, taken from the entries whose ZoneId is 1, 2, 3 and 4; a zone with
            /// no entry contributes 0. The legend is the zone descriptions of the study's template
            /// ordered by ZoneId, and legend entries are matched to segment colours by position
            /// only.
            /// </summary>
            public static Bitmap GetMainFactorsImage(Study study, int width, ReportInfoAgrupado rInfo, List<Factor> lFactors, bool bTitle, bool bBorder)
            {
                _database?.Dispose();
                _database = new FpsicoModel();
                List<ValoracionResumenEstudio> lValoracionFactors = rInfo.ValoracionesFactorsList(0);

                // Row order and row labels follow lFactors; each code is the text drawn to the
                // left of its bar.
                List<string> lFactores = lFactors.Select(x => x.Code).ToList();

                List<string> listLeyenda = _database.Zones.Where(x => x.StudyTemplateId == study.StudyTemplateId).OrderBy(x => x.ZoneId).Select(x => x.Description).ToList();

                List<List<double>> llistaValorsSituacions = new List<List<double>>();

                foreach (string factor in lFactores)
                {
                    List<double> llistaValors = new List<double>();
                    List<ValoracionResumenEstudio> aux = lValoracionFactors.Where(x => x.Code == factor).ToList();
                    // Each Find runs twice, once for the null test and once to read Percent.
                    // Percent is stored unchanged, so a row adds up to 100 only when rInfo's
                    // percents do, and the renderer lays the segments end to end at their raw
                    // widths.
                    llistaValors.Add(aux.Find(x => x.ZoneId == 1) != null ? aux.Find(x => x.ZoneId == 1).Percent : 0);
                    llistaValors.Add(aux.Find(x => x.ZoneId == 2) != null ? aux.Find(x => x.ZoneId == 2).Percent : 0);
                    llistaValors.Add(aux.Find(x => x.ZoneId == 3) != null ? aux.Find(x => x.ZoneId == 3).Percent : 0);
                    llistaValors.Add(aux.Find(x => x.ZoneId == 4) != null ? aux.Find(x => x.ZoneId == 4).Percent : 0);
                    llistaValorsSituacions.Add(llistaValors);
                }

                // lFactores[0] throws on an empty lFactors, and SingleOrDefault throws if two
                // factors share the first code. With a single factor the chart is titled by its
                // description; with several it gets the fixed summary title.
                string sFactorDescription = lFactors.Where(x => x.Code == lFactores[0]).Select(x => x.Description).SingleOrDefault();
                string titolGrafic = lFactores.Count > 1 ? "Valoración resumen de la exposición" : sFactorDescription;

                return createGraphic_Bar100(listLeyenda, llistaValorsSituacions, lFactores,  titolGrafic, width, bTitle, bBorder);
            }
            
            /// <summary>
            /// Single-row version of GetMainFactorsImage. The entries come from the list that rInfo
            /// returns for iFactorId, the legend is the caller's lZonas, and the row is labelled
            /// with sFactorCode and titled with sFactorDescription. It does not touch _database.
            /// </summary>
            public static Bitmap GetOneFactorImage(int width, ReportInfoAgrupado rInfo, List<string> lZonas, short iFactorId, string sFactorCode, string sFactorDescription, bool bTitle, bool bBorder)
            {
                List<ValoracionResumenEstudio> lValoracionFactors = rInfo.ValoracionesFactorsList(iFactorId);

                List<List<double>> llistaValorsSituacions = new List<List<double>>();
                List<double> llistaValors = new List<double>();

                // Zone ids 1 to 4 map to segment positions 0 to 3, which select the green, yellow,
                // amber and red fills in createGraphic_Bar100. A missing zone yields a zero-width
                // segment with no text.
                llistaValors.Add(lValoracionFactors.Find(x => x.ZoneId == 1) != null ? lValoracionFactors.Find(x => x.ZoneId == 1).Percent : 0);
                llistaValors.Add(lValoracionFactors.Find(x => x.ZoneId == 2) != null ? lValoracionFactors.Find(x => x.ZoneId == 2).Percent : 0);
                llistaValors.Add(lValoracionFactors.Find(x => x.ZoneId == 3) != null ? lValoracionFactors.Find(x => x.ZoneId == 3).Percent : 0);
                llistaValors.Add(lValoracionFactors.Find(x => x.ZoneId == 4) != null ? lValoracionFactors.Find(x => x.ZoneId == 4).Percent : 0);
                llistaValorsSituacions.Add(llistaValors);

                List<string> listRowDescriptions = new List<string>();
                listRowDescriptions.Add(sFactorCode);

                return createGraphic_Bar100(lZonas, llistaValorsSituacions, listRowDescriptions, sFactorDescription, width, bTitle, bBorder);
            }

            /// <summary>
            /// Turns the answer counts of one question into a single stacked row of percentages of
            /// iSurveys. One value is adjusted so that rounding does not leave the row at 99.9 or
            /// 100.1. The legend is each answer's Respuesta, and the title is the Pregunta of the
            /// first item.
            /// </summary>
            public static Bitmap GetQuestionDetailImage(int width, int iSurveys, List<PreguntasPorFactor> lRespuestas, bool bTitle, bool bBorder)
            {
                _database?.Dispose();
                _database = new FpsicoModel();
                // The legend is sorted by AnswerTemplateId, but the segments below follow
                // lRespuestas in the order given. Colours match their labels only when the list
                // already arrives in that order.
                List<string> listLeyenda = lRespuestas.OrderBy(x => x.AnswerTemplateId).Select(x => x.Respuesta).ToList();
                List<List<double>> llistaValorsSituacions = new List<List<double>>();
                List<double> llistaValors = new List<double>();
                // acum is the running total of the rounded values before any correction, and
                // teCorrectat limits the correction to a single item.
                double acum = 0;
                bool teCorrectat = false;
                foreach (PreguntasPorFactor respostes in lRespuestas)
                {
                    // Share in percent, rounded to one decimal with decimal arithmetic: 1 answer
                    // out of 3 surveys gives 33.333… and then 33.3. decimal.Round rounds halves to
                    // even by default. With no surveys every value is 0.
                    double valor = iSurveys > 0 ? (double)decimal.Round(decimal.Divide(respostes.Count * 100,iSurveys),1) : 0;
                    acum += valor;

                    // Worked case: three answers with one survey each out of three surveys give
                    // 33.3, 33.3 and 33.3. After the third, acum rounds to 99.9, so that item is
                    // stored as 33.4 and the row totals 100. The test runs on every item, so the
                    // correction lands on whichever item first brings the total to 99.9 or 100.1,
                    // even if other items follow it.
                    if (Math.Round(acum,1) == 99.9 && !teCorrectat)
                    {
                        llistaValors.Add(double.Parse((iSurveys > 0) ? (valor + 0.1).ToString() : "0"));
                        teCorrectat = true;
                    }
                    else if(Math.Round(acum, 1) == 100.1 && !teCorrectat)
                    {
                        // Overshoot case: when the running total first rounds to 100.1, that item
                        // is stored 0.1 lower, so 50.1 followed by 50.0 becomes 50.1 and 49.9.
                        llistaValors.Add(double.Parse((iSurveys > 0) ? (valor - 0.1).ToString() : "0"));
                        teCorrectat = true;
                    }
                    else
                    {
                        llistaValors.Add(double.Parse((iSurveys > 0) ? valor.ToString() : "0"));
                    }
                }
                // A single row with an empty label; the renderer still reserves one 90-pixel row
                // band for it.
                llistaValorsSituacions.Add(llistaValors);
                List<string> listRowDescriptions = new List<string>();
                listRowDescriptions.Add("");
                // First throws on an empty lRespuestas; only the first item's question text is
                // used.
                string titolGrafic = lRespuestas.Select(x => x.Pregunta).First();


                return createGraphic_Bar100_SingleQuestion(listLeyenda, llistaValorsSituacions, listRowDescriptions, titolGrafic, width, bTitle, bBorder);
            }

            /// <summary>
            /// Draws two integer bars, respondents and non-respondents. Respondents are the ids
            /// from rInfo.SurveyListToListId, and non-respondents are the study's Population minus
            /// that count. If the study row is missing or Population is null, SingleOrDefault
            /// yields null and .Value throws; the cast keeps only a short.
            /// </summary>
            public static Bitmap GetParticipationRate(Study study, int width, ReportInfo rInfo)
            {
                _database?.Dispose();
                _database = new FpsicoModel();
                int iParticipating = rInfo.SurveyListToListId().Count;
                short iPopulation = (short)_database.Studies.Where(x => x.StudyId == study.StudyId).Select(x => x.Population).SingleOrDefault().Value;

                // Example: Population 50 and 32 surveys give bars of 18 and 32. The axis then runs
                // from 0 to 35 in steps of 7.
                return CreateGraphic_HrzBar(new List<ListBar1> { new ListBar1("No contestan", (iPopulation - iParticipating)), new ListBar1("Contestan", iParticipating) }, "Participación global", width);
            }

            /// <summary>
            /// Takes the same inputs as GetParticipationRate and expresses them as percentages of
            /// Population rounded to two decimals; 32 out of 50 gives 36 and 64.
            /// </summary>
            public static Bitmap GetParticipationRatePercent(Study study, int width, ReportInfo rInfo)
            {
                _database?.Dispose();
                _database = new FpsicoModel();
                int iParticipating = rInfo.SurveyListToListId().Count;
                short iPopulation = (short)_database.Studies.Where(x => x.StudyId == study.StudyId).Select(x => x.Population).SingleOrDefault().Value;

                // Each share is rounded separately, so the two values can differ from 100 by up to
                // 0.01 in total.
                return CreateGraphic_HrzBar_decimal(new List<ListBar1double> { new ListBar1double("No contestan", Math.Round(((double)(iPopulation - iParticipating) / (double)iPopulation) * 100,2)),
                                            new ListBar1double("Contestan", Math.Round(((double)iParticipating / (double)iPopulation) * 100,2)) }, "% Tasa de participación", width);
            }

            /// <summary>
            /// Draws one integer bar per answer option of question q. Each bar is labelled with the
            /// option's literal in the given language and valued by the number of survey answers
            /// that chose that option.
            /// </summary>
            public static Bitmap GetParticipationRate_byVariable(Study study, Language language, int width, ReportInfo rInfo, Question q)
            {
                _database?.Dispose();
                _database = new FpsicoModel();
                List<int> lSurveyId = rInfo.SurveyListToListId();
                // bByResults is true when rInfo lists a different number of surveys than the study
                // has. In that case counts are limited to rInfo's survey ids; otherwise every
                // survey answer of the study is counted.
                bool bByResults = lSurveyId.Count != _database.Surveys.Where(x => x.StudyId == study.StudyId).Count();

                List<ListBar1> lBarras = new List<ListBar1>();

                // The Where keeps the AnswerId ordering, so bars appear in ascending AnswerId
                // order.
                foreach (Answer a in _database.Answers.OrderBy(x => x.AnswerId).Where(x => x.QuestionId == q.QuestionId).OrderBy(x => x.AnswerId))
                {
                    // SingleOrDefault yields null when no literal exists for the language and
                    // throws when there are several. A null label makes the label-length helpers
                    // in CreateGraphic_HrzBar throw.
                    string sLabel = _database.Literals.Where(x => x.AnswerId == a.AnswerId && x.LanguageId == language.LanguageId).Select(x => x.LiteralText).SingleOrDefault();
                    int iValue;
                    if (bByResults)
                        iValue = _database.SurveyAnswers.Where(x => x.AnswerId == a.AnswerId && lSurveyId.Contains(x.SurveyId)).Count();
                    else
                        iValue = _database.SurveyAnswers.Where(x => x.AnswerId == a.AnswerId && x.Survey.StudyId == study.StudyId).Count();

                    lBarras.Add(new ListBar1(sLabel, iValue));
                }

                // The title is the literal for this QuestionId in the language. More than one such
                // literal throws, and a null title makes titolGrafic.Length throw in the renderer.
                string titolGrafic = _database.Literals.OrderBy(x => x.AnswerId).Where(x => x.QuestionId == q.QuestionId && x.LanguageId == language.LanguageId).Select(x => x.LiteralText).SingleOrDefault();

                return CreateGraphic_HrzBar(lBarras, titolGrafic, width);
            }

            /// <summary>
            /// Draws a 100% stacked horizontal bar chart. Each inner list is one row whose
            /// percentages are laid end to end across the plot, coloured by position from a
            /// four-colour palette. Below the rows come gridlines with 0–100% labels, then a legend
            /// of alternating colour squares and texts, plus an optional title. Sizes for width 600
            /// with a title and three rows: the bitmap is 1800 by 90 + 180 + 3 × 120 = 630 pixels,
            /// and the plot runs from x = 120 to 1740, 1620 pixels wide.
            /// </summary>
            private static Bitmap createGraphic_Bar100(List<string> listLeyenda, List<List<double>> llistaValorsSituacions, List<string> listRowDescriptions, string titolGrafic, int imageWidth, bool bTitle, bool bBorder)
            {
                int iIncreaseResolutionFactor = 3;
                int imageWidthRes = imageWidth * iIncreaseResolutionFactor;

                List<Color> colorList = new List<Color>();
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#00b04f"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#ffff00"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#ffbf00"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#ff0000"));

                Font drawFont;
                Font titleDrawFont;

                // Without a title the fonts are larger: point sizes 21 and 30 instead of 18 and
                // 27, all already tripled.
                if (!bTitle)
                {
                    drawFont = new Font(new FontFamily("Arial"), 7 * iIncreaseResolutionFactor, FontStyle.Regular);
                    titleDrawFont = new Font(new FontFamily("Arial"), 10 * iIncreaseResolutionFactor, FontStyle.Regular);
                }
                else
                {
                    drawFont = new Font(new FontFamily("Arial"), 6 * iIncreaseResolutionFactor, FontStyle.Regular);
                    titleDrawFont = new Font(new FontFamily("Arial"), 9 * iIncreaseResolutionFactor, FontStyle.Regular);

                }

                using StringFormat spf = new StringFormat();
                spf.LineAlignment = StringAlignment.Center;
                spf.Alignment = StringAlignment.Center;
                using StringFormat spfLeyenda = new StringFormat();
                spfLeyenda.LineAlignment = StringAlignment.Center;
                spfLeyenda.Alignment = StringAlignment.Far;
                using StringFormat spfLeyendaLeft = new StringFormat();
                spfLeyendaLeft.LineAlignment = StringAlignment.Center;
                spfLeyendaLeft.Alignment = StringAlignment.Near;

                using Brush blackBrush = new SolidBrush(Color.FromArgb(255,255,255));
                using Brush BoldBrush = new SolidBrush(Color.FromArgb(0, 0, 0));
                using Brush brush = new SolidBrush(Color.FromArgb(189, 189, 189));

                // Row geometry: each row takes 120 pixels, and its 75-pixel bar is centred with
                // (120 − 75) / 2 = 22.5 pixels above and below it.
                double interval = 25 * iIncreaseResolutionFactor;
                double height = 40 * iIncreaseResolutionFactor;
                double titleHeight = 0;
                if (bTitle)
                {
                    titleHeight = 30 * iIncreaseResolutionFactor;
                }

                // textWidth is the height of the bottom band that holds the axis labels and the
                // legend: 60 × 3 = 180 pixels.
                double textWidth = (textWidthPerLine) * iIncreaseResolutionFactor;
                double rightMargin = (20) * iIncreaseResolutionFactor;
                double leftMargin = 40 * iIncreaseResolutionFactor;
                // Total height is the title band, plus the bottom band, plus one 120-pixel band
                // per row description. Bars are placed by their index in llistaValorsSituacions,
                // so labels and bars line up only when the two lists have the same count.
                int height2 = (int)(titleHeight + textWidth + listRowDescriptions.Count * height);

                // Bitmpa
                Bitmap bm = new Bitmap(imageWidthRes, height2, PixelFormat.Format32bppPArgb);
                // The bitmap is returned to the caller undisposed; only the Graphics object and
                // the drawing tools are disposed here.
                using (Graphics gr = Graphics.FromImage(bm))
                {
                    using (Brush figureBrush = new SolidBrush(Color.FromArgb(231, 231, 231)))
                    {
                        // With a border, the whole image is filled grey and then a white rectangle
                        // inset by 3 pixels on every side leaves a 3-pixel frame; without a border
                        // the image is simply white. blackBrush paints white (255, 255, 255).
                        if (bBorder)
                        {
                            gr.FillRectangle(brush, new Rectangle(0, 0, imageWidthRes, height2));
                            gr.FillRectangle(blackBrush, new Rectangle(iIncreaseResolutionFactor, iIncreaseResolutionFactor, imageWidthRes - 2 * iIncreaseResolutionFactor, height2 - 2 * iIncreaseResolutionFactor));
                        }
                        else
                        {
                            gr.FillRectangle(blackBrush, new Rectangle(0, 0, imageWidthRes, height2));
                        }
                        using Pen pen = new Pen((Color.FromArgb(189, 189, 189)));
                        // Six vertical gridlines mark 0, 20, … 100%. Gridline x sits at leftMargin
                        // + x × plotWidth / 5 with integer division, so x = 1 gives 120 + 1620 / 5
                        // = 444. Each line runs from the bottom of the title band to 15 pixels
                        // into the bottom band.
                        for (float lines = 5F, x = 0F; x <= lines; x++)
                        {
                            int current = (int)leftMargin + (int)x * (imageWidthRes - (int)(leftMargin + rightMargin)) / (int)lines;
                            int start = (int)titleHeight;
                            int end = current;
                            int finish = (int)(height2 - textWidth + 5 * iIncreaseResolutionFactor);
                            gr.DrawLine(pen, current, start, end, finish);
                            // The label box starts at current − current / 2 and is current wide,
                            // so its centre sits at about current and the centred text falls under
                            // its gridline. Its height is half of the title band.
                            float coordenadasIX = (float)(current - (int)(current / 2));
                            float coordenadasIY = (float)(height2 - textWidth + 8 * iIncreaseResolutionFactor);
                            float amplada = (float)(current);
                            float altura = (float)titleHeight / 2;
                            RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, amplada, altura);
                            // x / 5 × 100 gives the texts 0, 20, 40, 60, 80 and 100, each followed
                            // by %.
                            gr.DrawString((((x / 5) * 100F)).ToString() + "%", drawFont, BoldBrush, rectangle, spf);
                        }
                        //PONER EL TITULO            

                        if (bTitle)
                        {
                            // The title is centred in a 120-pixel band from the top, 30 pixels
                            // taller than the 90 that titleHeight reserves, so the title's centre
                            // is at y = 60.
                            RectangleF rf = new RectangleF(0, 0, imageWidthRes, 40 * iIncreaseResolutionFactor);

                            gr.DrawString(titolGrafic, titleDrawFont, BoldBrush, rf, spf);
                        }

                        for (int i = 0; i < llistaValorsSituacions.Count; i++)
                        {

                            float coordenadasY = 0;
                            // coordenadasX holds the label's top y. The area between the title
                            // band and the bottom band is split evenly by row count, which equals
                            // the 120-pixel row height when both lists have the same count. The
                            // label box ends 30 pixels left of the plot and is right-aligned.
                            float coordenadasX = (float)titleHeight + (float) (((height2 - (titleHeight + textWidth)) / llistaValorsSituacions.Count)) * i;
                            float amplada = (float)leftMargin - 10 * iIncreaseResolutionFactor;
                            float altura = (float)(height2- (titleHeight + textWidth)) / llistaValorsSituacions.Count;
                            RectangleF numeroSituacionRectangle = new RectangleF(coordenadasY, coordenadasX, amplada, altura);

                            if (listRowDescriptions != null && listRowDescriptions.Count > i)
                            {
                                gr.DrawString(listRowDescriptions.ElementAt(i), drawFont, BoldBrush, numeroSituacionRectangle,spfLeyenda);
                            }


                            // start tracks the left edge of the current segment. It begins at the
                            // plot's left edge and, for each later segment, advances by the
                            // previous segment's width, so the segments touch end to end. Values
                            // 25, 50, 25 and 0 on a 1620-pixel plot give widths 405, 810, 405 and
                            // 0, starting at 120, 525, 1335 and 1740.
                            float start = (float)leftMargin;
                            // The fill colour is chosen by j modulo the palette size, so a fifth
                            // value would reuse the first colour.
                            for (int j = 0; j < llistaValorsSituacions.ElementAt(i).Count; j++)
                            {
                                using Brush colorBrush = new SolidBrush(colorList.ElementAt(j % colorList.Count));
                                float coordenadasIX = start;
                                if (j > 0)
                                {
                                    coordenadasIX = start+= (float)( llistaValorsSituacions.ElementAt(i).ElementAt(j-1) * (imageWidthRes - (rightMargin + leftMargin)) / 100);
                                }
                                float coordenadasIY = (float)(titleHeight + ((height * i) + ((height - interval) / 2)));
                                float longitud = (float)(llistaValorsSituacions.ElementAt(i).ElementAt(j) * (imageWidthRes - (rightMargin + leftMargin)) / 100);
                                float alturaBarra = (float)interval;
                                RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, longitud, alturaBarra);
                                gr.FillRectangle(colorBrush, rectangle);

                                // Zero segments get no text; other values print in their default
                                // double form followed by %, such as 33.3%.
                                if (llistaValorsSituacions.ElementAt(i).ElementAt(j) > 0)
                                {
                                    gr.DrawString((llistaValorsSituacions.ElementAt(i).ElementAt(j)).ToString() + "%" , drawFont, BoldBrush, rectangle, spf);
                                }
                            }
                        }
                    }

                    // Legend along the bottom band. iElemento alternates between a colour square
                    // (even) and its text (odd), and i advances only after the text, so each entry
                    // takes two slots. With 4 entries on a 1620-pixel plot, a square slot is 1620
                    // / 5 / 4 = 81 pixels and a text slot is 1620 / 4 − 81 = 324, so each pair
                    // spans 405.
                    if (listLeyenda != null)
                    {
                        //PONER LA LEYENDA
                        int leyendaX = (int)leftMargin;
                        int i = 0;
                        int iElemento = 0;
                        while (i < listLeyenda.Count)
                        {
                            using Brush colorBrush = new SolidBrush(colorList.ElementAt(i % colorList.Count));

                            bool bBarraOTexto = iElemento % 2 == 0;

                            int coordenadasIX;
                            int amplada;
                            // Legend slots fill the lower part of the bottom band: the top is at
                            // height2 − 180 + 105 = height2 − 75, and the slots are 75 pixels
                            // tall.
                            int coordenadasIY = (int)(height2 - textWidth + (int)(textWidth / 2 + 5 * iIncreaseResolutionFactor));
                            int altura = (int)(textWidth - (int)(textWidth / 2 + 5 * iIncreaseResolutionFactor)) ;

                            if (bBarraOTexto)
                            {
                                coordenadasIX = leyendaX;
                                amplada = (int)((imageWidthRes - (rightMargin + leftMargin)) / (listLeyenda.Count + 1) / 4);
                                leyendaX += amplada;
                            }
                            else
                            {
                                coordenadasIX = leyendaX;
                                amplada = (int)((imageWidthRes - (rightMargin + leftMargin)) / listLeyenda.Count - ((imageWidthRes - (rightMargin + leftMargin)) / (listLeyenda.Count + 1) / 4));
                                leyendaX += amplada;
                            }
                            
                            RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, amplada, altura);

                            if (!bBarraOTexto)
                            {
                                gr.DrawString(listLeyenda.ElementAt(i), drawFont, BoldBrush, rectangle,spf);
                                i++;

                            }
                            else
                            {
                                int alturaBarraLeyenda = 10 * iIncreaseResolutionFactor;
                                // For the 180-pixel band, textWidth / 2 minus its integer part is
                                // 0, so the square's top is coordenadasIY + 30 and its 30-pixel
                                // side ends 15 pixels above the bottom edge.
                                int WIDTHBarraLeyenda = (int)(textWidth / 2 - (int)(textWidth / 2) + alturaBarraLeyenda) + coordenadasIY;
                                RectangleF rectangleBarraLeyenda = new RectangleF(coordenadasIX, WIDTHBarraLeyenda, alturaBarraLeyenda, alturaBarraLeyenda);
                                gr.FillRectangle(colorBrush, rectangleBarraLeyenda);
                            }
                            iElemento++;
                        }
                    }
                }

                return bm;
            }

            /// <summary>
            /// Variant of createGraphic_Bar100 for answer distributions. It uses five blue shades,
            /// fixed fonts, 90-pixel rows with 60-pixel bars, and a 60-pixel left margin. Its
            /// bottom band grows to 300 pixels when the first legend text is longer than 40
            /// characters, and legend texts use a smaller font.
            /// </summary>
            private static Bitmap createGraphic_Bar100_SingleQuestion(List<string> listLeyenda, List<List<double>> llistaValorsSituacions, List<string> listRowDescriptions, string titolGrafic, int imageWidth, bool bTitle, bool bBorder)
            {
                int iIncreaseResolutionFactor = 3;
                int imageWidthRes = imageWidth * iIncreaseResolutionFactor;

                List<Color> colorList = new List<Color>();
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#c7d9f0"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#8fb5e3"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#558ed4"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#264569"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#17375c"));

                using Font drawFont = new Font(new FontFamily("Arial"), 6 * iIncreaseResolutionFactor, FontStyle.Regular);
                using Font titleDrawFont = new Font(new FontFamily("Arial"), 9 * iIncreaseResolutionFactor, FontStyle.Regular);
                using StringFormat spf = new StringFormat();
                spf.LineAlignment = StringAlignment.Center;
                spf.Alignment = StringAlignment.Center;
                using StringFormat spfLeyenda = new StringFormat();
                spfLeyenda.LineAlignment = StringAlignment.Center;
                spfLeyenda.Alignment = StringAlignment.Far;
                using StringFormat spfLeyendaLeft = new StringFormat();
                spfLeyendaLeft.LineAlignment = StringAlignment.Center;
                spfLeyendaLeft.Alignment = StringAlignment.Near;

                using Brush blackBrush = new SolidBrush(Color.FromArgb(255, 255, 255));
                using Brush BoldBrush = new SolidBrush(Color.FromArgb(0, 0, 0));
                using Brush brush = new SolidBrush(Color.FromArgb(189, 189, 189));

                // alturaBarraLeyenda is the bar height (60) and WIDTHBarraLeyenda is the row band
                // height (90), which leaves 15 pixels above and below each bar.
                double alturaBarraLeyenda = 20 * iIncreaseResolutionFactor;
                double WIDTHBarraLeyenda = 30 * iIncreaseResolutionFactor;
                double titleHeight = 0;
                if (bTitle)
                {
                    titleHeight = 30 * iIncreaseResolutionFactor;
                }

                // Only the first legend text decides the band height: over 40 characters gives 100
                // × 3 = 300 pixels, otherwise 60 × 3 = 180. The Any check keeps an empty legend
                // from throwing here.
                double textWidth = (listLeyenda.Any() == true && listLeyenda[0].Length > 40 ? 100: textWidthPerLine) * iIncreaseResolutionFactor;
                double rightMargin = (20) * iIncreaseResolutionFactor;
                double leftMargin = 20 * iIncreaseResolutionFactor;
                // Example without a title, with one row and a short legend: 0 + 180 + 1 × 90 = 270
                // pixels high.
                int height = (int)(titleHeight + textWidth + listRowDescriptions.Count * WIDTHBarraLeyenda);

                // Bitmpa
                Bitmap bm = new Bitmap(imageWidthRes, height, PixelFormat.Format32bppPArgb);
                using (Graphics gr = Graphics.FromImage(bm))
                {
                    using (Brush figureBrush = new SolidBrush(Color.FromArgb(231, 231, 231)))
                    {
                        if (bBorder)
                        {
                            gr.FillRectangle(brush, new Rectangle(0, 0, imageWidthRes, height));
                            gr.FillRectangle(blackBrush, new Rectangle(iIncreaseResolutionFactor, iIncreaseResolutionFactor, imageWidthRes - 2 * iIncreaseResolutionFactor, height - 2 * iIncreaseResolutionFactor));
                        }
                        else
                        {
                            gr.FillRectangle(blackBrush, new Rectangle(0, 0, imageWidthRes, height));
                        }



                        using Pen pen = new Pen((Color.FromArgb(189, 189, 189)));
                        // Gridlines and 0–100% labels work as in createGraphic_Bar100, but the
                        // plot spans from 60 to the width minus 60. For a 600 request that is 1680
                        // pixels, with ticks at 60, 396, 732, 1068, 1404 and 1740.
                        for (float lines = 5F, x = 0F; x <= lines; x++)
                        {
                            int current = (int)leftMargin + (int)x * (imageWidthRes - (int)(leftMargin + rightMargin)) / (int)lines;
                            int start = (int)titleHeight;
                            int end = current;
                            int finish = (int)(height - textWidth + 5 * iIncreaseResolutionFactor);
                            gr.DrawLine(pen, current, start, end, finish);
                            float coordenadasIX = (float) (current - (int)(current / 2) );
                            float coordenadasIY = (float)(height - textWidth + 8 * iIncreaseResolutionFactor);
                            float amplada = (float)(current);
                            float altura = (float)(titleHeight/2) ;
                            RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, amplada, altura);
                            gr.DrawString((((x / 5) * 100F)).ToString() + "%", drawFont, BoldBrush, rectangle, spf);
                        }
                        //PONER EL TITULO            

                        if (bTitle)
                        {
                            RectangleF rf = new RectangleF(0, 0, imageWidthRes, 40 * iIncreaseResolutionFactor);

                            gr.DrawString(titolGrafic, titleDrawFont, BoldBrush, rf, spf);
                        }

                        for (int i = 0; i < llistaValorsSituacions.Count; i++)
                        {

                            float coordenadasY = 0;
                            // Each row label gets a 90-pixel band and is right-aligned in the
                            // 30-pixel strip left of the plot (leftMargin 60 minus 30).
                            float coordenadasX = (float)titleHeight + (float)(((height - (titleHeight + textWidth)) / llistaValorsSituacions.Count)) * i;
                            float amplada = (float)leftMargin - 10 * iIncreaseResolutionFactor;
                            float altura = (float)(height - (titleHeight + textWidth)) / llistaValorsSituacions.Count;
                            RectangleF numeroSituacionRectangle = new RectangleF(coordenadasY, coordenadasX, amplada, altura);

                            if (listRowDescriptions != null && listRowDescriptions.Count > i)
                            {
                                gr.DrawString(listRowDescriptions.ElementAt(i), drawFont, BoldBrush, numeroSituacionRectangle, spfLeyenda);
                            }


                            float start = (float)leftMargin;
                            for (int j = 0; j < llistaValorsSituacions.ElementAt(i).Count; j++)
                            {

                                using Brush colorBrush = new SolidBrush(colorList.ElementAt(j % colorList.Count));

                                float coordenadasIX = start;
                                if (j > 0)
                                {
                                    coordenadasIX = start += (float)(llistaValorsSituacions.ElementAt(i).ElementAt(j - 1) * (imageWidthRes - (rightMargin + leftMargin)) / 100);
                                }
                                // Each bar sits (90 − 60) / 2 = 15 pixels into its 90-pixel row
                                // band.
                                float coordenadasIY = (float)(titleHeight + ((WIDTHBarraLeyenda * i) + ((WIDTHBarraLeyenda - alturaBarraLeyenda) / 2)));

                                float longitud = (float)(llistaValorsSituacions.ElementAt(i).ElementAt(j) * (imageWidthRes - (rightMargin + leftMargin)) / 100);
                                float alturaBarra = (float)alturaBarraLeyenda;
                                RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, longitud, alturaBarra);
                                gr.FillRectangle(colorBrush, rectangle);

                                if (llistaValorsSituacions.ElementAt(i).ElementAt(j) > 0)
                                {
                                    gr.DrawString((llistaValorsSituacions.ElementAt(i).ElementAt(j)).ToString() + "%", drawFont, BoldBrush, rectangle, spf);
                                }
                            }
                        }
                    }

                    if (listLeyenda != null)
                    {
                        //PONER LA LEYENDA
                        int leyendaX = (int)leftMargin;
                        int i = 0;
                        int iElemento = 0;
                        // Square and text slots alternate as in createGraphic_Bar100. With 5
                        // entries on a 1680-pixel plot, a square slot is 1680 / 6 / 4 = 70 and a
                        // text slot is 1680 / 5 − 70 = 266. In the 300-pixel band the slots start
                        // at height − 300 + 165 = height − 135 and are 135 tall.
                        while (i < listLeyenda.Count)
                        {
                            using Brush colorBrush = new SolidBrush(colorList.ElementAt(i % colorList.Count));
                            

                            bool bBarraOTexto = iElemento % 2 == 0;

                            int coordenadasIX;
                            int amplada;
                            int coordenadasIY = (int)(height - textWidth + (int)(textWidth / 2 + 5 * iIncreaseResolutionFactor));
                            int altura = (int)(textWidth - (int)(textWidth / 2 + 5 * iIncreaseResolutionFactor));


                            if (bBarraOTexto)
                            {
                                coordenadasIX = leyendaX;
                                amplada = (int)((imageWidthRes - (rightMargin + leftMargin)) / (listLeyenda.Count + 1) / 4);
                                leyendaX += amplada;
                            }
                            else
                            {
                                coordenadasIX = leyendaX;
                                amplada = (int)((imageWidthRes - (rightMargin + leftMargin)) / listLeyenda.Count - ((imageWidthRes - (rightMargin + leftMargin)) / (listLeyenda.Count + 1) / 4));
                                leyendaX += amplada;
                            }

                            RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, amplada, altura);

                            if (!bBarraOTexto)
                            {
                                using Font drawFontLeyenda = new Font(new FontFamily("Arial"), 4 * iIncreaseResolutionFactor, FontStyle.Regular);
                                // Legend texts use a 12-point font (4 × 3), created and disposed
                                // for each entry.
                                gr.DrawString(listLeyenda.ElementAt(i), drawFontLeyenda, BoldBrush, rectangle,spf);
                                i++;

                            }
                            else
                            {
                                int alturaBarraLeyenda2 = 10 * iIncreaseResolutionFactor;
                                int WIDTHBarraLeyenda2 = (int)(textWidth / 2 - (int)(textWidth / 2) + alturaBarraLeyenda2) + coordenadasIY;
                                RectangleF rectangleBarraLeyenda = new RectangleF(coordenadasIX, WIDTHBarraLeyenda2, alturaBarraLeyenda2, alturaBarraLeyenda2);
                                gr.FillRectangle(colorBrush, rectangleBarraLeyenda);
                            }
                            iElemento++;
                        }
                    }
                }

                return bm;
            }

            /// <summary>
            /// Draws a horizontal bar chart of integer values: one row per ListBar1, with its label
            /// at the left and a blue bar of length value / axis maximum of the plot width. Six
            /// gridlines are labelled with the axis steps. The image always gets a 3-pixel grey
            /// frame and a light grey plot area.
            /// </summary>
            private static Bitmap CreateGraphic_HrzBar(List<ListBar1> llistaValors, string titolGrafic, int imageWidth)
            {
                int iIncreaseResolutionFactor = 3;
                int imageWidthRes = imageWidth * iIncreaseResolutionFactor;

                //FORMATO
                using Font drawFont = new Font(new FontFamily("Arial"), 6 * iIncreaseResolutionFactor, FontStyle.Regular);
                using Font titleDrawFont = new Font(new FontFamily("Arial"), 10 * iIncreaseResolutionFactor, FontStyle.Regular);
                using StringFormat formatoCentro = new StringFormat();
                formatoCentro.LineAlignment = StringAlignment.Center;
                formatoCentro.Alignment = StringAlignment.Center;
                using StringFormat formatoDerecha = new StringFormat();
                formatoDerecha.LineAlignment = StringAlignment.Center;
                formatoDerecha.Alignment = StringAlignment.Far;
                using StringFormat formatoIzquierda = new StringFormat();
                formatoIzquierda.LineAlignment = StringAlignment.Center;
                formatoIzquierda.Alignment = StringAlignment.Near;


                using Brush brushBlanco = new SolidBrush(Color.FromArgb(255, 255, 255));
                using Brush brushNegro = new SolidBrush(Color.FromArgb(0, 0, 0));
                using Brush brush = new SolidBrush(Color.FromArgb(189, 189, 189));
                using Brush colorBrush = new SolidBrush(Color.FromArgb(79, 129, 189));


                //DIMENSION
                int WIDTH_BARRA_HORIZONTAL = 25 * iIncreaseResolutionFactor;
                int ALTURA_BARRA_HORIZONTAL = (int)(15 * iIncreaseResolutionFactor);
                // The top margin grows by 75 pixels for every 70 title characters. Rows are 75
                // pixels per height-factor step and bars are 45 tall.
                int MARGEN_SUPERIOR = (int)(25 * iIncreaseResolutionFactor * GetFactorCorreccionTitleWidth(titolGrafic.Length));
                int RIGHTMargin = 20 * iIncreaseResolutionFactor;
                int MARGEN_INFERIOR = 20 * iIncreaseResolutionFactor;
                // The label column is 240 pixels times the width factor (1 to 3). MARGEN_INFERIOR
                // is subtracted from the width as the gap right of the plot, while RIGHTMargin is
                // the 60-pixel gap below it.
                int MARGEN_IZQUIERDO = 80 * iIncreaseResolutionFactor * (GetFactorCorrectionTextWidth(llistaValors));

                int factorCorreccionAltura = GetFactorCorreccionHeight(llistaValors);
                // Height is the top margin + 60 + rows × 75 × height factor. A 20-character title
                // and two short labels give 75 + 60 + 2 × 75 = 285.
                int height = int.Parse((MARGEN_SUPERIOR + RIGHTMargin + (llistaValors.Count) * WIDTH_BARRA_HORIZONTAL * factorCorreccionAltura).ToString());


                //VALOR MAXIMO
                int valorMaximo = Math.Max(1, llistaValors.Max(x => x.value));


                // Bitmpa
                Bitmap bm = new Bitmap(imageWidthRes, height, PixelFormat.Format32bppPArgb);
                using (Graphics gr = Graphics.FromImage(bm))
                using (Brush figureBrush = new SolidBrush(Color.FromArgb(231, 231, 231)))
                {
                    // ancho is the plot width (image minus label column minus 60), and largo is
                    // the plot height (image minus top margin minus 60).
                    int ancho = imageWidthRes - (MARGEN_IZQUIERDO + MARGEN_INFERIOR);
                    int largo = height - (MARGEN_SUPERIOR + RIGHTMargin);

                    //PONER EL FONDO
                    gr.FillRectangle(brush, new Rectangle(0, 0, imageWidthRes, height)); //borde exterior de la imagen
                    gr.FillRectangle(brushBlanco, new Rectangle(iIncreaseResolutionFactor, iIncreaseResolutionFactor, imageWidthRes - 2 * iIncreaseResolutionFactor, height - 2 * iIncreaseResolutionFactor)); //borde exterior de la imagen


                    // Light grey plot background, drawn before the gridlines and bars so they
                    // appear on top of it.
                    gr.FillRectangle(figureBrush, new Rectangle(MARGEN_IZQUIERDO, MARGEN_SUPERIOR, ancho, largo));


                    //PUNTOS de referencia
                    using Pen arcPen = new Pen(Color.FromArgb(189, 189, 189));

                    //valor maximo que se muestra en la grafica
                    int cuadriculas = 5;
                    // valorMaximo is at least 1, so the step is never 0. The step is ceiling(max /
                    // 5) and the axis maximum is step × 5: a maximum of 23 gives step 5 and labels
                    // 0, 5, … 25, and a maximum of 0 gives step 1 and an axis from 0 to 5. Max
                    // throws on an empty list.
                    int numeroBarras = valorMaximo % cuadriculas == 0 ? valorMaximo / cuadriculas : valorMaximo / cuadriculas + 1;
                    int corregiValorMaximo = numeroBarras * cuadriculas;
                    RectangleF numerosRectangle;

                    for (int i = 0; i <= cuadriculas; i++)
                    {
                        // Gridline i sits at the label column's edge plus i fifths of the plot
                        // width, with integer division.
                        int currentX = MARGEN_IZQUIERDO + i * ancho / cuadriculas;

                        int currentY = MARGEN_SUPERIOR;
                        int currentX2 = currentX;
                        // Gridlines reach 15 pixels below the plot, and each value label hangs
                        // from that point in a 54-pixel box.
                        int currentY2 = height - MARGEN_INFERIOR + 5 * iIncreaseResolutionFactor;

                        gr.DrawLine(arcPen, currentX, currentY, currentX2, currentY2);


                        // This is the width of one grid cell, about ancho / 5; integer division
                        // can make it differ from ancho / cuadriculas by a pixel. The label box is
                        // centred on its gridline.
                        int ampladaRectangle = MARGEN_IZQUIERDO + (i + 1) * ancho / cuadriculas - (MARGEN_IZQUIERDO + i * (ancho / cuadriculas));

                        numerosRectangle = new RectangleF(currentX2 - (ampladaRectangle / 2), currentY2, ampladaRectangle, 18 * iIncreaseResolutionFactor);

                        gr.DrawString((i * numeroBarras).ToString(), drawFont, brushNegro, numerosRectangle, formatoCentro);
                    }

                    //PONER EL TITULO
                    RectangleF rf = new RectangleF(0, 0, imageWidthRes, MARGEN_SUPERIOR);
                    gr.DrawString(titolGrafic, titleDrawFont, brushNegro, rf, formatoCentro);


                    //PONER LAS BARRAS Y SUS NUMEROS
                    for (int i = 0; i < llistaValors.Count; i++)
                    {

                        int coordenadasY = 0;
                        // Rows split the plot height evenly: the top is at MARGEN_SUPERIOR + largo
                        // / count × i, and largo / count equals 75 × the height factor.
                        int coordenadasX = MARGEN_SUPERIOR + largo / llistaValors.Count * i;
                        int amplada = MARGEN_IZQUIERDO;
                        int longitud = WIDTH_BARRA_HORIZONTAL * factorCorreccionAltura;
                        RectangleF nombreRectangle = new RectangleF(coordenadasY, coordenadasX, amplada, longitud);

                        if (llistaValors != null && llistaValors.Count > i)
                        {
                            gr.DrawString(llistaValors.ElementAt(i).label, drawFont, brushNegro, nombreRectangle, formatoIzquierda);
                        }

                        float coordenadasBarraY = MARGEN_IZQUIERDO;
                        // The 45-pixel bar is centred in its row band, so with factor 1 it starts
                        // (75 − 45) / 2 = 15 pixels down.
                        float coordenadasBarraX = coordenadasX + ((float)longitud - ALTURA_BARRA_HORIZONTAL) / 2;
                        // Bar length is value × plot width / axis maximum, computed in double: 18
                        // out of 25 on a 1500-pixel plot gives 1080.
                        float anchoBarra = (float)((double)llistaValors.ElementAt(i).value * ancho) / corregiValorMaximo;
                        float alturaBarra = ALTURA_BARRA_HORIZONTAL;
                        RectangleF barraRectangle = new RectangleF(coordenadasBarraY, coordenadasBarraX, anchoBarra, alturaBarra);

                        gr.FillRectangle(colorBrush, barraRectangle);
                        // Only positive values get a number, centred on the bar.
                        if (llistaValors.ElementAt(i).value > 0)
                            gr.DrawString((llistaValors.ElementAt(i).value).ToString(), drawFont, brushNegro, barraRectangle, formatoCentro);
                    }
                }
                return bm;
            }
            
            /// <summary>
            /// Same layout as CreateGraphic_HrzBar for double values, which print with " %". The
            /// axis maximum comes from the largest value rounded up, so 64 and 64.2 both end on an
            /// axis of 0–65 in steps of 13.
            /// </summary>
            private static Bitmap CreateGraphic_HrzBar_decimal(List<ListBar1double> llistaValors, string titolGrafic, int imageWidth)
            {
                int iIncreaseResolutionFactor = 3;
                int imageWidthRes = imageWidth * iIncreaseResolutionFactor;

                //FORMATO
                using Font drawFont = new Font(new FontFamily("Arial"), 6 * iIncreaseResolutionFactor, FontStyle.Regular);
                using Font titleDrawFont = new Font(new FontFamily("Arial"), 10 * iIncreaseResolutionFactor, FontStyle.Regular);
                using StringFormat formatoCentro = new StringFormat();
                formatoCentro.LineAlignment = StringAlignment.Center;
                formatoCentro.Alignment = StringAlignment.Center;
                using StringFormat formatoDerecha = new StringFormat();
                formatoDerecha.LineAlignment = StringAlignment.Center;
                formatoDerecha.Alignment = StringAlignment.Far;
                using StringFormat formatoIzquierda = new StringFormat();
                formatoIzquierda.LineAlignment = StringAlignment.Center;
                formatoIzquierda.Alignment = StringAlignment.Near;


                using Brush brushBlanco = new SolidBrush(Color.FromArgb(255, 255, 255));
                using Brush brushNegro = new SolidBrush(Color.FromArgb(0, 0, 0));
                using Brush brush = new SolidBrush(Color.FromArgb(189, 189, 189));
                using Brush colorBrush = new SolidBrush(Color.FromArgb(79, 129, 189));


                //DIMENSION
                int WIDTH_BARRA_HORIZONTAL = 25 * iIncreaseResolutionFactor;
                int ALTURA_BARRA_HORIZONTAL = (int)(15 * iIncreaseResolutionFactor);
                int MARGEN_SUPERIOR = (int)(25 * iIncreaseResolutionFactor * GetFactorCorreccionTitleWidth(titolGrafic.Length));
                int RIGHTMargin = 20 * iIncreaseResolutionFactor;
                int MARGEN_INFERIOR = 20 * iIncreaseResolutionFactor;
                int MARGEN_IZQUIERDO = 80 * iIncreaseResolutionFactor * (GetFactorCorrectionTextWidth(llistaValors));

                int factorCorreccionAltura = GetFactorCorreccionHeight(llistaValors);
                int height = int.Parse((MARGEN_SUPERIOR + RIGHTMargin + (llistaValors.Count) * WIDTH_BARRA_HORIZONTAL * factorCorreccionAltura).ToString());


                //VALOR MAXIMO
                int valorMaximo = (int)Math.Ceiling(llistaValors.Max(x => x.value));


                // Bitmpa
                Bitmap bm = new Bitmap(imageWidthRes, height, PixelFormat.Format32bppPArgb);
                using (Graphics gr = Graphics.FromImage(bm))
                using (Brush figureBrush = new SolidBrush(Color.FromArgb(231, 231, 231)))
                {
                    int ancho = imageWidthRes - (MARGEN_IZQUIERDO + MARGEN_INFERIOR);
                    int largo = height - (MARGEN_SUPERIOR + RIGHTMargin);

                    //PONER EL FONDO
                    gr.FillRectangle(brush, new Rectangle(0, 0, imageWidthRes, height)); //borde exterior de la imagen
                    gr.FillRectangle(brushBlanco, new Rectangle(iIncreaseResolutionFactor, iIncreaseResolutionFactor, imageWidthRes - 2 * iIncreaseResolutionFactor, height - 2 * iIncreaseResolutionFactor)); //borde exterior de la imagen


                    gr.FillRectangle(figureBrush, new Rectangle(MARGEN_IZQUIERDO, MARGEN_SUPERIOR, ancho, largo));


                    //PUNTOS de referencia
                    using Pen arcPen = new Pen(Color.FromArgb(189, 189, 189));

                    //valor maximo que se muestra en la grafica
                    int cuadriculas = 5;
                    // Example from GetParticipationRatePercent: values 36 and 64 give maximum 64,
                    // step 13, and gridlines labelled 0, 13, 26, 39, 52 and 65.
                    int numeroBarras = valorMaximo % cuadriculas == 0 ? valorMaximo / cuadriculas : valorMaximo / cuadriculas + 1;
                    int corregiValorMaximo = numeroBarras * cuadriculas;
                    RectangleF numerosRectangle;

                    for (int i = 0; i <= cuadriculas; i++)
                    {
                        int currentX = MARGEN_IZQUIERDO + i * ancho / cuadriculas;

                        int currentY = MARGEN_SUPERIOR;
                        int currentX2 = currentX;
                        int currentY2 = height - MARGEN_INFERIOR + 5 * iIncreaseResolutionFactor;

                        gr.DrawLine(arcPen, currentX, currentY, currentX2, currentY2);


                        int ampladaRectangle = MARGEN_IZQUIERDO + (i + 1) * ancho / cuadriculas - (MARGEN_IZQUIERDO + i * (ancho / cuadriculas));

                        numerosRectangle = new RectangleF(currentX2 - (ampladaRectangle / 2), currentY2, ampladaRectangle, 18 * iIncreaseResolutionFactor);

                        gr.DrawString((i * numeroBarras).ToString(), drawFont, brushNegro, numerosRectangle, formatoCentro);
                    }

                    //PONER EL TITULO
                    RectangleF rf = new RectangleF(0, 0, imageWidthRes, MARGEN_SUPERIOR);
                    gr.DrawString(titolGrafic, titleDrawFont, brushNegro, rf, formatoCentro);


                    //PONER LAS BARRAS Y SUS NUMEROS
                    for (int i = 0; i < llistaValors.Count; i++)
                    {

                        int coordenadasY = 0;
                        int coordenadasX = MARGEN_SUPERIOR + largo / llistaValors.Count * i;
                        int amplada = MARGEN_IZQUIERDO;
                        int longitud = WIDTH_BARRA_HORIZONTAL * factorCorreccionAltura;
                        RectangleF nombreRectangle = new RectangleF(coordenadasY, coordenadasX, amplada, longitud);

                        if (llistaValors != null && llistaValors.Count > i)
                        {
                            gr.DrawString(llistaValors.ElementAt(i).label, drawFont, brushNegro, nombreRectangle, formatoIzquierda);
                        }

                        float coordenadasBarraY = MARGEN_IZQUIERDO;
                        float coordenadasBarraX = coordenadasX + ((float)longitud - ALTURA_BARRA_HORIZONTAL) / 2;
                        // Bar length uses the double value directly: 64 on a 1500-pixel plot with
                        // axis maximum 65 gives 1476.9 pixels.
                        float anchoBarra = (float)(llistaValors.ElementAt(i).value * ancho) / corregiValorMaximo;
                        float alturaBarra = ALTURA_BARRA_HORIZONTAL;
                        RectangleF barraRectangle = new RectangleF(coordenadasBarraY, coordenadasBarraX, anchoBarra, alturaBarra);

                        gr.FillRectangle(colorBrush, barraRectangle);
                        // Positive values print in their default double form followed by " %",
                        // such as 64 % or 36.67 %.
                        if (llistaValors.ElementAt(i).value > 0)
                            gr.DrawString((llistaValors.ElementAt(i).value).ToString() + " %", drawFont, brushNegro, barraRectangle, formatoCentro);
                    }
                }
                return bm;
            }

            /// <summary>
            /// Lines needed for a title: length / 70 + 1, so 0–69 characters give 1 and 70–139 give
            /// 2.
            /// </summary>
            private static int GetFactorCorreccionTitleWidth(int textLength)
            {
                return (textLength / titleLengthPerLine) + 1;
            }

            /// <summary>
            /// Row height multiplier for integer bars: longest label / 120 + 1.
            /// </summary>
            private static int GetFactorCorreccionHeight(List<ListBar1> llistaValors) {
                return GetFactorCorreccion(llistaValors, textHeightPer2Lines);
            }

            /// <summary>
            /// Row height multiplier for double-valued bars, with the same 120-character rule.
            /// </summary>
            private static int GetFactorCorreccionHeight(List<ListBar1double> llistaValors)
            {
                return GetFactorCorreccion(llistaValors, textHeightPer2Lines);
            }

            /// <summary>
            /// Label column multiplier: longest label / 60 + 1, capped at 3, so every label of 120
            /// characters or more gets a 720-pixel column.
            /// </summary>
            private static int GetFactorCorrectionTextWidth(List<ListBar1> llistaValors)
            {
                int max = 3;
                int factor = GetFactorCorreccion(llistaValors, textWidthPerLine);
                return factor < max ? factor : max;
            }

            /// <summary>
            /// Double-valued twin of the capped width multiplier above.
            /// </summary>
            private static int GetFactorCorrectionTextWidth(List<ListBar1double> llistaValors)
            {
                int max = 3;
                int factor = GetFactorCorreccion(llistaValors, textWidthPerLine);
                return factor < max ? factor : max;
            }

            /// <summary>
            /// Returns longest label length / chars + 1 with integer division. An empty list gives
            /// 1, and a null label throws.
            /// </summary>
            private static int GetFactorCorreccion(List<ListBar1> llistaValors, int chars)
            {
                int longest = 0;
                foreach (ListBar1 lb in llistaValors) {
                    longest = longest < lb.label.Length ? lb.label.Length : longest;
                }

                return (longest / chars) + 1;
            }

            /// <summary>
            /// Same computation over ListBar1double labels.
            /// </summary>
            private static int GetFactorCorreccion(List<ListBar1double> llistaValors, int chars)
            {
                int longest = 0;
                foreach (ListBar1double lb in llistaValors)
                {
                    longest = longest < lb.label.Length ? lb.label.Length : longest;
                }

                return (longest / chars) + 1;
            }
        }

        /// <summary>
        /// Charts that compare groups named by AU strings. They show, for each group, the share of
        /// zones 3 and 4 per factor, the stacked zone percentages of one factor per group, and a
        /// question distribution that the caller supplies per group.
        /// </summary>
        public class Comparativo
        {
            /// <summary>
            /// Passes straight through to CreateGraphic_Bar100_SingleQuestion_Comparativo; the
            /// caller supplies the rows, their labels and the legend already built.
            /// </summary>
            public static Bitmap GetComparativeQuestionDetailImage(List<string> listLeyenda, List<List<double>> llistaValors, List<string> listRowDescriptions, string titolGrafic, int imageWidth, bool bTitle, bool bBorder)
            {
                return CreateGraphic_Bar100_SingleQuestion_Comparativo(listLeyenda, llistaValors, listRowDescriptions, titolGrafic, imageWidth, bTitle, bBorder);
            }


            /// <summary>
            /// Returns one bitmap per AU, in lAU order, each with one bar per factor code ordered
            /// by FactorId.
            /// </summary>
            public static List<Bitmap> GetComparativoResumenImage(int width, ReportInfoComparativo rInfo, List<Factor> lFactors, List<string> lAU)
            {
                _database?.Dispose();
                _database = new FpsicoModel();


                List<Bitmap> lBitmaps = new List<Bitmap>();
                List<ComparativoResumen> lComparativoResumen = rInfo.ComparativoResumen();
                List<string> lFactores = lFactors.OrderBy(x => x.FactorId).Select(x => x.Code).ToList();

                foreach (string AU in lAU)
                {
                    List<ListBar2> lBarras = new List<ListBar2>();

                    foreach (string factor in lFactores)
                    {
                        // Counts the summary rows for this factor code and AU: all of them, those
                        // in zones 1 or 2, and those in zones 3 or 4. Rows in any other zone count
                        // only toward the total.
                        int iFactorTotal = lComparativoResumen.Count(x => x.Code == factor && x.AU == AU);
                        int iFactorRisc = lComparativoResumen.Count(x => x.Code == factor && x.AU == AU && (x.ZoneId == 1 || x.ZoneId == 2));
                        int iFactorMillora = lComparativoResumen.Count(x => x.Code == factor && x.AU == AU && (x.ZoneId == 3 || x.ZoneId == 4));
                        // Whole percentages use decimal.Round, which rounds halves to even. With 8
                        // rows, 5 in zones 1–2 and 3 in zones 3–4, 62.5 becomes 62 and 37.5
                        // becomes 38. When the total is 0, both values are 0.
                        int value1 = int.Parse(iFactorTotal > 0 ? decimal.Round(decimal.Divide(iFactorRisc * 100, iFactorTotal), 0).ToString() : "0");
                        int value2 = int.Parse(iFactorTotal > 0 ? decimal.Round(decimal.Divide(iFactorMillora * 100, iFactorTotal), 0).ToString() : "0");
                        // The bar shows the zone 3–4 share. Its key is "LGrey" when the zone 1–2
                        // share is larger and "DGrey" otherwise, so 62 against 38 gives a 38% bar
                        // in the lighter grey.
                        lBarras.Add(new ListBar2(factor, value2, ((value1 > value2) ? "LGrey" : "DGrey")));
                    }

                    lBitmaps.Add(createGraphic_HrzBar2(lBarras, AU, width));
                }

                return lBitmaps;
            }

            /// <summary>
            /// Draws a horizontal bar chart on a fixed 0–100% axis. Factor labels are right-aligned
            /// in a 90-pixel column on the left, and each bar gets one of two grey fills chosen by
            /// its color key. Values are drawn as given, with no rescaling.
            /// </summary>
            public static Bitmap createGraphic_HrzBar2(List<ListBar2> llistaValors, string titolGrafic, int imageWidth)
            {
                int iIncreaseResolutionFactor = 3;
                int imageWidthRes = imageWidth * iIncreaseResolutionFactor;

                //FORMATO
                using Font drawFont = new Font(new FontFamily("Arial"), 6 * iIncreaseResolutionFactor, FontStyle.Regular);
                using Font titleDrawFont = new Font(new FontFamily("Arial"), 8 * iIncreaseResolutionFactor, FontStyle.Regular);
                using StringFormat formatoCentro = new StringFormat() { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Center };

                using Brush brushBlanco = new SolidBrush(Color.FromArgb(255, 255, 255));
                using Brush brushNegro = new SolidBrush(Color.FromArgb(0, 0, 0));
                using Brush brush = new SolidBrush(Color.FromArgb(189, 189, 189));
                using Brush colorBrush = new SolidBrush(ColorTranslator.FromHtml("#A6A6A6"));
                using Brush colorBrush2 = new SolidBrush(ColorTranslator.FromHtml("#D9D9D9"));

                //DIMENSION
                int WIDTH_BARRA_HORIZONTAL = 20 * iIncreaseResolutionFactor;
                int ALTURA_BARRA_HORIZONTAL = (int)(10 * iIncreaseResolutionFactor);
                int MARGEN_SUPERIOR = 25 * iIncreaseResolutionFactor;
                int RIGHTMargin = 20 * iIncreaseResolutionFactor;
                int MARGEN_INFERIOR = 25 * iIncreaseResolutionFactor;
                int MARGEN_IZQUIERDO = 30 * iIncreaseResolutionFactor;

                int longest = 0;
                foreach (ListBar2 lb in llistaValors)
                {
                    longest = longest < lb.label.Length ? lb.label.Length : longest;
                }

                // Row height multiplier: longest label / 30 + 1, so a 35-character label doubles
                // every row to 120 pixels.
                int factorCorreccionAltura = longest / 30 + 1;
                // Example with 10 short labels: 75 + 60 + 10 × 60 = 735 pixels high.
                int height = int.Parse((MARGEN_SUPERIOR + RIGHTMargin + (llistaValors.Count) * WIDTH_BARRA_HORIZONTAL * factorCorreccionAltura).ToString());

                // Bitmpa
                Bitmap bm = new Bitmap(imageWidthRes, height, PixelFormat.Format32bppPArgb);
                using (Graphics gr = Graphics.FromImage(bm))
                using (Brush figureBrush = new SolidBrush(Color.FromArgb(255, 255, 255)))
                {
                    // Plot width is the image minus the 90-pixel label column minus a 75-pixel
                    // right gap, so a 600 request gives 1800 − 165 = 1635.
                    int ancho = imageWidthRes - (MARGEN_IZQUIERDO + MARGEN_INFERIOR);
                    int largo = height - (MARGEN_SUPERIOR + RIGHTMargin);

                    //PONER EL FONDO
                    gr.FillRectangle(brush, new Rectangle(0, 0, imageWidthRes, height)); //borde exterior de la imagen
                    gr.FillRectangle(brushBlanco, new Rectangle(iIncreaseResolutionFactor, iIncreaseResolutionFactor, imageWidthRes - 2 * iIncreaseResolutionFactor, height - 2 * iIncreaseResolutionFactor)); //borde exterior de la imagen


                    gr.FillRectangle(figureBrush, new Rectangle(MARGEN_IZQUIERDO, MARGEN_SUPERIOR, ancho, largo));


                    //PUNTOS de referencia
                    using Pen arcPen = new Pen(Color.FromArgb(189, 189, 189));
                    int cuadriculas = 5;
                    // Fixed axis of five steps of 20 up to 100, labelled 0%, 20%, … 100%.
                    int numeroBarras = 100 / cuadriculas;
                    int valorMaximo = numeroBarras * cuadriculas;
                    RectangleF numerosRectangle;

                    for (int i = 0; i <= cuadriculas; i++)
                    {
                        int currentX = MARGEN_IZQUIERDO + i * ancho / cuadriculas;
                        int currentY = MARGEN_SUPERIOR;
                        int currentX2 = currentX;
                        // Gridlines end 15 pixels below the plot's bottom edge, where the axis
                        // labels begin.
                        int currentY2 = height - RIGHTMargin + 5 * iIncreaseResolutionFactor;

                        gr.DrawLine(arcPen, currentX, currentY, currentX2, currentY2);

                        int ampladaRectangle = MARGEN_IZQUIERDO + (i + 1) * ancho / cuadriculas - (MARGEN_IZQUIERDO + i * (ancho / cuadriculas));

                        numerosRectangle = new RectangleF(currentX2 - (ampladaRectangle / 2), currentY2, ampladaRectangle, 18 * iIncreaseResolutionFactor);

                        gr.DrawString((i * numeroBarras).ToString() + "%", drawFont, brushNegro, numerosRectangle, formatoCentro);
                    }


                    //PONER EL TITULO
                    RectangleF rf = new RectangleF(0, 0, imageWidthRes, MARGEN_SUPERIOR);

                    gr.DrawString(titolGrafic, titleDrawFont, brushNegro, rf, formatoCentro);


                    //PONER LAS BARRAS Y SUS NUMEROS
                    for (int i = 0; i < llistaValors.Count; i++)
                    {

                        int coordenadasY = 0;
                        int coordenadasX = MARGEN_SUPERIOR + largo / llistaValors.Count * i;
                        int amplada = MARGEN_IZQUIERDO;
                        int longitud = WIDTH_BARRA_HORIZONTAL * factorCorreccionAltura;
                        RectangleF nombreRectangle = new RectangleF(coordenadasY, coordenadasX, amplada, longitud);
                        using StringFormat formatoDerecha = new StringFormat() { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Far };
                        // Labels are right-aligned against the plot in the 90-pixel column; the
                        // format object is created and disposed for each row.
                        if (llistaValors != null && llistaValors.Count > i)
                        {
                            gr.DrawString(llistaValors.ElementAt(i).label, drawFont, brushNegro, nombreRectangle, formatoDerecha);
                        }

                        float coordenadasBarraY = MARGEN_IZQUIERDO;
                        float coordenadasBarraX = coordenadasX + ((float)longitud - ALTURA_BARRA_HORIZONTAL) / 2;
                        // Bar length is value × plot width / 100, so 38% of 1635 is 621.3 pixels.
                        float anchoBarra = (float)((double)(llistaValors.ElementAt(i).value) * ancho) / valorMaximo;
                        float alturaBarra = ALTURA_BARRA_HORIZONTAL;
                        RectangleF barraRectangle = new RectangleF(coordenadasBarraY, coordenadasBarraX, anchoBarra, alturaBarra);

                        string colorBarra = llistaValors.ElementAt(i).color;
                        // "LGrey" selects #D9D9D9, and any other key selects #A6A6A6.
                        gr.FillRectangle(colorBarra == "LGrey" ? colorBrush2 : colorBrush, barraRectangle);
                        if (llistaValors.ElementAt(i).value > 0)
                            gr.DrawString((llistaValors.ElementAt(i).value).ToString() + "%", drawFont, brushNegro, barraRectangle, formatoCentro);

                    }
                }
                return bm;
            }

            /// <summary>
            /// Draws one stacked row per AU showing how one factor's summary rows split across
            /// zones 1 to 4. Each row is nudged so its rounded percentages total 100. The legend is
            /// the zone descriptions of the study's template ordered by ZoneId.
            /// </summary>
            public static Bitmap GetComparativoFactorsImage(Study Study, int width, ReportInfoComparativo rInfo, Factor factor, bool bTitle, bool bBorder, List<string> lAU)
            {
                _database?.Dispose();
                _database = new FpsicoModel();
                List<ComparativoResumen> lComparativoResumen = rInfo.ComparativoResumen();

                //getting data
                List<List<double>> llistaValorsSituacions = new List<List<double>>();

                List<string> lZonas = _database.Zones.Where(x => x.StudyTemplateId == Study.StudyTemplateId).OrderBy(x => x.ZoneId).Select(x => x.Description).ToList();

                foreach (string AU in lAU)
                {

                    // Counts per zone id 1–4 among the rows for this factor code and AU; rows with
                    // other zone ids count only toward the total.
                    int iFactorTotal = lComparativoResumen.Count(x => x.Code == factor.Code && x.AU == AU);
                    int iRiscAlt = lComparativoResumen.Count(x => x.Code == factor.Code && x.AU == AU && x.ZoneId == 1);
                    int iRiscMig = lComparativoResumen.Count(x => x.Code == factor.Code && x.AU == AU && x.ZoneId == 2);
                    int iMillora = lComparativoResumen.Count(x => x.Code == factor.Code && x.AU == AU && x.ZoneId == 3);
                    int iMolt = lComparativoResumen.Count(x => x.Code == factor.Code && x.AU == AU && x.ZoneId == 4);

                    // Each share is rounded to one decimal with decimal.Round; a zero total gives
                    // 0 for every zone.
                    double riscAlt = double.Parse(iFactorTotal > 0 ? decimal.Round(decimal.Divide(iRiscAlt * 100, iFactorTotal), 1).ToString() : "0");
                    double riscMig = double.Parse(iFactorTotal > 0 ? decimal.Round(decimal.Divide(iRiscMig * 100, iFactorTotal), 1).ToString() : "0");
                    double millora = double.Parse(iFactorTotal > 0 ? decimal.Round(decimal.Divide(iMillora * 100, iFactorTotal), 1).ToString() : "0");
                    double molt = double.Parse(iFactorTotal > 0 ? decimal.Round(decimal.Divide(iMolt * 100, iFactorTotal), 1).ToString() : "0");

                    // The shortfall or excess against 100 is rounded to one decimal so that
                    // floating sums such as 99.8999… compare cleanly.
                    double suma = riscAlt + riscMig + millora + molt;
                    double rest = Math.Round(100 - suma, 1);
                    // The remainder goes to the highest non-zero zone, checking zone 4, then 3,
                    // then 2, and otherwise zone 1. With 3 rows split 1, 1, 1, 0 the shares are
                    // 33.3 each, the remainder is 0.1, and millora becomes 33.4. With no rows at
                    // all the remainder is 100, so zone 1 receives it.
                    if (rest != 0)
                    {
                        if (molt != 0)
                        {
                            molt += rest;
                        }
                        else if (millora != 0)
                        {
                            millora += rest;
                        }
                        else if (riscMig != 0)
                        {
                            riscMig += rest;
                        }
                        else
                        {
                            riscAlt += rest;
                        }
                    }

                    // The order riscAlt, riscMig, millora, molt follows zones 1–4, which select
                    // the green, yellow, amber and red fills by position.
                    List<double> llistaValors = new List<double>() { riscAlt, riscMig, millora, molt };
                    llistaValorsSituacions.Add(llistaValors);
                }

                // Rows are labelled with the AU strings, and the chart is titled with the factor
                // description.
                return CreateGraphic_Bar100_Comparativo(lZonas, llistaValorsSituacions, lAU, factor.Description, width, bTitle, bBorder);
            }

            /// <summary>
            /// Draws a 100% stacked chart like createGraphic_Bar100, with 90-pixel rows, 45-pixel
            /// bars and fixed fonts. The left label column widens to fit the longest row
            /// description.
            /// </summary>
            private static Bitmap CreateGraphic_Bar100_Comparativo(List<string> listLeyenda, List<List<double>> llistaValorsSituacions, List<string> listRowDescriptions, string titolGrafic, int imageWidth, bool bTitle, bool bBorder)
            {
                int iIncreaseResolutionFactor = 3;
                int imageWidthRes = imageWidth * iIncreaseResolutionFactor;

                List<Color> colorList = new List<Color>();
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#00b04f"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#ffff00"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#ffbf00"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#ff0000"));

                using Font drawFont = new Font(new FontFamily("Arial"), 6 * iIncreaseResolutionFactor, FontStyle.Regular);
                using Font titleDrawFont = new Font(new FontFamily("Arial"), 10 * iIncreaseResolutionFactor, FontStyle.Regular);
                using StringFormat spf = new StringFormat();
                spf.LineAlignment = StringAlignment.Center;
                spf.Alignment = StringAlignment.Center;
                using StringFormat spfLeyenda = new StringFormat();
                spfLeyenda.LineAlignment = StringAlignment.Center;
                spfLeyenda.Alignment = StringAlignment.Far;

                using Brush blackBrush = new SolidBrush(Color.FromArgb(255, 255, 255));
                using Brush BoldBrush = new SolidBrush(Color.FromArgb(0, 0, 0));
                using Brush brush = new SolidBrush(Color.FromArgb(189, 189, 189));

                // Rows are 90 pixels, with 45-pixel bars centred 22.5 pixels down.
                double interval = 15 * iIncreaseResolutionFactor;
                double height = 30 * iIncreaseResolutionFactor;
                double titleHeight = 0;
                if (bTitle)
                {
                    titleHeight = 30 * iIncreaseResolutionFactor;
                }

                double textWidth = (textWidthPerLine) * iIncreaseResolutionFactor;
                double rightMargin = (20) * iIncreaseResolutionFactor;

                // The label column is 240 pixels × (longest description / 60 + 1), capped at 720,
                // and the plot starts where the column ends.
                double maxWidth = (80 * iIncreaseResolutionFactor * GetFactorCorrectionTextWidth(listRowDescriptions));
                double leftMargin = maxWidth;
                // Example with a title and 3 AUs: 90 + 180 + 3 × 90 = 540 pixels high.
                int height2 = (int)(titleHeight + textWidth + listRowDescriptions.Count * height);

                // Bitmpa
                Bitmap bm = new Bitmap(imageWidthRes, height2, PixelFormat.Format32bppPArgb);
                using (Graphics gr = Graphics.FromImage(bm))
                {
                    using (Brush figureBrush = new SolidBrush(Color.FromArgb(231, 231, 231)))
                    {
                        if (bBorder)
                        {
                            gr.FillRectangle(brush, new Rectangle(0, 0, imageWidthRes, height2));
                            gr.FillRectangle(blackBrush, new Rectangle(iIncreaseResolutionFactor, iIncreaseResolutionFactor, imageWidthRes - 2 * iIncreaseResolutionFactor, height2 - 2 * iIncreaseResolutionFactor));
                        }
                        else
                        {
                            gr.FillRectangle(blackBrush, new Rectangle(0, 0, imageWidthRes, height2));
                        }



                        using Pen pen = new Pen((Color.FromArgb(189, 189, 189)));
                        // Six gridlines for 0–100%. For width 600 and short AU names the plot runs
                        // from 240 to 1740, so the ticks fall every 300 pixels.
                        for (float lines = 5F, x = 0F; x <= lines; x++)
                        {
                            int current = (int)leftMargin + (int)x * (imageWidthRes - (int)(leftMargin + rightMargin)) / (int)lines;
                            int start = (int)titleHeight;
                            int end = current;
                            int finish = (int)(height2 - textWidth + 5 * iIncreaseResolutionFactor);
                            gr.DrawLine(pen, current, start, end, finish);
                            float coordenadasIX = (float)(current - (int)(current / 2));
                            float coordenadasIY = (float)(height2 - textWidth + 8 * iIncreaseResolutionFactor);
                            float amplada = (float)(current);
                            float altura = (float)titleHeight / 2;
                            RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, amplada, altura);
                            gr.DrawString((((x / 5) * 100F)).ToString() + "%", drawFont, BoldBrush, rectangle, spf);
                        }
                        //PONER EL TITULO            

                        if (bTitle)
                        {
                            RectangleF rf = new RectangleF(0, 0, imageWidthRes, 40 * iIncreaseResolutionFactor);

                            gr.DrawString(titolGrafic, titleDrawFont, BoldBrush, rf, spf);
                        }

                        for (int i = 0; i < llistaValorsSituacions.Count; i++)
                        {

                            float coordenadasY = 0;
                            // Row label bands split the area between the title band and the bottom
                            // band evenly; with matching counts each band is 90 pixels.
                            float coordenadasX = (float)titleHeight + (float)(((height2 - (titleHeight + textWidth)) / llistaValorsSituacions.Count)) * i;
                            float amplada = (float)leftMargin - 10 * iIncreaseResolutionFactor;
                            float altura = (float)(height2 - (titleHeight + textWidth)) / llistaValorsSituacions.Count;
                            RectangleF numeroSituacionRectangle = new RectangleF(coordenadasY, coordenadasX, amplada, altura);

                            if (listRowDescriptions != null && listRowDescriptions.Count > i)
                            {
                                gr.DrawString(listRowDescriptions.ElementAt(i), drawFont, BoldBrush, numeroSituacionRectangle, spfLeyenda);
                            }


                            // Segments are laid end to end from the plot's left edge, each as wide
                            // as its percentage of the plot width.
                            float start = (float)leftMargin;
                            for (int j = 0; j < llistaValorsSituacions.ElementAt(i).Count; j++)
                            {
                                using Brush colorBrush = new SolidBrush(colorList.ElementAt(j % colorList.Count));
                                float coordenadasIX = start;
                                if (j > 0)
                                {
                                    coordenadasIX = start += (float)(llistaValorsSituacions.ElementAt(i).ElementAt(j - 1) * (imageWidthRes - (rightMargin + leftMargin)) / 100);
                                }
                                float coordenadasIY = (float)(titleHeight + ((height * i) + ((height - interval) / 2)));
                                float longitud = (float)(llistaValorsSituacions.ElementAt(i).ElementAt(j) * (imageWidthRes - (rightMargin + leftMargin)) / 100);
                                float alturaBarra = (float)interval;
                                RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, longitud, alturaBarra);
                                gr.FillRectangle(colorBrush, rectangle);

                                // Zero segments get no text.
                                if (llistaValorsSituacions.ElementAt(i).ElementAt(j) > 0)
                                {
                                    gr.DrawString((llistaValorsSituacions.ElementAt(i).ElementAt(j)).ToString() + "%", drawFont, BoldBrush, rectangle, spf);
                                }
                            }
                        }
                    }

                    // Square and text slots alternate along the bottom band. With 4 zones on a
                    // 1500-pixel plot, a square slot is 1500 / 5 / 4 = 75 and a text slot is 1500
                    // / 4 − 75 = 300.
                    if (listLeyenda != null)
                    {
                        //PONER LA LEYENDA
                        int leyendaX = (int)leftMargin;
                        int i = 0;
                        int iElemento = 0;
                        while (i < listLeyenda.Count)
                        {
                            using Brush colorBrush = new SolidBrush(colorList.ElementAt(i % colorList.Count));

                            bool bBarraOTexto = iElemento % 2 == 0;

                            int coordenadasIX;
                            int amplada;
                            int coordenadasIY = (int)(height2 - textWidth + (int)(textWidth / 2 + 5 * iIncreaseResolutionFactor));
                            int altura = (int)(textWidth - (int)(textWidth / 2 + 5 * iIncreaseResolutionFactor));
                            
                            if (bBarraOTexto)
                            {
                                coordenadasIX = leyendaX;
                                amplada = (int)((imageWidthRes - (rightMargin + leftMargin)) / (listLeyenda.Count + 1) / 4);
                                leyendaX += amplada;
                            }
                            else
                            {
                                coordenadasIX = leyendaX;
                                amplada = (int)((imageWidthRes - (rightMargin + leftMargin)) / listLeyenda.Count - ((imageWidthRes - (rightMargin + leftMargin)) / (listLeyenda.Count + 1) / 4));
                                leyendaX += amplada;
                            }

                            RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, amplada, altura);
                            
                            if (!bBarraOTexto)
                            {
                                gr.DrawString(listLeyenda.ElementAt(i), drawFont, BoldBrush, rectangle, spf);
                                i++;

                            }
                            else
                            {
                                int alturaBarraLeyenda = 10 * iIncreaseResolutionFactor;
                                // With the 180-pixel band the fractional term is 0, so the square
                                // starts 30 pixels below its slot's top.
                                int WIDTHBarraLeyenda = (int)(textWidth / 2 - (int)(textWidth / 2) + alturaBarraLeyenda) + coordenadasIY;
                                RectangleF rectangleBarraLeyenda = new RectangleF(coordenadasIX, WIDTHBarraLeyenda, alturaBarraLeyenda, alturaBarraLeyenda);
                                gr.FillRectangle(colorBrush, rectangleBarraLeyenda);
                            }
                            iElemento++;
                        }
                    }
                }

                return bm;
            }

            /// <summary>
            /// Label column multiplier for row descriptions: longest / 60 + 1, capped at 3.
            /// </summary>
            private static int GetFactorCorrectionTextWidth(List<string> listRowDescriptions)
            {
                int max = 3;
                int factor = GetFactorCorreccion(listRowDescriptions, textWidthPerLine);
                return factor < max ? factor : max;
            }

            /// <summary>
            /// An empty list gives 1, and a null description throws.
            /// </summary>
            private static int GetFactorCorreccion(List<string> listRowDescriptions, int chars)
            {
                int longest = 0;
                foreach (string lb in listRowDescriptions)
                {
                    longest = longest < lb.Length ? lb.Length : longest;
                }

                return (longest / chars) + 1;
            }

            /// <summary>
            /// Draws stacked rows of answer percentages per group without printing the percentages
            /// on the segments. It has a fixed 450-pixel label column and a legend that spans the
            /// whole width.
            /// </summary>
            private static Bitmap CreateGraphic_Bar100_SingleQuestion_Comparativo(List<string> listLeyenda, List<List<double>> llistaValorsSituacions, List<string> listRowDescriptions, string titolGrafic, int imageWidth, bool bTitle, bool bBorder)
            {
                int iIncreaseResolutionFactor = 3;
                int imageWidthRes = imageWidth * iIncreaseResolutionFactor;

                List<Color> colorList = new List<Color>();
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#c7d9f0"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#8fb5e3"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#558ed4"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#264569"));
                colorList.Add(System.Drawing.ColorTranslator.FromHtml("#17375c"));

                using Font drawFont = new Font(new FontFamily("Arial"), 6 * iIncreaseResolutionFactor, FontStyle.Regular);
                using Font titleDrawFont = new Font(new FontFamily("Arial"), 10 * iIncreaseResolutionFactor, FontStyle.Regular);
                using StringFormat spf = new StringFormat() { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Center };
                using StringFormat spfLeyenda = new StringFormat() { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Far };

                using Brush blackBrush = new SolidBrush(Color.FromArgb(255, 255, 255));
                using Brush BoldBrush = new SolidBrush(Color.FromArgb(0, 0, 0));
                using Brush brush = new SolidBrush(Color.FromArgb(189, 189, 189));

                // Rows are 60 pixels, with 30-pixel bars centred 15 pixels down. A 30-pixel top
                // gap is kept even without a title, and the gap becomes 90 with one.
                double interval = 10 * iIncreaseResolutionFactor;
                double height = 20 * iIncreaseResolutionFactor;
                double titleHeight = 10 * iIncreaseResolutionFactor;
                if (bTitle)
                {
                    titleHeight = 30 * iIncreaseResolutionFactor;
                }

                // listLeyenda[0] throws on an empty legend. A first legend text over 40 characters
                // gives a 240-pixel bottom band; otherwise the band is 120.
                double textWidth = ((listLeyenda[0].Length > 40) ? 80 : 40) * iIncreaseResolutionFactor;
                // topMargin (30) is the gap right of the plot and also the legend's left and right
                // inset.
                double topMargin = 10 * iIncreaseResolutionFactor;
                // Fixed 450-pixel column for the group names.
                double leftMargin = 150 * iIncreaseResolutionFactor;
                // Example without a title, with 3 rows and a short legend: 30 + 120 + 3 × 60 = 210
                // pixels high.
                int height2 = (int)(titleHeight + textWidth + listRowDescriptions.Count * height);

                // Bitmpa
                Bitmap bm = new Bitmap(imageWidthRes, height2, PixelFormat.Format32bppPArgb);
                using (Graphics gr = Graphics.FromImage(bm))
                {
                    using (Brush figureBrush = new SolidBrush(Color.FromArgb(231, 231, 231)))
                    {
                        if (bBorder)
                        {
                            gr.FillRectangle(brush, new Rectangle(0, 0, imageWidthRes, height2));
                            gr.FillRectangle(blackBrush, new Rectangle(iIncreaseResolutionFactor, iIncreaseResolutionFactor, imageWidthRes - 2 * iIncreaseResolutionFactor, height2 - 2 * iIncreaseResolutionFactor));
                        }
                        else
                        {
                            gr.FillRectangle(blackBrush, new Rectangle(0, 0, imageWidthRes, height2));
                        }



                        using Pen pen = new Pen((Color.FromArgb(189, 189, 189)));
                        for (float lines = 5F, x = 0F; x <= lines; x++)
                        {
                            // Gridlines run from 450 to the width minus 30; for an 1800-pixel
                            // image the ticks are 264 apart, from 450 to 1770. They stop at the
                            // top of the bottom band, and their labels sit in 30-pixel boxes right
                            // below.
                            int current = (int)leftMargin + (int)x * (imageWidthRes - (int)(leftMargin + topMargin)) / (int)lines;
                            int start = (int)titleHeight;
                            int end = current;
                            int finish = (int)(height2 - textWidth);
                            gr.DrawLine(pen, current, start, end, finish);
                            float coordenadasIX = (float)(current - (int)(current / 2));
                            float coordenadasIY = (float)(height2 - textWidth + 0);
                            float amplada = (float)(current);
                            float altura = 10 * iIncreaseResolutionFactor;
                            RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, amplada, altura);
                            gr.DrawString((((x / 5) * 100F)).ToString() + "%", drawFont, BoldBrush, rectangle, spf);
                        }
                        //PONER EL TITULO            

                        if (bTitle)
                        {
                            RectangleF rf = new RectangleF(0, 0, imageWidthRes, 40 * iIncreaseResolutionFactor);

                            gr.DrawString(titolGrafic, titleDrawFont, BoldBrush, rf, spf);
                        }

                        for (int i = 0; i < llistaValorsSituacions.Count; i++)
                        {

                            float coordenadasY = 0;
                            float coordenadasX = (float)titleHeight + (float)(((height2 - (titleHeight + textWidth)) / llistaValorsSituacions.Count)) * i;
                            float amplada = (float)leftMargin - 10 * iIncreaseResolutionFactor;
                            float altura = (float)(height2 - (titleHeight + textWidth)) / llistaValorsSituacions.Count;
                            RectangleF nombreRectangle = new RectangleF(coordenadasY, coordenadasX, amplada, altura);

                            if (listRowDescriptions != null && listRowDescriptions.Count > i)
                            {
                                gr.DrawString(listRowDescriptions.ElementAt(i), drawFont, BoldBrush, nombreRectangle, spfLeyenda);
                            }


                            float start = (float)leftMargin;
                            for (int j = 0; j < llistaValorsSituacions.ElementAt(i).Count; j++)
                            {
                                using Brush colorBrush = new SolidBrush(colorList.ElementAt(j % colorList.Count));

                                float coordenadasIX = start;
                                if (j > 0)
                                {
                                    // Segments are laid end to end, each as wide as its percentage
                                    // of the plot; no text is drawn on them.
                                    coordenadasIX = start += (float)(llistaValorsSituacions.ElementAt(i).ElementAt(j - 1) * (imageWidthRes - (topMargin + leftMargin)) / 100);
                                }
                                float coordenadasIY = (float)(titleHeight + ((height * i) + ((height - interval) / 2)));
                                float longitud = (float)(llistaValorsSituacions.ElementAt(i).ElementAt(j) * (imageWidthRes - (topMargin + leftMargin)) / 100);
                                float alturaBarra = (float)interval;
                                RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, longitud, alturaBarra);
                                gr.FillRectangle(colorBrush, rectangle);
                            }
                        }
                    }

                    // The legend starts at x = 30 rather than at the plot and spans the image
                    // width minus 30 on each side. Each slot is filled white before its square or
                    // text is drawn.
                    if (listLeyenda != null)
                    {
                        //PONER LA LEYENDA
                        int leyendaX = (int)topMargin;
                        int i = 0;
                        int iElemento = 0;

                        while (i < listLeyenda.Count)
                        {
                            using Brush colorBrush = new SolidBrush(colorList.ElementAt(i % colorList.Count));

                            bool bBarraOTexto = iElemento % 2 == 0;

                            int coordenadasIX;
                            int amplada;
                            // Legend slots start 30 pixels into the bottom band, just under the
                            // axis labels. They are 84 or 144 pixels tall, decided by the same
                            // 40-character test on the first legend text.
                            int coordenadasIY = height2 - (int)textWidth + 10 * iIncreaseResolutionFactor;
                            int altura = (listLeyenda[0].Length > 40 ? 48 : 28) * iIncreaseResolutionFactor;


                            if (bBarraOTexto)
                            {
                                coordenadasIX = leyendaX;
                                // With 5 entries on an 1800-pixel image, a square slot is
                                // (int)(1740 / 6 / 4) = 72 and a text slot is (int)(348 − 72.5) =
                                // 275.
                                amplada = (int)((imageWidthRes - (topMargin + topMargin)) / (listLeyenda.Count + 1) / 4);
                                leyendaX += amplada;
                            }
                            else
                            {
                                coordenadasIX = leyendaX;
                                amplada = (int)((imageWidthRes - (topMargin + topMargin)) / listLeyenda.Count - ((imageWidthRes - (topMargin + topMargin)) / (listLeyenda.Count + 1) / 4));
                                leyendaX += amplada;
                            }

                            RectangleF rectangle = new RectangleF(coordenadasIX, coordenadasIY, amplada, altura);

                            gr.FillRectangle(blackBrush, rectangle);

                            if (!bBarraOTexto)
                            {
                                gr.DrawString(listLeyenda.ElementAt(i), drawFont, BoldBrush, rectangle, spf);
                                
                                i++;

                            }
                            else
                            {
                                int alturaBarraLeyenda2 = 10 * iIncreaseResolutionFactor;
                                // textWidth is 120 or 240, both even, so the fractional term is 0
                                // and the square starts 30 pixels below its slot's top.
                                int WIDTHBarraLeyenda2 = (int)(textWidth / 2 - (int)(textWidth / 2) + alturaBarraLeyenda2) + coordenadasIY;
                                RectangleF rectangleBarraLeyenda = new RectangleF(coordenadasIX, WIDTHBarraLeyenda2, alturaBarraLeyenda2, alturaBarraLeyenda2);
                                gr.FillRectangle(colorBrush, rectangleBarraLeyenda);
                            }
                            iElemento++;
                        }
                    }
                }

                return bm;
            }
        }
    }
}
