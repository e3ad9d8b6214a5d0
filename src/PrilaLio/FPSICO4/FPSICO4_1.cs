using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Media.Imaging;
using Welronia.Fpsico.Data;
using WPFSetup.Util;

namespace Welronia.Fpsico.Helpers
{
    public class StudyToPdf
    {
        #region ctor

        public StudyToPdf()
        {
            BaseFont = iTextSharp.text.pdf.BaseFont.CreateFont(
                iTextSharp.text.pdf.BaseFont.HELVETICA,
                iTextSharp.text.pdf.BaseFont.CP1252,
                false);

            FontNormal = new iTextSharp.text.Font(
                BaseFont,
                12,
                iTextSharp.text.Font.NORMAL,
                iTextSharp.text.BaseColor.Black);

            FontBold = new iTextSharp.text.Font(
                BaseFont,
                12,
                iTextSharp.text.Font.BOLD,
                iTextSharp.text.BaseColor.Black);

            FontSmall = new iTextSharp.text.Font(
                BaseFont,
                10,
                iTextSharp.text.Font.NORMAL,
                iTextSharp.text.BaseColor.Black);
        }

        #endregion

        #region Fields and Properties

        /// <summary>
        /// Información de página.
        /// </summary>
        /// <remarks>
        /// Todas las unidades están en puntos. Por defecto se toman las propiedades del A4.
        /// El punto 0,0 corresponde al margen inferior izquierdo, como si todos los márgenes fueran de 0puntos.
        /// </remarks>
        public const float ContentMarginTop = 80;
        public const float ContentMarginBottom = 50;
        public const float ContentMarginLeft = 50;
        public const float ContentMarginRight = 50;
        public const float ContentSpacing = 20;

        public Language Language { get; set; }
        public System.Windows.ResourceDictionary ResourceDictionary { get; set; }

        public iTextSharp.text.pdf.BaseFont BaseFont { get; }
        public iTextSharp.text.Font FontNormal { get; }
        public iTextSharp.text.Font FontBold { get; }
        public iTextSharp.text.Font FontSmall { get; }

        #endregion

        #region Methods

