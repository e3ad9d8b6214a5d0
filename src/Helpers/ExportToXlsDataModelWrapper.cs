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
            var questions = db.Questions.Where(x => x.StudyId == studyId).ToList()
                .OrderByDescending(x => x.IsVariable).ThenBy(x => x.Order).ToList();

            // Los textos de las respuestas y las respuestas de los cuestionarios se leen de una vez, no cuestionario a cuestionario.
            var answerTexts = (from answer in db.Answers
                               join literal in db.Literals on (int?)answer.AnswerId equals literal.AnswerId
                               where answer.Question.StudyId == studyId && literal.LanguageId == languageId
                               select new { answer.AnswerId, literal.LiteralText }).ToList()
                              .GroupBy(x => x.AnswerId).ToDictionary(x => x.Key, x => x.First().LiteralText);
            var surveyAnswers = db.SurveyAnswers.Where(x => x.Survey.StudyId == studyId).ToList().ToLookup(x => x.SurveyId);

            var table = Tables.Add("Datos");
            foreach (var question in questions)
            {
                table.Columns.Add(question.Code);
            }

            foreach (var survey in db.Surveys.Where(x => x.StudyId == studyId).OrderBy(x => x.SurveyId).ToList())
            {
                var row = table.NewRow();
                foreach (var surveyAnswer in surveyAnswers[survey.SurveyId])
                {
                    var question = questions.FirstOrDefault(x => x.QuestionId == surveyAnswer.QuestionId);
                    if (question != null)
                    {
                        answerTexts.TryGetValue(surveyAnswer.AnswerId, out string text);
                        row[question.Code] = text;
                    }
                }
                table.Rows.Add(row);
            }
        }
    }
}
