using Welronia.Fpsico.Data;
using Welronia.Fpsico.ViewModels;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Welronia.Fpsico.Helpers
{
    /// <summary>
    /// This holds the report data types as nested classes, plus the fonts and PDF helpers used to
    /// build the reports.
    /// </summary>
    public class ReportClasses
    {
        #region Class: AnalysisUnit
        public class AnalysisUnit
        {
            public int QuestionId { get; set; }
            public int AnswerId { get; set; }
            public string QuestionText { get; set; }
            public string AnswerText { get; set; }
        }
        #endregion

        #region Class: SurveyQuestionInfo
        public class SurveyQuestionInfo
        {
            public int QuestionId { get; set; }
            public int AnswerId { get; set; }
        }
        #endregion

        #region Class: SurveyInfo
        /// <summary>
        /// SurveyInfo describes one survey. It holds its analysis-unit answer id and text, and one
        /// question/answer pair per report parameter.
        /// </summary>
        public class SurveyInfo
        {
            public int SurveyId { get; set; }
            public int AU { get; set; }
            public string AUText { get; set; }
            private List<SurveyQuestionInfo> _lsurveyQuestions;
            public List<SurveyQuestionInfo> SurveyQuestions
            {
                get { return _lsurveyQuestions; }
                set
                {
                    // Null is ignored, so SurveyQuestions is never null after construction.
                    if (value != null)
                        _lsurveyQuestions = value;
                }
            }
            public SurveyInfo()
            {
                _lsurveyQuestions = new List<SurveyQuestionInfo>();
            }
        }
        #endregion

        #region Class: FPSICOReport
        public class FPSICOReport
        {
            /// <summary>
            /// The body is empty, so the task completes at once unless a derived class overrides
            /// it.
            /// </summary>
            public virtual async Task Generate(Study study, string sFileName, int languageId, ObservableCollection<AdminGeneralReportParam> parameters, ReportInfoAgrupado rInfoAgrup, string sUaName = "", int selectedAnalysisUnitId = 0)
            {
            }
        }
        #endregion

        #region Class: ReportInfo
        public class ReportInfo
        {
            public virtual List<SurveyInfo> SurveyList { get; set; }
            /// <summary>
            /// The base returns an empty string; ReportInfoAgrupado and ReportInfoComparativo
            /// override it.
            /// </summary>
            public virtual string SurveyListToString()
            {
                return "";
            }

            public virtual List<int> SurveyListToListId()
            {
                return new List<int>();
            }

            public virtual void Load(Study study, ObservableCollection<AdminGeneralReportParam> parameters)
            {
                // Sólo para los derivados
            }

            public virtual void Generate(Study study, string path, int languageId, ObservableCollection<AdminGeneralReportParam> parameters, ReportInfo rInfo, string sUaName, int SelectedAnalysisUnitId)
            {
                // Sólo para derivados.
            }
        }
        #endregion

        #region Class: ReportInfoAgrupado
        /// <summary>
        /// This loads the study's completed surveys, filtered by the parameters, and reads the
        /// factor data through OleDbOperationsReports.
        /// </summary>
        public class ReportInfoAgrupado : ReportInfo
        {
            private List<int> _lSurveyIdList;
            public int StudyUncompleteSurveys { get; set; }
            public int StudyCompleteSurveys { get; set; }

            private List<SurveyInfo> _lSurveyList;
            public override List<SurveyInfo> SurveyList
            {
                get { return _lSurveyList; }
                set
                {
                    // Null is ignored, so SurveyList keeps the list created in the constructor.
                    if (value != null)
                        _lSurveyList = value;
                }
            }
            private List<ValoracionResumenEstudio> _ValoracionesFactorsList;
            private List<TrabajadoresFactorYRiesgo> _TrabajadoresPorFactorYRiesgoList;
            private List<StatisticData> _EstadisticasPorFactorList;
            private string _sSurveyListToString;

            private int iStudy;
            public int VariableQueries;

            public override string SurveyListToString()
            {
                return _sSurveyListToString;
            }

            public override List<int> SurveyListToListId()
            {
                return _lSurveyIdList;
            }

            public List<ValoracionResumenEstudio> ValoracionesFactorsList(short iFactor)
            {
                // Factor 0 returns the stored list itself, so changes made by the caller show up
                // in later calls. Any other factor returns a new filtered list.
                if (iFactor == 0)
                    return _ValoracionesFactorsList;
                else
                    return _ValoracionesFactorsList.Where(x => x.FactorId == iFactor).ToList();
            }

            public List<TrabajadoresFactorYRiesgo> TrabajadoresPorFactorYRiesgo(short iFactor, short ZoneId)
            {
                // LoadTrabajadoresPorFactorYRiesgo must run first; until then the list is null and
                // Where throws.
                return _TrabajadoresPorFactorYRiesgoList.Where(x => x.FactorId == iFactor && x.ZoneId == ZoneId).ToList();
            }

            public void LoadTrabajadoresPorFactorYRiesgo()
            {
                OleDbOperationsReports rels = new OleDbOperationsReports();
                // This uses the study id and the survey string set by Load, so Load must run
                // first.
                _TrabajadoresPorFactorYRiesgoList = rels.GetTrabajadoresPorRiesgo(iStudy, this.StudyCompleteSurveys, _lSurveyList.Count, this.SurveyListToString());
            }

            public List<StatisticData> EstadisticasPorFactor(short iFactor)
            {
                // LoadEstadisticasPorFactor must run first, for the same reason.
                return _EstadisticasPorFactorList.Where(x => x.FactorId == iFactor).ToList();
            }

            public void LoadEstadisticasPorFactor()
            {
                OleDbOperationsReports rels = new OleDbOperationsReports();
                _EstadisticasPorFactorList = rels.GetAgrupadoDatosPorFactor(iStudy, this.StudyCompleteSurveys, _lSurveyList.Count, this.SurveyListToString());
            }

            public override void Load(Study study, ObservableCollection<AdminGeneralReportParam> parameters)
            {
                iStudy = study.StudyId;
                // This takes the completed surveys of the whole study. The list is narrowed below,
                // while StudyCompleteSurveys keeps the unfiltered total.
                _lSurveyIdList = App.Current.DB.Surveys.Where(x => x.StudyId == iStudy && x.IsCompleted == true).Select(x => x.SurveyId).ToList();
                this.StudyUncompleteSurveys = App.Current.DB.Surveys.Where(x => x.StudyId == iStudy && x.IsCompleted == false).Select(x => x.SurveyId).Count();
                // This count ignores the parameters, so it can exceed SurveyList.Count; the later
                // queries receive both numbers.
                this.StudyCompleteSurveys = App.Current.DB.Surveys.Where(x => x.StudyId == iStudy && x.IsCompleted == true).Select(x => x.SurveyId).Count();
                // Deja en el listado sólo las que tienen valor en el listado que tienen la pregunta-valor
                foreach (AdminGeneralReportParam par in parameters)
                {
                    // An answer id of 0 leaves that question unfiltered. Each active parameter
                    // searches only the ids kept by the one before, so several filters combine as
                    // AND and keep only surveys matching every selected answer.
                    if (par.SelectedAnswerId != 0)
                    {
                        List<int> idlist = (from SA in App.Current.DB.SurveyAnswers
                                            where _lSurveyIdList.Contains(SA.SurveyId) && SA.QuestionId == par.QuestionId &&
                                              SA.AnswerId == par.SelectedAnswerId
                                            select SA.SurveyId).Distinct().ToList();
                        _lSurveyIdList.Clear();
                        _lSurveyIdList = idlist;
                    }
                }
                // Crea la lista de encuestas que atenderán la solicitud de informe
                foreach (int id in _lSurveyIdList)
                {
                    SurveyInfo s = new SurveyInfo()
                    {
                        SurveyId = id
                    };
                    // Every survey receives one entry per parameter, including those with answer
                    // id 0 that did not filter.
                    foreach (AdminGeneralReportParam par in parameters)
                    {
                        SurveyQuestionInfo q = new SurveyQuestionInfo()
                        {
                            QuestionId = par.QuestionId,
                            AnswerId = par.SelectedAnswerId
                        };
                        s.SurveyQuestions.Add(q);
                    }
                    // Load appends to SurveyList and to the id string, so calling it twice on one
                    // instance duplicates both.
                    _lSurveyList.Add(s);
                    _sSurveyListToString = string.Format("{0}, {1}", _sSurveyListToString, id);
                }
                // When no survey survives, VariableQueries stays 0 and the valuation list stays
                // the empty list from the constructor.
                if (!string.IsNullOrEmpty(_sSurveyListToString))
                {
                    // The first Format call runs with a null string, so the list starts with ", ".
                    // Dropping one character removes that comma but keeps the space. For example,
                    // ids 5 and 9 build ", 5, 9" and end as " 5, 9".
                    _sSurveyListToString = _sSurveyListToString.Substring(1, _sSurveyListToString.Length - 1);
                    VariableQueries = App.Current.DB.Questions.Where(x => x.StudyId == iStudy && x.IsVariable == true).Count();
                    OleDbOperationsReports rels = new OleDbOperationsReports();
                    _ValoracionesFactorsList = rels.GetValoracionResumenEstudio(iStudy, 0, this.StudyCompleteSurveys, this.SurveyList.Count, this.SurveyListToString());
                }
            }

            /// <summary>
            /// Only the survey and valuation lists start empty. The worker and statistics lists
            /// stay null until their Load methods run.
            /// </summary>
            public ReportInfoAgrupado()
            {
                _lSurveyList = new List<SurveyInfo>();
                _ValoracionesFactorsList = new List<ValoracionResumenEstudio>();
            }
        }
        #endregion

        #region Class: ReportInfoComparativo
        /// <summary>
        /// This is like ReportInfoAgrupado, but each survey is also tagged with its answer to the
        /// analysis-unit question.
        /// </summary>
        public class ReportInfoComparativo : ReportInfo
        {
            public int SelectedAnalysisUnitId;
            private int iStudy;
            private string _sSurveyListToString;
            public int VariableQueries;

            private List<int> _lSurveyIdList;
            public int StudyUncompleteSurveys { get; set; }
            public int StudyCompleteSurveys { get; set; }

            private List<SurveyInfo> _lSurveyList;
            public override List<SurveyInfo> SurveyList
            {
                get { return _lSurveyList; }
                set
                {
                    if (value != null)
                        _lSurveyList = value;
                }
            }
            private List<AnalysisUnit> _lAUList;
            public List<AnalysisUnit> AUList
            {
                get { return _lAUList; }
                set
                {
                    // Null is ignored, so AUList is never null after construction.
                    if (value != null)
                        _lAUList = value;
                }
            }
            private List<ComparativoResumen> _ComparativoResumenList;
            private List<PreguntasPorFactor> _PreguntasPorFactorList;

            public override string SurveyListToString()
            {
                return _sSurveyListToString;
            }

            public override List<int> SurveyListToListId()
            {
                return _lSurveyIdList;
            }

            public List<ComparativoResumen> ComparativoResumen()
            {
                // This returns null until LoadComparativoResumen has run.
                return _ComparativoResumenList;
            }

            public void LoadComparativoResumen()
            {
                //Carga datos de ComparativoResumen.
                OleDbOperationsReports rels = new OleDbOperationsReports();
                // This depends on Load having filled SurveyList, AUList and the survey string.
                _ComparativoResumenList = rels.GetComparativoResumen(iStudy, StudyCompleteSurveys, SurveyList.Count, SurveyListToString(), SurveyList, AUList);
            }

            public List<PreguntasPorFactor> PreguntasPorFactor()
            {
                // This returns null until LoadPreguntasPorFactor has run.
                return _PreguntasPorFactorList;
            }

            public void LoadPreguntasPorFactor(ObservableCollection<AdminGeneralReportParam> parameters)
            {
                //Carga datos de los listados
                OleDbOperationsReports rels = new OleDbOperationsReports();
                _PreguntasPorFactorList = rels.GetComparativo_DatosPreguntasPorFactor(iStudy, AUList, parameters);
            }

            public override void Load(Study study, ObservableCollection<AdminGeneralReportParam> parameters)
            {
                iStudy = study.StudyId;
                // primero carga todas las encuestas, por si acaso no se selecciona unidad de análisis en e filtro.
                _lSurveyIdList = App.Current.DB.Surveys.Where(x => x.StudyId == iStudy && x.IsCompleted == true).Select(x => x.SurveyId).ToList();
                this.StudyUncompleteSurveys = App.Current.DB.Surveys.Where(x => x.StudyId == iStudy && x.IsCompleted == false).Select(x => x.SurveyId).Count();
                this.StudyCompleteSurveys = App.Current.DB.Surveys.Where(x => x.StudyId == iStudy && x.IsCompleted == true).Select(x => x.SurveyId).Count();
                // Antes de cualquier otra cosa, deja en el listado sólo las que tienen valor en el listado que tienen la pregunta-valor
                foreach (AdminGeneralReportParam par in parameters)
                {
                    // This uses the same rule as the grouped report: answer id 0 means no filter,
                    // and each filter narrows the ids left by the previous one.
                    if (par.SelectedAnswerId != 0)
                    {
                        List<int> idlist = (from SA in App.Current.DB.SurveyAnswers
                                            where _lSurveyIdList.Contains(SA.SurveyId) && SA.QuestionId == par.QuestionId &&
                                              SA.AnswerId == par.SelectedAnswerId
                                            select SA.SurveyId).Distinct().ToList();
                        _lSurveyIdList.Clear();
                        _lSurveyIdList = idlist;
                    }
                }
                // Si no hay un repositorio de encuestas a partir de los filtros de pregunta/respuesta, no continúa
                if (_lSurveyIdList.Count == 0)
                    return;
                //Puesto que ya se tiene el listado de encuestas por el filtrado de preguntas,
                //el listado de posibles AU es el correspondiente al campo AnalysisUnit,
                //no al que viene en el parámetro de la función.
                //
                //Hay que trabajar con un único AnalysisUnit
                //Y necesariamente tiene que seleccionarse una
                //Dicha AnalysisUnit tiene que determinarse como SelectedAnalysisUnitId
                List<Answer> alist = App.Current.DB.Answers.Where(x => x.QuestionId == SelectedAnalysisUnitId).ToList();
                // SelectedAnalysisUnitId is used as a question id and must be set before Load; its
                // answers become the AUList entries. Texts are read for language 1 only, and
                // SingleOrDefault throws if more than one literal matches.
                string questionText = App.Current.DB.Literals.Where(x => x.QuestionId == SelectedAnalysisUnitId && x.LanguageId == 1).Select(x => x.LiteralText).SingleOrDefault();
                foreach (Answer a in alist)
                {
                    AnalysisUnit au = new AnalysisUnit()
                    {
                        QuestionId = SelectedAnalysisUnitId,
                        AnswerId = a.AnswerId,
                        QuestionText = questionText,
                        AnswerText = App.Current.DB.Literals.Where(x => x.AnswerId == a.AnswerId && x.LanguageId == 1).Select(x => x.LiteralText).SingleOrDefault()
                    };
                    // AUList grows on every call, so a second Load on the same instance repeats
                    // the entries.
                    AUList.Add(au);
                }
                //Determina los códigos de las encuestas que le corresponden a cada AU, puesto que éste constará del código de la encuesta y su AU individualizada correspondiente.
                //Para no pasar por encima de las restricciones de SQL, le dividimos en pedazos de 10.000 casos
                int iSlices = _lSurveyIdList.Count / 10000;
                IEnumerable<SurveyAnswer> iSurveyAU = new List<SurveyAnswer>();
                for (int i = 0; i <= iSlices; i++)
                {
                    // The length is clipped to what is left, so the last slice never reads past
                    // the list. With exactly 20,000 ids the third pass asks for GetRange(20000,
                    // 0), an empty slice that matches nothing.
                    List<int> sublist = _lSurveyIdList.GetRange(i * 10000, (((i + 1) * 10000) > _lSurveyIdList.Count ? _lSurveyIdList.Count - i * 10000 : 10000));
                    // ToList runs each slice's query at once, so every database call carries at
                    // most 10,000 ids in its Contains list.
                    iSurveyAU = iSurveyAU.Concat<SurveyAnswer>(App.Current.DB.SurveyAnswers.Where(x => x.QuestionId == SelectedAnalysisUnitId && sublist.Contains(x.SurveyId)).ToList<SurveyAnswer>());
                }
                foreach (int sId in _lSurveyIdList)
                {
                    SurveyInfo si = new SurveyInfo()
                    {
                        SurveyId = sId,
                        AU = iSurveyAU.Where(x => x.SurveyId == sId).Select(x => x.AnswerId).SingleOrDefault()
                    };
                    // AUText stays null when AU matches no answer in AUList, including the 0 case
                    // above.
                    si.AUText = this.AUList.Where(x => x.AnswerId == si.AU).Select(x => x.AnswerText).SingleOrDefault();
                    foreach (AdminGeneralReportParam par in parameters)
                    {
                        SurveyQuestionInfo q = new SurveyQuestionInfo()
                        {
                            QuestionId = par.QuestionId,
                            AnswerId = par.SelectedAnswerId
                        };
                        si.SurveyQuestions.Add(q);
                    }
                    _lSurveyList.Add(si);
                    _sSurveyListToString = string.Format("{0}, {1}", _sSurveyListToString, sId);
                }
                if (!string.IsNullOrEmpty(_sSurveyListToString))
                    _sSurveyListToString = _sSurveyListToString.Substring(1, _sSurveyListToString.Length - 1);
                VariableQueries = App.Current.DB.Questions.Where(x => x.StudyId == iStudy && x.IsVariable == true).Count();
            }

            public ReportInfoComparativo()
            {
                _lSurveyList = new List<SurveyInfo>();
                _lAUList = new List<AnalysisUnit>();
            }
        }
        #endregion

        #region Class: ReportClasses
        /// <summary>
        /// Retorna el objeto BaseFont.
        /// </summary>
        /// <returns>Retorna el objeto BaseFont.</returns>
        /// <seealso cref="IText"/>
        public BaseFont BaseFont
        {
            get;
            set;
        }

        /// <summary>
        /// Retorna el objeto Font para texto normal.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontNormal
        {
            get;
            set;
        }

        /// <summary>
        /// Retorna el objeto Font subrayado.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontUnderline
        {
            get;
            set;
        }

        /// <summary>
        /// Retorna el objeto Font negrita.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontBold
        {
            get;
            set;
        }

        /// <summary>
        /// Retorna el objeto Font pequeño.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontSmall
        {
            get;
            set;
        }

        /// <summary>
        /// Retorna el objeto Font muy pequeño.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontXSmall
        {
            get;
            set;
        }

        /// <summary>
        /// Retorna el objeto Font grande.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontBig
        {
            get;
            set;
        }

        /// <summary>
        /// Retorna el objeto Font grande negrita.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontBigBold
        {
            get;
            set;
        }

        /// <summary>
        /// Retorna el objeto Font muy pequeño.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontXtraSmall
        {
            get;
            set;
        }
    
        /// <summary>
        /// Retorna el objeto Font texto manuscrito.
        /// </summary>
        /// <returns>Retorna el objeto Font.</returns>
        /// <seealso cref="IText"/>
        public Font FontCursive
        {
            get;
            set;
        }

        /// <summary>
        /// Une y encripta un documento PDF.
        /// </summary>
        /// <param name="pdf1">Fichero de entrada, inicio del pdf.</param>
        /// <param name="pdf2">Fichero de entrada, final del pdf.</param>
        /// <param name="path">Ruta el documento de salida.</param>
        /// <param name="sTitle">Título del documento.</param>
        /// <returns>la ruta del documento de destino indicado como parámetro.</returns>
        /// <seealso cref="ReportClasses.EncryptPdf"/>
        public string MergeAndEncrypt(string pdf1, string pdf2, string path, string sTitle)
        {
            // GetTempFileName already creates an empty file, and FileMode.Create overwrites it.
            string temp = Path.GetTempFileName();
            Document document = new Document();
            using FileStream tempStream = new FileStream(temp, FileMode.Create);
            PdfCopy pdfcpy = new PdfCopy(document, tempStream);
            document.Open();
            PdfReader p1 = new PdfReader(pdf1);
            // iText page numbers start at 1, so the loop runs to NumberOfPages inclusive.
            for (int j = 1; j <= p1.NumberOfPages; j++)
            {
                pdfcpy.AddPage(pdfcpy.GetImportedPage(p1, j));
            }
            PdfReader p2 = new PdfReader(pdf2);
            for (int j = 1; j <= p2.NumberOfPages; j++)
            {
                pdfcpy.AddPage(pdfcpy.GetImportedPage(p2, j));
            }
            // Closing the document finishes the merged file, which must happen before it is read
            // again below.
            document.Close();
            //encripta
            string tempfile = Path.GetTempFileName();
            // In the second pass the merged file is reopened to stamp metadata into another temp
            // file, which EncryptPdf then reads.
            PdfReader reader = new PdfReader(temp);
            using (FileStream fs = new FileStream(tempfile, FileMode.Create, FileAccess.ReadWrite))
            {
                PdfStamper stamper = new PdfStamper(reader, fs);

                // control de metadatos
                var metaTagInfo = reader.Info;
                metaTagInfo["Title"] = sTitle;
                metaTagInfo["Author"] = "Example Safety Institute";
                string copyright = "Ⓒ Example Safety Institute";
                // With an empty license, WebStatement is written empty.
                string license = "";

                // Creating the XMP content:
                MemoryStream os = new MemoryStream();
                iTextSharp.text.xml.xmp.XmpWriter xmp = new iTextSharp.text.xml.xmp.XmpWriter(os);

                xmp.AddRdfDescription("xmlns:dc=\"http://purl.org/dc/elements/1.1/\"",
                        string.Format("<dc:rights><rdf:Alt><rdf:li xml:lang=\"x-default\">{0}</rdf:li></rdf:Alt></dc:rights>",
                        copyright));
                xmp.AddRdfDescription("xmlns:xmpRights=\"http://ns.adobe.com/xap/1.0/rights/\"",
                    string.Format("<xmpRights:Marked>True</xmpRights:Marked><xmpRights:WebStatement>{0}</xmpRights:WebStatement>",
                        license));
                xmp.Close();

                // reader.Info was edited above; assigning it as MoreInfo writes Title and Author
                // into the stamped file.
                stamper.MoreInfo = metaTagInfo;
                stamper.XmpMetadata = os.ToArray();
                // The stamper must close before EncryptPdf opens tempfile, so that the file is
                // complete.
                stamper.Close();
                fs.Close();
            }
            string tempresult = EncryptPdf(tempfile, path);
            //limpieza ficheros temporales
            try
            {
                File.Delete(temp);
                File.Delete(tempfile);
            }
            catch (Exception ex1)
            {
                // A failed delete of a temp file is only logged, so the result already written is
                // still returned.
                App.LogCurrentException(ex1);
            }
            return tempresult;
        }

        /// <summary>
        /// 0x80070020 exceeds int.MaxValue, so unchecked turns it into the negative int that
        /// IOException.HResult carries for this case.
        /// </summary>
        private const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);

        /// <summary>
        /// Encripta un documento PDF 
        /// </summary>
        /// <param name="sPdfSource">Ruta del fichero origen.</param>
        /// <param name="sPdfNew">Ruta del fichero destino.</param>
        /// <returns>la ruta del documento de destino indicado como parámetro.</returns>
        /// <seealso cref="PdfWriter"/>  
        /// <seealso cref="Document"/> 
        public string EncryptPdf(String sPdfSource, string sPdfNew)
        {
            int i = 0;
            string p = sPdfNew;
            bool bPdf = false;
            PdfReader reader = new PdfReader(sPdfSource);

            // The loop runs until a write succeeds. Only sharing violations are retried; any other
            // exception leaves the method.
            while (bPdf == false)
            {
                try
                {
                    // sPdfNew has no extension, so ".pdf" is appended here and again on return.
                    using (FileStream fs = new FileStream(sPdfNew + ".pdf", FileMode.Create, FileAccess.ReadWrite))
                    {
                        // This passes a null user password and the owner-password bytes, and the
                        // permissions grant printing only.
                        PdfEncryptor.Encrypt(reader, fs, null, Encoding.UTF8.GetBytes("PDF_OWNER_PASSWORD_PLACEHOLDER"), PdfWriter.ALLOW_PRINTING, true);
                        bPdf = true;
                        fs.Close();
                    }
                }
                catch (IOException ex) when (ex.HResult == ERROR_SHARING_VIOLATION)
                {
                    // El fichero está abierto en otro programa: se prueba con otro nombre.
                    App.LogCurrentException(ex);
                    // Retry names go "Report (0)", "Report (1)" and so on. They are always built
                    // from the original name p, never from the previous retry.
                    sPdfNew = p + " (" + i + ")";
                    i++;
                }
            }
            reader.Close();
            // This returns the name actually written, which may carry a retry suffix.
            return sPdfNew + ".pdf";
        }

        /// <summary>
        /// Añade un párrafo (texto).
        /// </summary>
        /// <param name="text">Texto a añadir.</param>
        /// <param name="font">Fuente del texto a añadir.</param>
        /// <returns>Retorna un objeto PdfPCell.</returns>
        /// <seealso cref="Document"/> 
        /// <seealso cref="PdfPCell"/> 
        /// <seealso cref="PdfCell"/> 
        public PdfPCell AddParagraph(Document doc, string text, Font font)
        {
            //Crea la celda y le pone el texto
            string s = text.Replace(Environment.NewLine, string.Empty).Replace("  ", string.Empty);
            // The text is stripped of every line break and every pair of spaces: "a  b" becomes
            // "ab" and "a   b" becomes "a b". A null text throws.
            PdfPCell cell = new PdfPCell();
            // 18 is the leading between lines.
            Paragraph par = new Paragraph(18f, s, font);
            cell.Border = PdfPCell.NO_BORDER;
            cell.ExtraParagraphSpace = 50f;
            cell.AddElement(par);
            return cell;
        }          

        /// <summary>
        /// Añade una imagen.
        /// </summary>
        /// <param name="bmp">Datos de la imagen.</param>
        /// <returns>Retorna un objeto PdfPCell.</returns>
        /// <seealso cref="PdfCell"/> 
        /// <seealso cref="iTextSharp.text.Image"/> 
        /// <seealso cref="System.Drawing.Size"/> 
        public PdfPCell AddImage(System.Drawing.Bitmap bmp)
        {
            //Crea la celda y le pone la imagen
            var png = new MemoryStream();
            bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(png.ToArray());
            // The image is scaled to a third of its pixel size, so a 600×300 bitmap is placed at
            // 200×100.
            img.ScaleAbsoluteWidth((float)decimal.Divide(bmp.Width, 3));
            img.ScaleAbsoluteHeight((float)decimal.Divide(bmp.Height, 3));
            PdfPCell cell = new PdfPCell(img) { BorderWidth = 0, HorizontalAlignment = Element.ALIGN_LEFT };
            return cell;
        }

        /// <summary>
        /// Añade una celda a un documento iTextSharp.text.
        /// </summary>
        /// <param name="tableX4">PdfPtable objeto sobre el que se va añadir la celda.</param>
        /// <param name="text">Texto a añadir.</param>
        /// <seealso cref="Phrase"/> 
        /// <seealso cref="PdfCell"/> 
        /// <seealso cref="PdfPTable" />
        public void SetCell(ref PdfPTable tableX4, string text)
        {
            // This uses FontNormal, so that property must be assigned before calling.
            PdfPCell cell = new PdfPCell(new Phrase(text, FontNormal)) { Border = PdfPCell.BOX, BorderColor = iTextSharp.text.BaseColor.Black, Padding = 4, HorizontalAlignment = Element.ALIGN_CENTER };
            tableX4.AddCell(cell);
        }

        /// <summary>
        /// Añade una celda a un documento iTextSharp.text.
        /// </summary>
        /// <param name="table">PdfPtable objeto sobre el que se va añadir la celda.</param>
        /// <param name="text">Texto a añadir.</param>
        /// <param name="borderWidth">Grosor del borde.</param>
        /// <param name="padding">Anchura del padding.</param>
        /// <param name="font">Objeto font.</param>
        /// <param name="colSpan">Número de columnas a tomar.</param>
        /// <param name="alignment">Alineación.</param>
        /// <seealso cref="Phrase"/> 
        /// <seealso cref="PdfCell"/> 
        /// <seealso cref="PdfPTable" />
        public void SetCell(ref PdfPTable table, string text, int borderWidth, int padding, Font font, int colSpan = 1, int alignment = Element.ALIGN_CENTER)
        {
            PdfPCell cell = new PdfPCell(new Phrase(text, font)) { BorderWidth = borderWidth, BorderColor = iTextSharp.text.BaseColor.Black, Padding = padding, Colspan = colSpan, HorizontalAlignment = alignment };
            table.AddCell(cell);
        }

        /// <summary>
        /// Retorna un objeto Image.
        /// </summary>
        /// <param name="uriString">Dirección de la imagen.</param>
        /// <returns>Retorna un objeto iTextSharp.text.Image.</returns>
        /// <seealso cref="System.Drawing.Image"/> 
        /// <seealso cref="iTextSharp.text.Image" />
        public iTextSharp.text.Image GetImage(string uriString)
        {
            // The image makes a round trip: the WPF bitmap is encoded as BMP, loaded as a
            // System.Drawing.Bitmap, then saved as BMP bytes for iText.
            BitmapImage bi = new BitmapImage(new Uri(uriString));
            using (MemoryStream m = new MemoryStream())
            {
                //Guarda el wpf.bitmap en un objeto memory
                var encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bi));
                encoder.Save(m);
                //Crea un objeto bitmap y lo transforma en un iTextSharp.text.Image
                using System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(m);
                using (MemoryStream memory = new MemoryStream())
                {
                    bmp.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                    // ToArray copies the bytes before the streams are disposed, so returning from
                    // inside the using blocks is fine.
                    return iTextSharp.text.Image.GetInstance(memory.ToArray());
                }
            }

        }
        #endregion     
    }
}