        public bool Generate(int studyId, string path, int languageId)
        {
            this.Language = App.Current.DB.Languages.First(x => x.LanguageId == languageId);
            this.ResourceDictionary = new System.Windows.ResourceDictionary();

            this.ResourceDictionary.Source = App.GetLanguageUri(this.Language.Code);

            string tempPdfPath = Path.GetTempFileName();

            try
            {
                using (FileStream f = new FileStream(tempPdfPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    iTextSharp.text.Document doc = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(iTextSharp.text.PageSize.A4));

                    iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, f);
                    writer.PageEvent = new PageEvents(this);
                    doc.Open();

                    GenerateFrontPage(doc, writer);

                    var variableQuestions = App.Current.DB.Questions
                        .Where(x => x.StudyId == studyId && x.IsVariable)
                        .OrderBy(x => x.Order);

                    var currentY = doc.PageSize.Height - StudyToPdf.ContentMarginTop;

                    foreach (var question in variableQuestions)
                    {
                        GenerateQuestion(doc, writer, question, ref currentY);
                    }

                    var fixedQuestions = App.Current.DB.Questions
                        .Where(x => x.StudyId == studyId && !x.IsVariable)
                        .OrderBy(x => x.Order);

                    currentY = doc.PageSize.Height - StudyToPdf.ContentMarginTop;
                    doc.NewPage();
                    foreach (var question in fixedQuestions)
                    {
                        GenerateQuestion(doc, writer, question, ref currentY);
                    }

                    doc.Close();
                }

                string tempEncryptPath = System.IO.Path.GetTempFileName();
                var reader = new iTextSharp.text.pdf.PdfReader(tempPdfPath);

                using (FileStream f = new FileStream(tempEncryptPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    var stamper = new iTextSharp.text.pdf.PdfStamper(reader, f);

                    var info = reader.Info;
                    info["Title"] = "Encuesta";
                    info["Author"] = "Organismo Ejemplo";
                    stamper.MoreInfo = info;

                    stamper.Close();
                    f.Close();
                }

                var utils = new ReportClasses();
                utils.EncryptPdf(tempEncryptPath, Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path));

                //* Borrado de los archivos temporales /////
                try
                {
                    System.IO.File.Delete(tempPdfPath);
                    System.IO.File.Delete(tempEncryptPath);
                }
                catch (Exception ex)
                {
                    App.LogCurrentException(ex);
                }
                return true;
            }
            catch (Exception ex)
            {
                App.LogCurrentException(ex);
                MessageBoxHelper.PrepToCenterMessageBoxOnForm(App.Current.MainWindow);

                if (ex is UnauthorizedAccessException || ex is System.IO.IOException || ex is System.Data.Entity.Core.EntityException || ex is System.Data.DataException)
                {
                    System.Windows.MessageBox.Show((string)System.Windows.Application.Current.FindResource("GeneratePDFError2"), (string)System.Windows.Application.Current.FindResource("MBoxTitleGeneratePDF"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                else
                {
                    System.Windows.MessageBox.Show((string)System.Windows.Application.Current.FindResource("GeneratePDFError"), (string)System.Windows.Application.Current.FindResource("MBoxTitleGeneratePDF"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                return false;
            }
        }

        private void GenerateFrontPage(iTextSharp.text.Document doc, iTextSharp.text.pdf.PdfWriter writer)
        {
            string welcomeText1 = (string)ResourceDictionary["WelcomeText1"];
            string welcomeText2 = (string)ResourceDictionary["WelcomeText2"];
            string welcomeText3 = (string)ResourceDictionary["WelcomeText3"];
            string welcomeText4 = (string)ResourceDictionary["WelcomeText4"];
            string welcomeTextBold = (string)ResourceDictionary["WelcomeTextBold"];

            var table = new iTextSharp.text.pdf.PdfPTable(1);
            table.TotalWidth = (doc.PageSize.Width - ContentMarginRight - ContentMarginLeft) * .8f;

            iTextSharp.text.pdf.PdfPCell content = new iTextSharp.text.pdf.PdfPCell() { Padding = 10 };

            content.AddElement(new iTextSharp.text.Paragraph(welcomeText1, FontNormal));
            content.AddElement(new iTextSharp.text.Paragraph(welcomeText2, FontNormal));
            content.AddElement(new iTextSharp.text.Paragraph(welcomeText3, FontNormal));
            content.AddElement(new iTextSharp.text.Paragraph(welcomeText4, FontBold));
            content.AddElement(new iTextSharp.text.Paragraph(welcomeTextBold, FontBold));

            table.AddCell(content);

            float x = (doc.PageSize.Width - table.TotalWidth) / 2;
            float y = (doc.PageSize.Height - table.TotalHeight) / 2 + table.TotalHeight;

            table.WriteSelectedRows(0, -1, x, y, writer.DirectContent);
            doc.NewPage();
        }

        private void GenerateQuestion(iTextSharp.text.Document doc, iTextSharp.text.pdf.PdfWriter writer, Question question, ref float currentY)
        {
            iTextSharp.text.pdf.PdfPTable questionTable = new iTextSharp.text.pdf.PdfPTable(4);
            var questionColumnWidth = doc.PageSize.Width - 2 * (ContentMarginLeft + ContentMarginRight) - ContentSpacing;
            float[] widths = { ContentMarginLeft, questionColumnWidth, ContentSpacing, ContentMarginRight };
            questionTable.SetWidths(widths);
            questionTable.TotalWidth = doc.PageSize.Width - ContentMarginRight - ContentMarginLeft;

            iTextSharp.text.pdf.PdfPCell questionCodeCell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(question.Code + ".", FontBold))
            {
                BorderWidth = 0,
                HorizontalAlignment = 2,
            };

            questionTable.AddCell(questionCodeCell);

            iTextSharp.text.pdf.PdfPCell questionTextCell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(question.Literals.FirstOrDefault(x => x.LanguageId == Language.LanguageId)?.LiteralText, FontBold))
            {
                BorderWidth = 0,
                Colspan = 3,
            };

            questionTable.AddCell(questionTextCell);

            int answerCount = 1;

            foreach (var answer in question.Answers.OrderBy(x => x.AnswerTemplateId))
            {
                iTextSharp.text.pdf.PdfPCell emptyAnswerCell = new iTextSharp.text.pdf.PdfPCell()
                {
                    BorderWidth = 0,
                };

                questionTable.AddCell(emptyAnswerCell);

                iTextSharp.text.pdf.PdfPCell answerTextCell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(answer.Literals.FirstOrDefault(x => x.LanguageId == Language.LanguageId)?.LiteralText, FontSmall))
                {
                    BorderWidth = 0,
                };

                questionTable.AddCell(answerTextCell);

                iTextSharp.text.pdf.PdfPCell emptyAnswerValuesCell = new iTextSharp.text.pdf.PdfPCell();
                questionTable.AddCell(emptyAnswerValuesCell);

                iTextSharp.text.pdf.PdfPCell answerValuesCell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(answerCount.ToString(), FontSmall))
                {
                    BorderWidth = 0
                };

                questionTable.AddCell(answerValuesCell);

                answerCount++;
            }

            if (currentY - questionTable.TotalHeight <= StudyToPdf.ContentMarginBottom + 0)
            {
                doc.NewPage();
                currentY = doc.PageSize.Height - StudyToPdf.ContentMarginTop;
            }

            float x = StudyToPdf.ContentMarginLeft;
            float y = currentY;

            questionTable.WriteSelectedRows(0, -1, x, y, writer.DirectContent);
            currentY = currentY - (questionTable.TotalHeight + ContentSpacing);
        }

        #region Image

        public static iTextSharp.text.Image GetImage(string uriString)
        {
            System.Windows.Media.Imaging.BitmapImage b = new System.Windows.Media.Imaging.BitmapImage(new Uri(uriString));
            System.Windows.Media.Imaging.BmpBitmapEncoder encoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(b));

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // Encode the image
                encoder.Save(ms);

                System.Drawing.Bitmap image = new System.Drawing.Bitmap(ms);

                using (System.IO.MemoryStream ms2 = new MemoryStream())
                {
                    image.Save(ms2, System.Drawing.Imaging.ImageFormat.Bmp);
                    return iTextSharp.text.Image.GetInstance(ms2.ToArray());
                }
            }
        }

