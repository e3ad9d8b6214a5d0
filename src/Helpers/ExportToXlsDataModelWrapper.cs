using System.Data;
using System.Linq;

namespace Welronia.Fpsico.Helpers
{
    /// <summary>
    /// Datos descriptivos de un estudio para Excel: un cuestionario por fila, una columna por pregunta
    /// (las variables primero, en el orden del estudio) con el texto de la respuesta elegida en el idioma dado.
    /// </summary>
    public class ExportToXlsDataModelWrapper : DataSet
    {
        public ExportToXlsDataModelWrapper(int languageId, int studyId)
        {
            var db = App.Current.DB;
            var questions = db.Questions.Where(x => x.StudyId == studyId)
                .OrderByDescending(x => x.IsVariable).ThenBy(x => x.Order).ToList();

            var table = Tables.Add("Datos");
            foreach (var question in questions)
            {
                table.Columns.Add(question.Code);
            }

            foreach (var survey in db.Surveys.Where(x => x.StudyId == studyId).OrderBy(x => x.SurveyId).ToList())
            {
                var row = table.NewRow();
                foreach (var surveyAnswer in survey.SurveyAnswers)
                {
                    var question = questions.FirstOrDefault(x => x.QuestionId == surveyAnswer.QuestionId);
                    if (question != null)
                    {
                        row[question.Code] = surveyAnswer.Answer?.Literals.FirstOrDefault(x => x.LanguageId == languageId)?.LiteralText;
                    }
                }
                table.Rows.Add(row);
            }
        }
    }
}