        #endregion

        #endregion
    }

    public class PageEvents : iTextSharp.text.pdf.PdfPageEventHelper
    {
        private StudyToPdf _parent;

        private iTextSharp.text.pdf.PdfContentByte _cb;

        private iTextSharp.text.Image _logo;
        private iTextSharp.text.pdf.PdfTemplate _footerTemplate;

        #region ctor

        public PageEvents(StudyToPdf parent)
        {
            this._parent = parent;

            string uriString = string.Format(@"pack://application:,,,/{0};component/{1}", Assembly.GetExecutingAssembly().GetName().Name, @"Images/Logo_SELNELIX.png");
            _logo = StudyToPdf.GetImage(uriString);
        }

        #endregion

        public override void OnOpenDocument(iTextSharp.text.pdf.PdfWriter writer, iTextSharp.text.Document document)
        {
            try
            {
                this._cb = writer.DirectContent;
                this._footerTemplate = _cb.CreateTemplate(StudyToPdf.ContentMarginLeft, StudyToPdf.ContentMarginBottom);
            }
            catch (iTextSharp.text.DocumentException de)
            {
                App.LogCurrentException(de);
            }
            catch (System.IO.IOException ioe)
            {
                App.LogCurrentException(ioe);
            }
        }

        public override void OnEndPage(iTextSharp.text.pdf.PdfWriter writer, iTextSharp.text.Document document)
        {
            base.OnEndPage(writer, document);

            #region Cabecera

            iTextSharp.text.pdf.PdfPTable table = new iTextSharp.text.pdf.PdfPTable(2);
            table.TotalWidth = document.PageSize.Width - StudyToPdf.ContentMarginRight - StudyToPdf.ContentMarginLeft;

            iTextSharp.text.pdf.PdfPCell logoCell = new iTextSharp.text.pdf.PdfPCell();
            logoCell.HorizontalAlignment = 0;
            logoCell.BorderWidth = 0;
            logoCell.AddElement(this._logo);
            table.AddCell(logoCell);

            iTextSharp.text.pdf.PdfPCell headerCell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Paragraph((string)this._parent.ResourceDictionary["PrintedSurveyTitle"], this._parent.FontBold));
            headerCell.HorizontalAlignment = 2;
            headerCell.VerticalAlignment = 5;
            headerCell.BorderWidth = 0;
            table.AddCell(headerCell);

            #endregion

            #region Paginación

            string text = string.Format((string)_parent.ResourceDictionary["PrintedSurveyPaging"], writer.PageNumber);
            float textSize = this._parent.BaseFont.GetWidthPoint(text, 10);

            _cb.BeginText();
            _cb.SetFontAndSize(this._parent.BaseFont, 10);
            _cb.SetTextMatrix(document.PageSize.GetRight(StudyToPdf.ContentMarginRight + textSize + StudyToPdf.ContentMarginLeft), document.PageSize.GetBottom(30));
            _cb.ShowText(text);
            _cb.EndText();
            _cb.AddTemplate(_footerTemplate, document.PageSize.GetRight(StudyToPdf.ContentMarginRight + StudyToPdf.ContentMarginLeft), document.PageSize.GetBottom(30));

            #endregion

            #region Tabla Cabecera

            float positionLeft = document.PageSize.GetLeft(StudyToPdf.ContentMarginLeft);
            float positionTop = document.PageSize.GetTop(StudyToPdf.ContentMarginTop - table.TotalHeight - 10);

            table.WriteSelectedRows(0, -1, positionLeft, positionTop, _cb);

            #endregion

            #region Líneas separadoras

            _cb.MoveTo(document.PageSize.GetLeft(StudyToPdf.ContentMarginLeft), document.PageSize.GetTop(StudyToPdf.ContentMarginTop - 5));
            _cb.LineTo(document.PageSize.GetRight(StudyToPdf.ContentMarginRight), document.PageSize.GetTop(StudyToPdf.ContentMarginTop - 5));
            _cb.Stroke();

            _cb.MoveTo(document.PageSize.GetLeft(StudyToPdf.ContentMarginLeft), document.PageSize.GetBottom(StudyToPdf.ContentMarginBottom - 5));
            _cb.LineTo(document.PageSize.GetRight(StudyToPdf.ContentMarginRight), document.PageSize.GetBottom(StudyToPdf.ContentMarginBottom - 5));
            _cb.Stroke();

            #endregion
        }

        public override void OnCloseDocument(iTextSharp.text.pdf.PdfWriter writer, iTextSharp.text.Document document)
        {
            base.OnCloseDocument(writer, document);

            this._footerTemplate.BeginText();
            this._footerTemplate.SetFontAndSize(this._parent.BaseFont, 10);
            this._footerTemplate.SetTextMatrix(0, 0);
            this._footerTemplate.ShowText((writer.PageNumber - 1).ToString()); //Al principio escribimos en la plantilla y luego será colocada al final
            this._footerTemplate.EndText();
        }
    }

    public static class TempIds
    {
        private static int _lastId = 0;
        public static int GetId()
        {
            return --_lastId;
        }

        private static string _codeId = "A";

        public static string GetNextCodeId(string _codeIdParam = "")
        {
            int addNewCol = 0;
            var _newCodeId = String.IsNullOrEmpty(_codeIdParam) ? _codeId.ToCharArray() : _codeIdParam.ToCharArray();
            for (int i = _newCodeId.Length - 1; i >= 0; i--)
            {
                if (_newCodeId[i] == 'Z')
                {
                    addNewCol = 1;
                    _newCodeId[i] = 'A';
                }
                else if (_newCodeId[i] < 'Z' && i == _newCodeId.Length - 1)
                {
                    _newCodeId[i]++;
                    break;
                }
                else if (addNewCol == 1)
                {
                    addNewCol = 0;
                    _newCodeId[i]++;
                    break;
                }
            }

            if (addNewCol == 1)
            {
                if (String.IsNullOrEmpty(_codeIdParam))
                {
                    _codeId = new string(_newCodeId) + "A";
                }
                else
                {
                    _codeIdParam = new string(_newCodeId) + "A";
                }

            }
            else
            {
                if (String.IsNullOrEmpty(_codeIdParam))
                {
                    _codeId = new string(_newCodeId);
                }
                else
                {
                    _codeIdParam = new string(_newCodeId);
                }
            }

            if (!String.IsNullOrEmpty(_codeIdParam))
            {
                return _codeIdParam;
            }
            else
            {
                return _codeId;
            }
        }

        public static string GetPreviousCodeId(string _codeIdParam = "")
        {

            int addMCol = 0;
            var _newCodeId = String.IsNullOrEmpty(_codeIdParam) ? _codeId.ToCharArray() : _codeIdParam.ToCharArray();
            for (int i = _newCodeId.Length - 1; i >= 0; i--)
            {
                if (_newCodeId[i] == 'A')
                {
                    addMCol = 1;
                    _newCodeId[i] = 'Z';
                }
                else if (_newCodeId[i] > 'A' && i == _newCodeId.Length - 1)
                {
                    _newCodeId[i]--;
                    break;
                }
                else if (addMCol == 1)
                {
                    addMCol = 0;
                    _newCodeId[i]--;
                    break;
                }
            }
            if (addMCol == 1)
            {
                if (_newCodeId.Length == 1)
                {
                    _newCodeId[0] = 'A';
                    _newCodeId[0]--;
                    if (String.IsNullOrEmpty(_codeIdParam))
                    {
                        _codeId = new string(_newCodeId);
                    }
                    else
                    {
                        _codeIdParam = new string(_newCodeId);
                    }
                }
                else
                {
                    if (String.IsNullOrEmpty(_codeIdParam))
                    {
                        _codeId = new string(_newCodeId).Remove(_newCodeId.Length - 1);
                    }
                    else
                    {
                        _codeIdParam = new string(_newCodeId).Remove(_newCodeId.Length - 1);
                    }
                }


            }
            else
            {
                if (String.IsNullOrEmpty(_codeIdParam))
                {
                    _codeId = new string(_newCodeId);
                }
                else
                {
                    _codeIdParam = new string(_newCodeId);
                }
            }

            if (!String.IsNullOrEmpty(_codeIdParam))
            {
                return _codeIdParam;
            }
            else
            {
                return _codeId;
            }
        }

        public static void SetCodeId(string _codeId)
        {
            TempIds._codeId = _codeId;
        }

        public static void RestartCodeId()
        {
            _codeId = "@";
        }
    }

    public static class TxtFileImport
    {
        private static System.Text.RegularExpressions.Regex MultipleDigitAnswerCheck = new System.Text.RegularExpressions.Regex(@"\((\d+)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private enum LineType { None, Question, Answer, Survey, Separator }
        private static LineType GetLineType(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return LineType.None;
            }
            else if (line[0] == '>')
            {
                return LineType.Answer;
            }
            else if (line[0] == '\"')
            {
                return LineType.Survey;
            }
            else if (line[0] == '*')
            {
                return LineType.Separator;
            }
            else if (line.Contains('.'))
            {
                return LineType.Question;
            }
            else
            {
                return LineType.None;
            }
        }

        public static int Validate(string filePath, int fixedQuestionsCount)
        {
            int returnValue = 0;

            using (var sr = new System.IO.StreamReader(filePath, Encoding.UTF8, true, 128))
            {
                string currLine;
                short questionsCount = 0;

                while (!((currLine = sr.ReadLine())?.Contains("***") ?? false))
                {
                    LineType lineType = GetLineType(currLine);

                    if (lineType == LineType.Question)
                        questionsCount++;
                    else if (lineType != LineType.Answer || questionsCount == 0)
                        return -1;
                }

                while (!string.IsNullOrEmpty(currLine = sr.ReadLine()))
                {
                    if (GetLineType(currLine) != LineType.Survey)
                        return -1;

                    string[] surveyLine = currLine.Split(new char[] { ',' });

                    string date = surveyLine[0].Replace("\"", "");
                    if (!DateTime.TryParseExact(date, "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out DateTime dt) && !string.IsNullOrEmpty(date))
                    {
                        return -1;
                    }

                    string variableSurveyAnswer = surveyLine[1].Replace("\"", "");

                    int variableSurveyAnswerCount = variableSurveyAnswer.Length;
                    for (var m = MultipleDigitAnswerCheck.Match(variableSurveyAnswer); m.Success; m = m.NextMatch())
                    {
                        variableSurveyAnswerCount = variableSurveyAnswerCount - m.Length + 1;
                    }

                    if (variableSurveyAnswerCount != questionsCount)
                        return -1;

                    string fixedSurveyAnswer = surveyLine[2].Replace("\"", "");
                    if (fixedSurveyAnswer.Length != fixedQuestionsCount)
                        return -1;

                    returnValue++;
                }

                sr.Close();
            }

            return returnValue;
        }

        public static async System.Threading.Tasks.Task Import(int studyTemplateId, short languageId, string filePath, string connectionString, int surveyCount, IProgressProperties progressProperties)
        {
            using (var connection = new OleDbConnection(connectionString))
            {
                connection.Open();

                int studyId = OleDbOperationsTxtFile.InsertStudy(connection, System.IO.Path.GetFileName(filePath), studyTemplateId, StudyState.Importing);
                OleDbOperationsTxtFile.InsertStudyLanguage(connection, studyId, languageId);
                OleDbOperationsTxtFile.GenerateFixedQuestionsWithAnswers(connection, studyId, studyTemplateId);
                OleDbOperationsTxtFile.GenerateFixedQuestionsAndAnswersLiterals(connection, studyId, languageId);

                using (var sr = new System.IO.StreamReader(filePath, System.Text.Encoding.UTF7, true, 128))
                {
                    int surveyCounter = 0;

                    string currLine;
                    short questionCount = 0;
                    string question = string.Empty;
                    List<string> variableAnswers = new List<string>();

                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        progressProperties.ProgressMessage = "Importando registros:";
                        progressProperties.EndValue = surveyCount;
                        progressProperties.ShowProgress = true;
                    }), System.Windows.Threading.DispatcherPriority.Send);

                    string codeId = "@";

                    while (!(currLine = sr.ReadLine()).Contains("***"))
                    {
                        LineType lineType = GetLineType(currLine);
                        if (lineType == LineType.Question)
                        {
                            questionCount++;
                            if (!string.IsNullOrEmpty(question))
                            {
                                codeId = TempIds.GetNextCodeId(codeId);
                                var questionCodeId = codeId;
                                var questionText = question.Remove(0, question.IndexOf('.') + 1).Trim();

                                OleDbOperationsTxtFile.InsertVariableQuestionWithAnswers(connection, studyId, questionCodeId, questionText, (short)(questionCount - 1), languageId, variableAnswers);
                                variableAnswers.Clear();
                            }

                            question = currLine;
                        }
                        else if (lineType == LineType.Answer)
                        {
                            variableAnswers.Add(currLine.Substring(1));
                        }
                    }

                    if (!string.IsNullOrEmpty(question))
                    {
                        codeId = TempIds.GetNextCodeId(codeId);
                        var questionCodeId = codeId;
                        var questionText = question.Remove(0, question.IndexOf('.') + 1).Trim();

                        OleDbOperationsTxtFile.InsertVariableQuestionWithAnswers(connection, studyId, questionCodeId, questionText, questionCount, languageId, variableAnswers);
                    }

                    Study study = App.Current.DB.Studies.First(x => x.StudyId == studyId);
                    List<Question> fixedQuestions = study.Questions.Where(x => !x.IsVariable).ToList();
                    List<Question> variableQuestions = study.Questions.Where(x => x.IsVariable).ToList();

                    try
                    {
                        while (!string.IsNullOrEmpty(currLine = sr.ReadLine()))
                        {
                            string[] surveyLine = currLine.Split(new char[] { ',' });
                            DateTime surveyDate = new DateTime();
                            string date = surveyLine[0].Replace("\"", "");
                            if (!string.IsNullOrEmpty(date))
                            {
                                surveyDate = DateTime.ParseExact(date, "dd/MM/yyyy HH:mm:ss", null);
                            }

                            string variableSurveyAnswers = surveyLine[1].Replace("\"", "");
                            string fixedSurveyAnswers = surveyLine[2].Replace("\"", "");
                            int surveyId = OleDbOperationsTxtFile.InsertSurvey(connection, studyId, surveyDate);
                            List<int> fixedSurveyAnswersList = new List<int>();
                            List<int> variableSurveyAnswersList = new List<int>();

                            for (var i = 0; i < fixedSurveyAnswers.Length; i++)
                            {
                                fixedSurveyAnswersList.Add(Int32.Parse(fixedSurveyAnswers[i].ToString()));
                            }

                            for (var i = 0; i < variableSurveyAnswers.Length; i++)
                            {
                                if (variableSurveyAnswers[i].Equals('('))
                                {
                                    string tempVariableSurveyAnswers = string.Empty;
                                    i++;

                                    while (!variableSurveyAnswers[i].Equals(')'))
                                    {
                                        tempVariableSurveyAnswers += variableSurveyAnswers[i].ToString();
                                        i++;
                                    }

                                    variableSurveyAnswersList.Add(Int32.Parse(tempVariableSurveyAnswers));
                                }
                                else
                                {
                                    variableSurveyAnswersList.Add(Int32.Parse(variableSurveyAnswers[i].ToString()));
                                }
                            }

                            try
                            {
                                OleDbOperationsTxtFile.InsertSurveyAnswers2(connection, study, surveyId, fixedSurveyAnswersList, fixedQuestions);
                                OleDbOperationsTxtFile.InsertSurveyAnswers2(connection, study, surveyId, variableSurveyAnswersList, variableQuestions);

                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    progressProperties.StartingValue += 1;

                                }), System.Windows.Threading.DispatcherPriority.Send);
                            }
                            catch (Exception ex)
                            {
                                App.LogCurrentException(ex);
                                connection.Close();
                                JetUtilities.CompactJetDatabase("fpsico.mdb");
                                connection.Open();
                                OleDbOperationsTxtFile.DeleteSurveyAnswers2(connection, surveyId);
                                OleDbOperationsTxtFile.InsertSurveyAnswers2(connection, study, surveyId, fixedSurveyAnswersList, fixedQuestions);
                                OleDbOperationsTxtFile.InsertSurveyAnswers2(connection, study, surveyId, variableSurveyAnswersList, variableQuestions);
                            }

                            surveyCounter++;
                        }

                        sr.Close();
                        OleDbOperations.UpdateStudyPopulationAndState(connection, studyId, surveyCounter, StudyState.Closed);
                    }
                    catch (Exception ex)
                    {
                        App.LogCurrentException(ex);
                        connection.Close();
                        JetUtilities.CompactJetDatabase("fpsico.mdb");
                        connection.Open();
                        throw;
                    }
                }

                connection.Close();
            }
        }
    }

}

namespace Welronia.Fpsico.Converters
{
    class AnswerIsSelectedConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            Answer answer = values[0] as Answer;

            return (values[1] as List<SurveyAnswer>).Any(x => x.AnswerId == answer.AnswerId);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
