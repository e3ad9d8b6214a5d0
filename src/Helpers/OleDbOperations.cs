/*
 * Copies, imports, compares, deletes and builds survey studies held in OLE DB databases by running
 * SQL directly against the Study, StudyLanguage, Literal, Question, Answer, Survey and
 * SurveyAnswer tables. The duplicate and import paths read from a source connection and write to a
 * destination connection. Each new row's autonumber is read back with SELECT @@Identity so that
 * child rows can point at the new parent ids. The creation methods build a study from templates in
 * steps, and each step joins on rows written by an earlier one. Progress goes to an
 * IProgressProperties object through synchronous Dispatcher.Invoke calls at Send priority.
 */
using Welronia.Fpsico.Data;
using Welronia.Fpsico.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Welronia.Fpsico.Helpers
{
    /// <summary>
    /// Provides methods for copy and additional Ole Db only operations.
    /// </summary>
    public static class OleDbOperations
    {
        #region Duplicate Study Methods

        /// <summary>
        /// Duplicates a study from a connection string to another.
        /// </summary>
        /// <param name="sourceStudyId">The identifier of the study to be copied.</param>
        /// <param name="sourceConnectionString">The source connection string.</param>
        /// <param name="destConnectionString">The destination connection string.</param>
        /// <param name="includeSurveys">if set to <c>true</c> include surveys associated to the study.</param>
        /// <param name="allowModifyDest">if set to <c>true</c> the destination study will be able to be updated.</param>
        /// <param name="progressProperties">The progress properties.</param>
        public static void DuplicateStudy(int sourceStudyId, string sourceConnectionString, string destConnectionString, bool includeSurveys, bool allowModifyDest, IProgressProperties progressProperties)
        {
            // Shared by every counted step. It is reset to 0 before each step and incremented
            // inside dispatcher lambdas that capture the variable itself, so StartingValue shows
            // the rows handled so far in the current step. For example, after two of three
            // languages it is 2.
            int progressCounter;
            //Initialize progress controls
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Step 1 copies a single Study row, so the bar has no meaningful range and is
                // shown as indeterminate. Dispatcher.Invoke blocks until the lambda has run, so
                // these values are set before the first query starts.
                progressProperties.IsIndeterminated = true;
                progressProperties.ShowProgress = true;
                progressProperties.ProgressMessage = "Paso 1 de 5: Copiando la estructura del estudio ...";
            }, DispatcherPriority.Send);

            // Both connections stay open for the whole copy. All reads go through sourceConnection
            // and all writes through destConnection, so the nested readers and inserts below never
            // share a connection with the table they write to.
            using (OleDbConnection sourceConnection = new OleDbConnection(sourceConnectionString))
            {
                sourceConnection.Open();
                using (OleDbConnection destConnection = new OleDbConnection(destConnectionString))
                {
                    destConnection.Open();

                    // Autonumber of the new Study row, read right after its insert. Every
                    // StudyLanguage, Literal, Survey and Question row copied later is written with
                    // this id in place of sourceStudyId.
                    int destStudyId;

                    // Starts as the source study's state and is adjusted after all steps have
                    // finished, to choose the state the copy finally receives.
                    StudyState destState;
                    // Population of the source study. It is written to the copy at the end only
                    // when surveys were copied; otherwise 0 is written.
                    int studyPopulation;

                    //Copy Study
                    using (OleDbCommand copyCommand = new OleDbCommand("SELECT @@Identity", destConnection))
                    {
                        // The enclosing copyCommand runs SELECT @@Identity on the destination
                        // connection. It must run right after each insert and before any other
                        // insert on that connection, because @@Identity returns the last
                        // autonumber generated on that connection.
                        using (OleDbCommand readCommand = new OleDbCommand("SELECT Name, StudyTemplateId, Population, State, Description FROM Study WHERE StudyId = @sourceStudyId", sourceConnection))
                        {
                            // OleDb binds parameters by position, not by name, so the single
                            // @sourceStudyId marker takes this one value whatever it is called.
                            readCommand.Parameters.AddWithValue("@sourceStudyId", sourceStudyId);
                            // The insert uses ? placeholders. Parameters below are added in the
                            // same order as the column list, because OleDb matches them by
                            // position only.
                            using (OleDbCommand insertCommand = new OleDbCommand("INSERT INTO Study (Name, StudyTemplateId, Population, State, Description) " +
                                                                                                  "VALUES (?, ?, ?, ?, ?)", destConnection))
                            {
                                OleDbDataReader readCommandReader = readCommand.ExecuteReader();
                                // Only the first row is read. The Read result is not checked, so a
                                // missing source study surfaces as an exception from the indexer
                                // reads below, before any insert has run.
                                readCommandReader.Read();

                                // The source state is kept here and used only in the final state
                                // decision. The copy itself is written with initialState.
                                destState = (StudyState)readCommandReader["State"];

                                string studyName = (string)readCommandReader["Name"];
                                // The copy is inserted as Importing and receives its final state
                                // only at the end through UpdateStudyPopulationAndState. A copy
                                // interrupted by an exception therefore stays in the Importing
                                // state.
                                StudyState initialState = StudyState.Importing;
                                if (allowModifyDest)
                                {
                                    // Example: a source named "Pilot" is inserted as "Pilot
                                    // (Copia)" when the destination is meant to be editable.
                                    // Otherwise the name is copied unchanged.
                                    studyName = studyName + " (Copia)";
                                }
                                insertCommand.Parameters.AddWithValue("@Name", studyName);
                                insertCommand.Parameters.AddWithValue("@StudyTemplateId", readCommandReader["StudyTemplateId"]);
                                // The parsed number is kept for the final population update, while
                                // the raw column value is what goes into this insert.
                                studyPopulation = int.Parse(readCommandReader["Population"].ToString());
                                insertCommand.Parameters.AddWithValue("@Population", readCommandReader["Population"]);
                                insertCommand.Parameters.AddWithValue("@State", initialState);
                                insertCommand.Parameters.AddWithValue("@Description", readCommandReader["Description"]);

                                // The new Study row must exist before @@Identity is read on the
                                // next line, and before any child row referencing destStudyId is
                                // written.
                                insertCommand.ExecuteNonQuery();
                                // The cast to int requires the identity to come back as an Int32.
                                // Every later step of this method uses destStudyId.
                                destStudyId = (int)copyCommand.ExecuteScalar();

                                // The source reader is closed before the next step opens new
                                // readers on the same source connection.
                                readCommandReader.Close();
                            }
                        }

                        //Copy Study Languages
                        using (OleDbCommand readCommand = new OleDbCommand("SELECT LanguageId FROM StudyLanguage WHERE StudyId = @sourceStudyId", sourceConnection))
                        {
                            readCommand.Parameters.AddWithValue("@sourceStudyId", sourceStudyId);

                            using (OleDbCommand readCounterCommand = new OleDbCommand("SELECT Count(*) FROM StudyLanguage WHERE StudyId = @sourceStudyId", sourceConnection))
                            {
                                readCounterCommand.Parameters.AddWithValue("@sourceStudyId", sourceStudyId);

                                // Starts the step 2 counter. The matching Count(*) query sets
                                // EndValue so that the bar runs from 0 to the number of language
                                // rows.
                                progressCounter = 0;
                                //Initialize progress controls
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    progressProperties.IsIndeterminated = false;
                                    progressProperties.StartingValue = progressCounter;
                                    // The count query runs on the UI thread inside the lambda.
                                    // Because Invoke waits for the lambda to finish,
                                    // readCounterCommand has not yet been disposed when it
                                    // executes. For example, 3 languages give a range of 0 to 3.
                                    progressProperties.EndValue = (int)readCounterCommand.ExecuteScalar();
                                    progressProperties.ProgressMessage = "Paso 2 de 5: Copiando los idiomas del estudio ...";
                                }, DispatcherPriority.Send);
                            }

                            // One insert command is built per step and reused for every row, with
                            // only the parameter values changing.
                            using (OleDbCommand insertCommand = new OleDbCommand("INSERT INTO StudyLanguage (StudyId, LanguageId) VALUES (?, ?)", destConnection))
                            {
                                // Parameter objects are created once and their Value is reassigned
                                // for each source row. Add order matches the placeholder order
                                // StudyId, LanguageId.
                                OleDbParameter StudyId = new OleDbParameter("@StudyId", OleDbType.Integer);
                                insertCommand.Parameters.Add(StudyId);

                                OleDbParameter LanguageId = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                                insertCommand.Parameters.Add(LanguageId);

                                //Read Study Languages
                                OleDbDataReader readCommandReader = readCommand.ExecuteReader();
                                while (readCommandReader.Read())
                                {
                                    // Each copied language row points to the new study, not to the
                                    // source study id.
                                    StudyId.Value = destStudyId;
                                    LanguageId.Value = readCommandReader["LanguageId"];

                                    insertCommand.ExecuteNonQuery();

                                    //Update progress control
                                    Application.Current.Dispatcher.Invoke(() => progressProperties.StartingValue = ++progressCounter, DispatcherPriority.Send);
                                }
                                // Closing the reader lets the next step run its own reader on the
                                // source connection.
                                readCommandReader.Close();
                            }
                        }

                        //Copy Study Literals
                        using (OleDbCommand readCommand = new OleDbCommand("SELECT LanguageId, LiteralText FROM Literal WHERE StudyId = @StudyId", sourceConnection))
                        {
                            // Literal rows linked by StudyId are the study-level texts. Question
                            // and answer literals are copied later through their QuestionId and
                            // AnswerId links.
                            readCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);

                            using (OleDbCommand readCounterCommand = new OleDbCommand("SELECT Count(*) FROM Literal WHERE StudyId = @StudyId", sourceConnection))
                            {
                                readCounterCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);

                                // Resets the counter for step 3. The bar stays determinate from
                                // here on because IsIndeterminated was cleared in step 2.
                                progressCounter = 0;
                                //Initialize progress controls
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    progressProperties.StartingValue = progressCounter;
                                    progressProperties.EndValue = (int)readCounterCommand.ExecuteScalar();
                                    progressProperties.ProgressMessage = "Paso 3 de 5: Copiando textos del estudio ...";
                                }, DispatcherPriority.Send);
                            }

                            // The column order LanguageId, LiteralText, StudyId dictates the
                            // parameter Add order below.
                            using (OleDbCommand insertCommand = new OleDbCommand("INSERT INTO Literal (LanguageId, LiteralText, StudyId) VALUES (?, ?, ?)", destConnection))
                            {
                                OleDbParameter LanguageId = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                                insertCommand.Parameters.Add(LanguageId);

                                OleDbParameter LiteralText = new OleDbParameter("@LiteralText", OleDbType.VarChar);
                                insertCommand.Parameters.Add(LiteralText);

                                OleDbParameter StudyId = new OleDbParameter("@StudyId", OleDbType.Integer);
                                insertCommand.Parameters.Add(StudyId);

                                OleDbDataReader readCommandReader = readCommand.ExecuteReader();
                                while (readCommandReader.Read())
                                {
                                    LanguageId.Value = readCommandReader["LanguageId"];
                                    LiteralText.Value = readCommandReader["LiteralText"];
                                    // The StudyId link is rewritten to the copy. LanguageId and
                                    // LiteralText are carried over unchanged.
                                    StudyId.Value = destStudyId;

                                    insertCommand.ExecuteNonQuery();

                                    //Update progress control
                                    Application.Current.Dispatcher.Invoke(() => progressProperties.StartingValue = ++progressCounter, DispatcherPriority.Send);
                                }
                                // Reader closed before the optional survey step.
                                readCommandReader.Close();
                            }
                        }

                        //Copy TestRecords
                        var surveyIdList = new Dictionary<int, int>();
                        // The map that precedes this line links each source SurveyId to the
                        // SurveyId the destination assigned to its copy. It is filled here and
                        // read during the SurveyAnswer copy inside step 5, so this step has to run
                        // before the questions are copied. It stays empty when includeSurveys is
                        // false.
                        if (includeSurveys)
                        {
                            using (OleDbCommand readCommand = new OleDbCommand("SELECT SurveyId, Code, SurveyDate, IsCompleted FROM Survey WHERE StudyId = @StudyId", sourceConnection))
                            {
                                // Only surveys of the source study are copied. Each keeps its
                                // Code, SurveyDate and IsCompleted values.
                                readCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);

                                using (OleDbCommand readCounterCommand = new OleDbCommand("SELECT Count(*) FROM Survey WHERE StudyId = @StudyId", sourceConnection))
                                {
                                    readCounterCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);

                                    progressCounter = 0;
                                    //Initialize progress controls
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        progressProperties.StartingValue = progressCounter;
                                        // EndValue becomes the survey count, so the step 4 bar
                                        // counts surveys.
                                        progressProperties.EndValue = (int)readCounterCommand.ExecuteScalar();
                                        progressProperties.ProgressMessage = "Paso 4 de 5: Copiando encuestas  ...";
                                    }, DispatcherPriority.Send);
                                }

                                // Column order Code, SurveyDate, StudyId, IsCompleted matches the
                                // four parameters added below, in the same sequence.
                                using (OleDbCommand insertCommand = new OleDbCommand("INSERT INTO Survey (Code, SurveyDate, StudyId, IsCompleted) VALUES (?, ?, ?, ?)", destConnection))
                                {
                                    OleDbParameter Code2 = new OleDbParameter("@Code", OleDbType.SmallInt);
                                    insertCommand.Parameters.Add(Code2);

                                    OleDbParameter SurveyDate = new OleDbParameter("@SurveyDate", OleDbType.Date);
                                    insertCommand.Parameters.Add(SurveyDate);

                                    OleDbParameter StudyId2 = new OleDbParameter("@StudyId", OleDbType.Integer);
                                    insertCommand.Parameters.Add(StudyId2);

                                    OleDbParameter IsCompleted = new OleDbParameter("@IsCompleted", OleDbType.Boolean);
                                    insertCommand.Parameters.Add(IsCompleted);

                                    OleDbDataReader readCommandReader = readCommand.ExecuteReader();
                                    while (readCommandReader.Read())
                                    {
                                        Code2.Value = readCommandReader["Code"];
                                        SurveyDate.Value = readCommandReader["SurveyDate"];
                                        // Each survey copy is attached to the new study.
                                        StudyId2.Value = destStudyId;
                                        IsCompleted.Value = readCommandReader["IsCompleted"];

                                        insertCommand.ExecuteNonQuery();

                                        // Read immediately after the survey insert, so it returns
                                        // that survey's new autonumber.
                                        int newSurveyId = (int)copyCommand.ExecuteScalar();
                                        // Dictionary.Add throws on a repeated key. Each source
                                        // SurveyId appears once in the reader, so each entry is
                                        // written once.
                                        surveyIdList.Add((int)readCommandReader["SurveyId"], newSurveyId);

                                        //Update progress control
                                        Application.Current.Dispatcher.Invoke(() => progressProperties.StartingValue = ++progressCounter, DispatcherPriority.Send);
                                    }
                                    // All surveys are copied and mapped before any question is
                                    // read, which the SurveyAnswer lookups in step 5 depend on.
                                    readCommandReader.Close();
                                }
                            }
                        }

                        //Copy Question Records
                        using (OleDbCommand readQuestionCommand = new OleDbCommand("SELECT QuestionId, Code, [Order], FactorId, IsVariable, QuestionTemplateId FROM Question WHERE StudyId = @StudyId", sourceConnection))
                        {
                            // Step 5 walks the source questions one at a time. For each question
                            // it copies the question row, its literals, its answers, each answer's
                            // literals and, if requested, the SurveyAnswer rows, so progress
                            // counts questions only.
                            readQuestionCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);

                            using (OleDbCommand readCounterCommand = new OleDbCommand("SELECT Count(*) FROM Question WHERE StudyId = @StudyId", sourceConnection))
                            {
                                readCounterCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);

                                progressCounter = 0;
                                //Initialize progress controls
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    progressProperties.StartingValue = progressCounter;
                                    // EndValue becomes the question count. Answers and literals
                                    // copied inside each question do not move the bar.
                                    progressProperties.EndValue = (int)readCounterCommand.ExecuteScalar();
                                    progressProperties.ProgressMessage = "Paso 5 de 5: Actualizando respuestas (por pregunta) ...";
                                }, DispatcherPriority.Send);
                            }

                            // Column order Code, [Order], StudyId, FactorId, IsVariable,
                            // QuestionTemplateId matches the six parameters added below. [Order]
                            // is bracketed because Order is a reserved word in SQL.
                            using (OleDbCommand insertQuestionCommand = new OleDbCommand("INSERT INTO Question (Code, [Order], StudyId, FactorId, IsVariable, QuestionTemplateId) " +
                                                                                                                       "VALUES          (?,    ?,      ?,       ?,        ?,          ?)", destConnection))
                            {
                                OleDbParameter Code = new OleDbParameter("@Code", OleDbType.VarChar);
                                insertQuestionCommand.Parameters.Add(Code);

                                OleDbParameter Order = new OleDbParameter("@Order", OleDbType.SmallInt);
                                insertQuestionCommand.Parameters.Add(Order);

                                OleDbParameter StudyId = new OleDbParameter("@StudyId", OleDbType.Integer);
                                insertQuestionCommand.Parameters.Add(StudyId);

                                OleDbParameter FactorId = new OleDbParameter("@FactorId", OleDbType.SmallInt);
                                insertQuestionCommand.Parameters.Add(FactorId);

                                OleDbParameter IsVariable = new OleDbParameter("@IsVariable", OleDbType.Boolean);
                                insertQuestionCommand.Parameters.Add(IsVariable);

                                OleDbParameter QuestionTemplateId = new OleDbParameter("@QuestionTemplateId", OleDbType.Integer);
                                insertQuestionCommand.Parameters.Add(QuestionTemplateId);

                                // Carries the last generated code from one template-less question
                                // to the next. Its starting value is "@".
                                string tempIdHolder = "@";

                                OleDbDataReader readQuestionCommandReader = readQuestionCommand.ExecuteReader();
                                while (readQuestionCommandReader.Read())
                                {
                                    Code.Value = readQuestionCommandReader["Code"];
                                    Order.Value = readQuestionCommandReader["Order"];
                                    StudyId.Value = destStudyId;
                                    FactorId.Value = readQuestionCommandReader["FactorId"];
                                    IsVariable.Value = readQuestionCommandReader["IsVariable"];
                                    QuestionTemplateId.Value = readQuestionCommandReader["QuestionTemplateId"];

                                    // A question with no QuestionTemplateId gets a generated code
                                    // instead of its source code. Because each call receives the
                                    // previous generated value, successive such questions get
                                    // successive codes from TempIds.GetNextCodeId.
                                    if (string.IsNullOrEmpty(readQuestionCommandReader["QuestionTemplateId"].ToString()))
                                    {
                                        tempIdHolder = TempIds.GetNextCodeId(tempIdHolder);
                                        Code.Value = tempIdHolder;
                                    }

                                    // The question row must be inserted before @@Identity is read,
                                    // because NewQuestionId is taken from that read.
                                    insertQuestionCommand.ExecuteNonQuery();

                                    // SourceQuestionId selects the children to read from the
                                    // source. NewQuestionId is the link written into each copied
                                    // child.
                                    int SourceQuestionId = (int)readQuestionCommandReader["QuestionId"];
                                    int NewQuestionId = (int)copyCommand.ExecuteScalar();

                                    //Copy Question Literals
                                    using (OleDbCommand readLiteralCommand = new OleDbCommand("SELECT LanguageId, LiteralText FROM Literal WHERE QuestionId = " + SourceQuestionId, sourceConnection))
                                    {
                                        // Literals of the source question are read by its id,
                                        // which is an int concatenated into the SQL. Each literal
                                        // is re-inserted pointing at NewQuestionId.
                                        using (OleDbCommand insertLiteralCommand = new OleDbCommand("INSERT INTO Literal (LanguageId, LiteralText, QuestionId) VALUES (?, ?, ?)", destConnection))
                                        {
                                            OleDbParameter LanguageId2 = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                                            insertLiteralCommand.Parameters.Add(LanguageId2);

                                            OleDbParameter LiteralText2 = new OleDbParameter("@LiteralText", OleDbType.VarChar);
                                            insertLiteralCommand.Parameters.Add(LiteralText2);

                                            OleDbParameter QuestionId2 = new OleDbParameter("@QuestionId", OleDbType.Integer);
                                            insertLiteralCommand.Parameters.Add(QuestionId2);

                                            // This reader and the outer question reader are both
                                            // open on the source connection at the same time.
                                            OleDbDataReader readLiteralCommandReader = readLiteralCommand.ExecuteReader();
                                            while (readLiteralCommandReader.Read())
                                            {
                                                LanguageId2.Value = readLiteralCommandReader["LanguageId"];
                                                LiteralText2.Value = readLiteralCommandReader["LiteralText"];
                                                QuestionId2.Value = NewQuestionId;

                                                insertLiteralCommand.ExecuteNonQuery();
                                            }
                                            // Closed before the answers of the same question are
                                            // read.
                                            readLiteralCommandReader.Close();
                                        }
                                    }

                                    //Copy Answer Records
                                    using (OleDbCommand readAnswerCommand = new OleDbCommand("SELECT AnswerId, Weight, AnswerTemplateId FROM Answer WHERE QuestionId = " + SourceQuestionId, sourceConnection))
                                    {
                                        // Each answer keeps its Weight and AnswerTemplateId and is
                                        // moved to the new question.
                                        using (OleDbCommand insertAnswerCommand = new OleDbCommand("INSERT INTO Answer (Weight, QuestionId, AnswerTemplateId) VALUES (?, ?, ?)", destConnection))
                                        {
                                            OleDbParameter Weight = new OleDbParameter("@Weight", OleDbType.SmallInt);
                                            insertAnswerCommand.Parameters.Add(Weight);

                                            OleDbParameter QuestionId = new OleDbParameter("@QuestionId", OleDbType.Integer);
                                            insertAnswerCommand.Parameters.Add(QuestionId);

                                            OleDbParameter AnswerTemplateId = new OleDbParameter("@AnswerTemplateId", OleDbType.Integer);
                                            insertAnswerCommand.Parameters.Add(AnswerTemplateId);

                                            OleDbDataReader readAnswerCommandReader = readAnswerCommand.ExecuteReader();
                                            while (readAnswerCommandReader.Read())
                                            {
                                                Weight.Value = readAnswerCommandReader["Weight"];
                                                QuestionId.Value = NewQuestionId;
                                                AnswerTemplateId.Value = readAnswerCommandReader["AnswerTemplateId"];

                                                // The answer insert comes before the @@Identity read
                                                // below, so NewAnswerId is the id of this answer's
                                                // copy.
                                                insertAnswerCommand.ExecuteNonQuery();

                                                int SourceAnswerId = (int)readAnswerCommandReader["AnswerId"];
                                                // NewAnswerId becomes the link for this answer's
                                                // literals and for its SurveyAnswer rows.
                                                int NewAnswerId = (int)copyCommand.ExecuteScalar();

                                                //Copy Answer Literals
                                                using (OleDbCommand readLiteralCommand = new OleDbCommand("SELECT LanguageId, LiteralText FROM Literal WHERE AnswerId = " + SourceAnswerId, sourceConnection))
                                                {
                                                    // Same pattern as the question literals, but keyed
                                                    // by AnswerId and inserting AnswerId links.
                                                    using (OleDbCommand insertLiteralCommand = new OleDbCommand("INSERT INTO Literal (LanguageId, LiteralText, AnswerId) VALUES (?, ?, ?)", destConnection))
                                                    {
                                                        OleDbParameter LanguageId2 = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                                                        insertLiteralCommand.Parameters.Add(LanguageId2);

                                                        OleDbParameter LiteralText2 = new OleDbParameter("@LiteralText", OleDbType.VarChar);
                                                        insertLiteralCommand.Parameters.Add(LiteralText2);

                                                        OleDbParameter AnswerId2 = new OleDbParameter("@AnswerId", OleDbType.Integer);
                                                        insertLiteralCommand.Parameters.Add(AnswerId2);

                                                        OleDbDataReader readLiteralCommandReader = readLiteralCommand.ExecuteReader();
                                                        while (readLiteralCommandReader.Read())
                                                        {
                                                            LanguageId2.Value = readLiteralCommandReader["LanguageId"];
                                                            LiteralText2.Value = readLiteralCommandReader["LiteralText"];
                                                            AnswerId2.Value = NewAnswerId;

                                                            insertLiteralCommand.ExecuteNonQuery();
                                                        }
                                                        readLiteralCommandReader.Close();
                                                    }
                                                }

                                                //Copy TestRecord Records
                                                if (includeSurveys)
                                                {
                                                    // Probes whether the source SurveyAnswer table has a
                                                    // LanguageId column by selecting it. An
                                                    // OleDbException means it does not. The probe is
                                                    // repeated for every copied answer.
                                                    OleDbCommand dummyCommand = new OleDbCommand("SELECT TOP 1 LanguageId FROM SurveyAnswer", sourceConnection);
                                                    bool userLanguage = true;
                                                    //Check if undated Column is present in the database

                                                    try
                                                    {
                                                        dummyCommand.ExecuteScalar();
                                                    }
                                                    catch (OleDbException)
                                                    {
                                                        // Without the column, every copied SurveyAnswer row
                                                        // gets LanguageId 1 (see the assignment below).
                                                        userLanguage = false;
                                                    }
                                                    string query = "SELECT SurveyId FROM SurveyAnswer WHERE AnswerId = " + SourceAnswerId;
                                                    if (userLanguage)
                                                    {
                                                        // The query reads LanguageId only when the probe
                                                        // succeeded, so the indexer read below never asks
                                                        // for a column the source lacks.
                                                        query = "SELECT SurveyId, LanguageId FROM SurveyAnswer WHERE AnswerId = " + SourceAnswerId;
                                                    }
                                                    using (OleDbCommand readSurveyAnswerCommand = new OleDbCommand(query, sourceConnection))
                                                    {
                                                        using (OleDbCommand insertSurveyAnswerCommand = new OleDbCommand("INSERT INTO SurveyAnswer (SurveyId, QuestionId, AnswerId, LanguageId) VALUES (?, ?, ?, ?)", destConnection))
                                                        {
                                                            OleDbParameter SurveyId = new OleDbParameter("@SurveyId", OleDbType.Integer);
                                                            insertSurveyAnswerCommand.Parameters.Add(SurveyId);

                                                            OleDbParameter QuestionId2 = new OleDbParameter("@QuestionId", OleDbType.Integer);
                                                            insertSurveyAnswerCommand.Parameters.Add(QuestionId2);

                                                            OleDbParameter AnswerId = new OleDbParameter("@AnswerId", OleDbType.Integer);
                                                            insertSurveyAnswerCommand.Parameters.Add(AnswerId);

                                                            OleDbParameter LanguageId = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                                                            insertSurveyAnswerCommand.Parameters.Add(LanguageId);

                                                            OleDbDataReader readSurveyAnswerCommandReader = readSurveyAnswerCommand.ExecuteReader();
                                                            while (readSurveyAnswerCommandReader.Read())
                                                            {

                                                                // The source SurveyId is translated through the map
                                                                // built in step 4. A SurveyId that is not in the map
                                                                // raises KeyNotFoundException.
                                                                SurveyId.Value = surveyIdList[(int)readSurveyAnswerCommandReader["SurveyId"]];
                                                                QuestionId2.Value = NewQuestionId;
                                                                AnswerId.Value = NewAnswerId;
                                                                // LanguageId is unboxed as short, so the source
                                                                // column must hold Int16 values. Otherwise the
                                                                // constant 1 is used.
                                                                LanguageId.Value = userLanguage ? (short)readSurveyAnswerCommandReader["LanguageId"] : 1;


                                                                // Each recorded response is re-linked to the new
                                                                // survey, question and answer ids.
                                                                insertSurveyAnswerCommand.ExecuteNonQuery();
                                                            }

                                                            readSurveyAnswerCommandReader.Close();
                                                        }
                                                    }
                                                }
                                            }
                                            // The reader over this question's answers is closed
                                            // before the next question is read.
                                            readAnswerCommandReader.Close();
                                        }
                                    }

                                    //Update progress control
                                    Application.Current.Dispatcher.Invoke(() => progressProperties.StartingValue = ++progressCounter, DispatcherPriority.Send);
                                }

                                // All questions have been processed.
                                readQuestionCommandReader.Close();

                                // The message switches to "Finalizado" once every step has
                                // finished.
                                Application.Current.Dispatcher.Invoke(() => progressProperties.ProgressMessage = "Finalizado", DispatcherPriority.Send);
                            }
                        }
                    }

                    // Chooses the final state of the copy. An editable copy becomes InDesign
                    // whatever the source state. Otherwise a source that is Active or Importing
                    // yields Closed, and any other source state, for example Closed, is kept.
                    if (allowModifyDest)
                    {
                        destState = StudyState.InDesign;
                    }
                    else if (destState == StudyState.Active || destState == StudyState.Importing)
                    {
                        destState = StudyState.Closed;
                    }

                    //Update destination study population number.
                    if (includeSurveys)
                    {
                        // With surveys copied, the copy takes the source Population value,
                        // together with the state chosen above.
                        UpdateStudyPopulationAndState(destConnection, destStudyId, studyPopulation, destState);
                    }
                    else
                    {
                        // Without surveys the copy has no Survey rows, so its population is
                        // written as 0.
                        UpdateStudyPopulationAndState(destConnection, destStudyId, 0, destState);
                    }

                    // The explicit Close runs before the using block disposes the connection. The
                    // using still disposes it if an exception is thrown earlier.
                    destConnection.Close();
                }
                sourceConnection.Close();
            }
        }

        /// <summary>
        /// Gets a list of basic studies on the specified database.
        /// </summary>
        /// <param name="sourceConnectionString">The source database connection string.</param>
        /// <returns>A list of objects containing the studies.</returns>
        public static ObservableCollection<BasicStudy> GetBasicStudies(string sourceConnectionString)
        {
            // Reads every row of Study, with no filter. An empty table returns an empty
            // collection.
            ObservableCollection<BasicStudy> studies = new ObservableCollection<BasicStudy>();
            using (OleDbConnection connection = new OleDbConnection(sourceConnectionString))
            {
                connection.Open();
                // Only the id, name and state are loaded, enough to list and choose studies.
                using (OleDbCommand command = new OleDbCommand("SELECT StudyId, Name, State FROM Study", connection))
                {
                    OleDbDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // The casts require StudyId to be an Int32 and Name to be non-null. A null
                        // Name fails the string cast with InvalidCastException.
                        studies.Add(new BasicStudy
                        {
                            StudyId = (int)reader["StudyId"],
                            Name = (string)reader["Name"],
                            State = (StudyState)reader["State"]
                        });
                    }
                    // The reader is closed explicitly before the connection is closed and
                    // returned.
                    reader.Close();
                }
                connection.Close();
            }
            return studies;
        }

        /// <summary>
        /// Check if study in the source database matches the study on the destination database.
        /// </summary>
        /// <param name="sourceStudyId">The source study identifier.</param>
        /// <param name="destStudyId">The destiny study identifier.</param>
        /// <param name="sourceConnectionString">The source database connection string.</param>
        /// <param name="destConnectionString">The destination database connection string.</param>
        /// <returns>true if the studies have the same structure, otherwise false.</returns>
        public static bool CheckStudy(int sourceStudyId, int destStudyId, string sourceConnectionString, string destConnectionString)
        {
            // Runs a series of checks and returns false at the first mismatch. Leaving through a
            // return still disposes both connections through their using blocks.
            using (OleDbConnection sourceConnection = new OleDbConnection(sourceConnectionString))
            {
                sourceConnection.Open();
                using (OleDbConnection destConnection = new OleDbConnection(destConnectionString))
                {
                    destConnection.Open();
                    // One query text serves both databases. The parameters are added as @StudyId
                    // while the text says @studyId, which has no effect because OleDb binds by
                    // position.
                    string studyTemplateIdQuery = "SELECT StudyTemplateId FROM Study WHERE StudyId = @studyId";
                    using (OleDbCommand sourceStudyTemplateIdCommand = new OleDbCommand(studyTemplateIdQuery, sourceConnection))
                    {
                        sourceStudyTemplateIdCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);

                        using (OleDbCommand destStudyTemplateIdCommand = new OleDbCommand(studyTemplateIdQuery, destConnection))
                        {
                            destStudyTemplateIdCommand.Parameters.AddWithValue("@StudyId", destStudyId);

                            // `as int?` yields null for a DBNull or missing row. So two studies
                            // that both have no template compare equal, while one null and one
                            // number compare unequal.
                            int? studyTemplateId1 = sourceStudyTemplateIdCommand.ExecuteScalar() as int?;
                            int? studyTemplateId2 = destStudyTemplateIdCommand.ExecuteScalar() as int?;

                            // Lifted != compares both value and null-ness, for example 4 and 4
                            // match but 4 and null do not.
                            if (studyTemplateId1 != studyTemplateId2)
                            {
                                return false;
                            }
                        }
                    }

                    // The counts include all questions of the study, variable or not.
                    string questionCountQuery = "SELECT COUNT(*) FROM Question WHERE StudyId = @studyId";
                    using (OleDbCommand questionCountCommand1 = new OleDbCommand(questionCountQuery, sourceConnection))
                    {
                        questionCountCommand1.Parameters.AddWithValue("@StudyId", sourceStudyId);

                        using (OleDbCommand questionCountCommand2 = new OleDbCommand(questionCountQuery, destConnection))
                        {
                            questionCountCommand2.Parameters.AddWithValue("@StudyId", destStudyId);

                            // COUNT(*) comes back as an Int32 from this provider, so the direct
                            // cast is used.
                            int questionCount1 = (int)questionCountCommand1.ExecuteScalar();
                            int questionCount2 = (int)questionCountCommand2.ExecuteScalar();

                            if (questionCount1 != questionCount2)
                            {
                                return false;
                            }
                        }
                    }

                    // Only variable questions are compared one by one. They are ordered by [Order]
                    // in both databases and paired by position: the first source one with the
                    // first destination one, and so on.
                    string questionVarCodeQuery = "SELECT QuestionId, Code FROM Question WHERE StudyId = @StudyId AND IsVariable = True ORDER BY [Order]";
                    using (OleDbCommand questionVarCodeCommand1 = new OleDbCommand(questionVarCodeQuery, sourceConnection))
                    {
                        questionVarCodeCommand1.Parameters.AddWithValue("@StudyId", sourceStudyId);
                        using (OleDbCommand questionVarCodeCommand2 = new OleDbCommand(questionVarCodeQuery, destConnection))
                        {
                            questionVarCodeCommand2.Parameters.AddWithValue("@StudyId", destStudyId);

                            // Both readers stay open together, one on each connection, and are
                            // advanced in step.
                            OleDbDataReader questionVarCodeReader1 = questionVarCodeCommand1.ExecuteReader();

                            OleDbDataReader questionVarCodeReader2 = questionVarCodeCommand2.ExecuteReader();

                            while (questionVarCodeReader1.Read())
                            {
                                // The destination running out of variable questions before the
                                // source fails the check. Extra destination rows after the source
                                // ends are not examined in this loop.
                                if (!questionVarCodeReader2.Read())
                                {
                                    return false;
                                }
                                // The paired ids key all the per-question comparisons that follow.
                                int sourceQuestionId = (int)questionVarCodeReader1["QuestionId"];
                                int destQuestionId = (int)questionVarCodeReader2["QuestionId"];

                                //Compare languages names
                                using (OleDbCommand literalTextCommand1 = new OleDbCommand("SELECT LiteralText FROM Literal WHERE QuestionId = " + sourceQuestionId, sourceConnection))
                                {
                                    // Every literal text of the source question must also appear
                                    // among the destination question's texts. The destination may
                                    // hold more texts. For example, source {"A","B"} against
                                    // destination {"B","A","C"} passes, while source {"A","D"}
                                    // fails.
                                    using (OleDbCommand literalTextCommand2 = new OleDbCommand("SELECT LiteralText FROM Literal WHERE QuestionId = " + destQuestionId, destConnection))
                                    {
                                        using OleDbDataReader literalTextCommandReader1 = literalTextCommand1.ExecuteReader();
                                        using OleDbDataReader literalTextCommandReader2 = literalTextCommand2.ExecuteReader();

                                        // Texts are collected into lists first so that each side
                                        // can be searched independently of reader order.
                                        List<string> sourceLiteralText = new List<string>();
                                        List<string> destLiteralText = new List<string>();

                                        while (literalTextCommandReader1.Read())
                                        {
                                            sourceLiteralText.Add((string)literalTextCommandReader1["LiteralText"]);
                                        }
                                        while (literalTextCommandReader2.Read())
                                        {
                                            destLiteralText.Add((string)literalTextCommandReader2["LiteralText"]);
                                        }

                                        // List.Contains uses default string equality, which is
                                        // ordinal and case-sensitive, so "Age" and "age" count as
                                        // different.
                                        foreach (string literal in sourceLiteralText)
                                        {
                                            if (!destLiteralText.Contains(literal))
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }

                                //Compare answer counts
                                using (OleDbCommand questionAnswersCountCommand1 = new OleDbCommand("SELECT COUNT(*) FROM Answer WHERE QuestionId = " + sourceQuestionId, sourceConnection))
                                {
                                    using (OleDbCommand questionAnswersCountCommand2 = new OleDbCommand("SELECT COUNT(*) FROM Answer WHERE QuestionId = " + destQuestionId, destConnection))
                                    {
                                        // Both answer counts must match exactly before the answers
                                        // themselves are paired.
                                        int questionAnswersCount1 = (int)questionAnswersCountCommand1.ExecuteScalar();
                                        int questionAnswersCount2 = (int)questionAnswersCountCommand2.ExecuteScalar();

                                        if (questionAnswersCount1 != questionAnswersCount2)
                                        {
                                            return false;
                                        }
                                    }
                                }

                                //Compare answers languages names
                                using (OleDbCommand answerIdCommand1 = new OleDbCommand("SELECT AnswerId FROM Answer WHERE QuestionId = " + sourceQuestionId, sourceConnection))
                                {
                                    // Answers are paired by the order in which each reader returns
                                    // them, and each pair is compared by its literal texts.
                                    using (OleDbCommand answerIdCommand2 = new OleDbCommand("SELECT AnswerId FROM Answer WHERE QuestionId = " + destQuestionId, destConnection))
                                    {
                                        using OleDbDataReader answerIdCommandReader1 = answerIdCommand1.ExecuteReader();
                                        using OleDbDataReader answerIdCommandReader2 = answerIdCommand2.ExecuteReader();
                                        while (answerIdCommandReader1.Read())
                                        {
                                            int answerId1 = (int)answerIdCommandReader1["AnswerId"];
                                            // A destination question with fewer answers than its
                                            // source fails the check.
                                            if (!answerIdCommandReader2.Read())
                                            {
                                                return false;
                                            }
                                            int answerId2 = (int)answerIdCommandReader2["AnswerId"];

                                            //Compare answer languages names
                                            using (OleDbCommand answerTextCommand1 = new OleDbCommand("SELECT LiteralText FROM Literal WHERE AnswerId = " + answerId1, sourceConnection))
                                            {
                                                // Same subset rule as for question texts, applied to
                                                // each paired answer: every source text must appear
                                                // among the destination answer's texts.
                                                using (OleDbCommand answerTextCommand2 = new OleDbCommand("SELECT LiteralText FROM Literal WHERE AnswerId = " + answerId2, destConnection))
                                                {
                                                    using OleDbDataReader answerTextCommandReader1 = answerTextCommand1.ExecuteReader();
                                                    using OleDbDataReader answerTextCommandReader2 = answerTextCommand2.ExecuteReader();

                                                    List<string> sourceLiteralText = new List<string>();
                                                    List<string> destLiteralText = new List<string>();

                                                    while (answerTextCommandReader1.Read())
                                                    {
                                                        sourceLiteralText.Add((string)answerTextCommandReader1["LiteralText"]);
                                                    }
                                                    while (answerTextCommandReader2.Read())
                                                    {
                                                        destLiteralText.Add((string)answerTextCommandReader2["LiteralText"]);
                                                    }
                                                    foreach (string literal in sourceLiteralText)
                                                    {
                                                        if (!destLiteralText.Contains(literal))
                                                        {
                                                            return false;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Reached only when every variable question passed all its checks.
                            questionVarCodeReader1.Close();
                            questionVarCodeReader2.Close();
                        }
                    }
                    destConnection.Close();
                }
                sourceConnection.Close();
            }
            // True only when the template ids, the question counts and every paired variable
            // question and answer matched.
            return true;
        }

        /// <summary>
        /// Imports the study.
        /// </summary>
        /// <param name="sourceStudyId">The source study identifier.</param>
        /// <param name="destStudyId">The dest study identifier.</param>
        /// <param name="sourceConnectionString">The source connection string.</param>
        /// <param name="destConnectionString">The dest connection string.</param>
        /// <param name="progressProperties">The progress properties.</param>
        public static async Task ImportStudy(int sourceStudyId, int destStudyId, string sourceConnectionString, string destConnectionString, IProgressProperties progressProperties)
        {
            // The body contains no await, so the whole import runs on the calling thread before
            // the returned task completes.
            var sourceConnection = new OleDbConnection(sourceConnectionString);
            var destConnection = new OleDbConnection(destConnectionString);
            destConnection.Open();
            long lastProcessedId;
            // Records the highest SurveyId already in the destination. If the table is empty, max
            // returns a null that does not parse, and lastProcessedId stays 0.
            long.TryParse((new OleDbCommand("SELECT max(SurveyId) from Survey", destConnection).ExecuteScalar()).ToString(), out lastProcessedId);
            destConnection.Close();

            // lastInsertedId is the destination SurveyId of the last survey fully written.
            // startFromId is the source SurveyId of that survey, and -1 means nothing yet, so
            // every source survey qualifies. failedFromId remembers startFromId at the previous
            // failure.
            long lastInsertedId = lastProcessedId;
            long startFromId = -1;
            long? failedFromId = null;
            bool success = false;
            // Each pass resumes after startFromId. A pass that ends without an exception sets
            // success and leaves the loop.
            while (!success)
            {
                try
                {
                    sourceConnection.Open();
                    // Every attempt opens a fresh destination connection, because the catch block
                    // may have replaced or closed the previous one.
                    destConnection = new OleDbConnection(destConnectionString);
                    destConnection.Open();

                    // Maps a question-template/answer-template pair to the destination study's
                    // question and answer ids. It is rebuilt on every attempt from the destination
                    // database.
                    var translationTable = new Dictionary<long, int[]>();
                    using (OleDbCommand translationTableCommand = new OleDbCommand(
                        "SELECT QuestionTemplate.QuestionTemplateId, AnswerTemplate.AnswerTemplateId, Question.QuestionId, Answer.AnswerId " +
                              "FROM((QuestionTemplate    " +
                                    "INNER JOIN AnswerTemplate ON QuestionTemplate.QuestionTemplateId = AnswerTemplate.QuestionTemplateId)    " +
                                    "INNER JOIN Question ON QuestionTemplate.QuestionTemplateId = Question.QuestionTemplateId)    " +
                                    "INNER JOIN Answer ON(Question.QuestionId = Answer.QuestionId) " +
                                    "AND (AnswerTemplate.AnswerTemplateId = Answer.AnswerTemplateId) " +
                              "WHERE (((Question.StudyId)=@StudyId)) " +
                              "ORDER BY  Question.QuestionId, Answer.AnswerId", destConnection))
                    {
                        // Restricts the join to questions of the destination study, so every
                        // mapped id belongs to that study.
                        translationTableCommand.Parameters.AddWithValue("@StudyId", destStudyId);

                        OleDbDataReader translationTableReader = translationTableCommand.ExecuteReader();
                        while (translationTableReader.Read())
                        {
                            // Packs both template ids into one key. For example,
                            // QuestionTemplateId 12 and AnswerTemplateId 345 give 12 * 1000000 +
                            // 345 = 12000345. Keys stay distinct while AnswerTemplateId is below
                            // 1000000.
                            long transKey = (int)translationTableReader["QuestionTemplateId"] * 1000000
                                            + (int)translationTableReader["AnswerTemplateId"];

                            // Element 0 holds the destination QuestionId and element 1 the
                            // destination AnswerId. A repeated key keeps the last row read.
                            translationTable[transKey] = new int[] { (int)translationTableReader["QuestionId"], (int)translationTableReader["AnswerId"] };
                        }
                    }

                    //Get last inserted id
                    using (OleDbCommand copyCommand = new OleDbCommand("SELECT @@Identity", destConnection))
                    {
                        // Surveys are read in ascending SurveyId order after startFromId. This
                        // ordering is what lets startFromId act as a resume point: all surveys up
                        // to it have already been copied.
                        using (OleDbCommand readCommand = new OleDbCommand(
                            "SELECT SurveyId, Code, SurveyDate, IsCompleted FROM Survey WHERE StudyId = @StudyId and SurveyId > "+startFromId+
                            " ORDER BY SurveyId", sourceConnection))
                        {
                            readCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);

                            // Column order Code, SurveyDate, StudyId, IsCompleted matches the
                            // parameter Add order.
                            using (OleDbCommand insertCommand = new OleDbCommand("INSERT INTO Survey (Code, SurveyDate, StudyId, IsCompleted) " +
                                                                                  "VALUES          (?,    ?,           ?,       ?)", destConnection))
                            {
                                OleDbParameter Code = new OleDbParameter("@Code", OleDbType.SmallInt);
                                insertCommand.Parameters.Add(Code);

                                OleDbParameter SurveyDate = new OleDbParameter("@SurveyDate", OleDbType.Date);
                                insertCommand.Parameters.Add(SurveyDate);

                                OleDbParameter StudyId = new OleDbParameter("@StudyId", OleDbType.Integer);
                                insertCommand.Parameters.Add(StudyId);

                                OleDbParameter IsCompleted = new OleDbParameter("@IsCompleted", OleDbType.SmallInt);
                                insertCommand.Parameters.Add(IsCompleted);

                                OleDbDataReader readCommandReader = readCommand.ExecuteReader();

                                int surveyCount=0;
                                // The count covers all surveys of the source study, not only those
                                // after startFromId, and becomes the bar's EndValue.
                                using (OleDbCommand readCounterCommand = new OleDbCommand("SELECT count(SurveyId) FROM Survey WHERE StudyId = @StudyId;", sourceConnection))
                                {
                                    readCounterCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                                    surveyCount=(int)readCounterCommand.ExecuteScalar();
                                }
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    progressProperties.ProgressMessage = "Importando registros:";
                                    progressProperties.EndValue = surveyCount;
                                    progressProperties.ShowProgress = true;
                                }, DispatcherPriority.Send);
                                
                                // Each source survey is copied with its default answers first and
                                // its variable answers second. Only after both are written is it
                                // recorded as done.
                                while (readCommandReader.Read())
                                {
                                    Code.Value = readCommandReader["Code"];
                                    SurveyDate.Value = readCommandReader["SurveyDate"];
                                    StudyId.Value = destStudyId;
                                    IsCompleted.Value = readCommandReader["IsCompleted"];
                                    insertCommand.ExecuteNonQuery();

                                    // Read right after the survey insert, so it is the new
                                    // survey's id. All of its SurveyAnswer rows are linked to it.
                                    int NewSurveyId = (int)copyCommand.ExecuteScalar();
                                    int OriginalId = (int)readCommandReader["SurveyId"];

                                    // Checks whether the source SurveyAnswer table has a
                                    // LanguageId column. An OleDbException means it is absent, and
                                    // 1 is used instead. The check runs once per survey.
                                    OleDbCommand dummyCommand = new OleDbCommand("SELECT TOP 1 LanguageId FROM SurveyAnswer", sourceConnection);
                                    bool userLanguage = true;
                                    //Check if undated Column is present in the database
                                    try
                                    {
                                        dummyCommand.ExecuteScalar();
                                    }
                                    catch (OleDbException)
                                    {
                                        userLanguage = false;
                                    }

                                    // Default (non-variable) answers are identified by template:
                                    // the join to Question supplies QuestionTemplateId and
                                    // IsVariable, and the join to Answer supplies
                                    // AnswerTemplateId.
                                    string query = "SELECT QuestionTemplateId, AnswerTemplateId FROM (SurveyAnswer ";
                                    if (userLanguage)
                                    {
                                        query = "SELECT QuestionTemplateId, AnswerTemplateId, LanguageId FROM (SurveyAnswer ";
                                    }
                                    //Copy Default Records
                                    using (OleDbCommand readSurveyAnswerCommand = new OleDbCommand(
                                        query + "INNER JOIN Question ON SurveyAnswer.QuestionId = Question.QuestionId) " +
                                        "INNER JOIN Answer ON SurveyAnswer.QuestionId = Answer.QuestionId AND SurveyAnswer.AnswerId = Answer.AnswerId " +
                                        "WHERE SurveyId = " + OriginalId + " AND IsVariable = False", sourceConnection))
                                    {
                                        using (OleDbCommand insertSurveyAnswerCommand = new OleDbCommand("INSERT INTO SurveyAnswer (SurveyId, QuestionId, AnswerId, LanguageId) " +
                                                                                              "VALUES          (?,         ?,          ?,        ?)", destConnection))
                                        {
                                            OleDbParameter SurveyId = new OleDbParameter("@SurveyId", OleDbType.Integer);
                                            insertSurveyAnswerCommand.Parameters.Add(SurveyId);

                                            OleDbParameter QuestionId = new OleDbParameter("@QuestionId", OleDbType.Integer);
                                            insertSurveyAnswerCommand.Parameters.Add(QuestionId);

                                            OleDbParameter AnswerId = new OleDbParameter("@AnswerId", OleDbType.Integer);
                                            insertSurveyAnswerCommand.Parameters.Add(AnswerId);

                                            OleDbParameter LanguageId = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                                            insertSurveyAnswerCommand.Parameters.Add(LanguageId);

                                            OleDbDataReader readSurveyAnswerCommandReader = readSurveyAnswerCommand.ExecuteReader();
                                            while (readSurveyAnswerCommandReader.Read())
                                            {
                                                // Same key packing as the translation table. A pair
                                                // with no entry raises KeyNotFoundException, which
                                                // lands in the general catch and triggers cleanup
                                                // and a retry.
                                                long transKey = (int)readSurveyAnswerCommandReader["QuestionTemplateId"] * 1000000
                                                                + (int)readSurveyAnswerCommandReader["AnswerTemplateId"];
                                                SurveyId.Value = NewSurveyId;
                                                // The destination question and answer ids come
                                                // straight from the translation table entry.
                                                QuestionId.Value = translationTable[transKey][0];
                                                AnswerId.Value = translationTable[transKey][1];
                                                LanguageId.Value = userLanguage ? (short)readSurveyAnswerCommandReader["LanguageId"] : 1;
                                                insertSurveyAnswerCommand.ExecuteNonQuery();
                                            }
                                            readSurveyAnswerCommandReader.Close();
                                        }
                                    }
                                    // Variable answers have no template link, so they are matched
                                    // by question Code and by the answer's position within its
                                    // question.
                                    query = "SELECT SurveyAnswer.QuestionId, Code, AnswerId FROM SurveyAnswer ";
                                    if (userLanguage)
                                    {
                                        query = "SELECT SurveyAnswer.QuestionId, Code, AnswerId, LanguageId FROM SurveyAnswer ";
                                    }
                                    using (OleDbCommand readSurveyAnswerCommand = new OleDbCommand(
                                    query + "INNER JOIN Question ON SurveyAnswer.QuestionId = Question.QuestionId " +
                                               "WHERE SurveyId = " + OriginalId + " AND IsVariable = True", sourceConnection))
                                    {
                                        using (OleDbCommand insertSurveyAnswerCommand = new OleDbCommand("INSERT INTO SurveyAnswer (SurveyId, QuestionId, AnswerId, LanguageId) " +
                                                                                                      "VALUES          (?,         ?,        ?,        ?)", destConnection))
                                        {
                                            OleDbParameter SurveyId = new OleDbParameter("@SurveyId", OleDbType.Integer);
                                            insertSurveyAnswerCommand.Parameters.Add(SurveyId);

                                            OleDbParameter QuestionId = new OleDbParameter("@QuestionId", OleDbType.Integer);
                                            insertSurveyAnswerCommand.Parameters.Add(QuestionId);

                                            OleDbParameter AnswerId = new OleDbParameter("@AnswerId", OleDbType.Integer);
                                            insertSurveyAnswerCommand.Parameters.Add(AnswerId);

                                            OleDbParameter LanguageId = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                                            insertSurveyAnswerCommand.Parameters.Add(LanguageId);

                                            OleDbDataReader readSurveyAnswerCommandReader = readSurveyAnswerCommand.ExecuteReader();
                                            while (readSurveyAnswerCommandReader.Read())
                                            {
                                                int destQuestionId = -1;

                                                // Finds the destination question with the same Code
                                                // in the destination study. If there is none,
                                                // ExecuteScalar returns null and the int cast throws
                                                // NullReferenceException, which is rethrown without
                                                // a retry.
                                                using (OleDbCommand query1 = new OleDbCommand("SELECT QuestionId FROM Question WHERE StudyId = ? AND Code = ?", destConnection))
                                                {
                                                    query1.Parameters.AddWithValue("@StudyId", destStudyId);
                                                    query1.Parameters.AddWithValue("@Code", readSurveyAnswerCommandReader["Code"]);
                                                    destQuestionId = (int)query1.ExecuteScalar();
                                                }

                                                // Stays 0 when the recorded AnswerId is not among
                                                // the source question's answers.
                                                int destAnswerId = 0;

                                                using (OleDbCommand query1 = new OleDbCommand("SELECT AnswerId FROM Answer WHERE QuestionId = ? ORDER BY AnswerId", sourceConnection))
                                                {
                                                    query1.Parameters.AddWithValue("@QuestionId", readSurveyAnswerCommandReader["QuestionId"]);
                                                    using (OleDbCommand query2 = new OleDbCommand("SELECT AnswerId FROM Answer WHERE QuestionId = " + destQuestionId + " ORDER BY AnswerId", destConnection))
                                                    {
                                                        using OleDbDataReader sourceAnswerIds = query1.ExecuteReader();
                                                        using OleDbDataReader destAnswerIds = query2.ExecuteReader();
                                                        // Walks the source and destination answer lists in
                                                        // AnswerId order, side by side. For example, source
                                                        // answers 40, 41 and 42 with 41 recorded, against
                                                        // destination answers 90, 91 and 92, give 91.
                                                        while (sourceAnswerIds.Read())
                                                        {
                                                            destAnswerIds.Read();
                                                            if ((int)sourceAnswerIds["AnswerId"] == (int)readSurveyAnswerCommandReader["AnswerId"])
                                                            {
                                                                destAnswerId = (int)destAnswerIds["AnswerId"];
                                                            }
                                                        }
                                                    }
                                                }

                                                SurveyId.Value = NewSurveyId;
                                                QuestionId.Value = destQuestionId;
                                                AnswerId.Value = destAnswerId;
                                                // LanguageId is taken from the source row when the
                                                // column exists, otherwise 1.
                                                LanguageId.Value = userLanguage ? (short)readSurveyAnswerCommandReader["LanguageId"] : 1;
                                                insertSurveyAnswerCommand.ExecuteNonQuery();
                                            }
                                            readSurveyAnswerCommandReader.Close();
                                        }
                                    }
                                    // Both markers move only after the survey and all its answers
                                    // are written. A failure partway through a survey therefore
                                    // rolls back to this point.
                                    startFromId = OriginalId;
                                    lastInsertedId = NewSurveyId;
                                    
                                    // EndValue is set again here, and StartingValue is incremented
                                    // once per completed survey.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        progressProperties.EndValue = surveyCount;
                                        progressProperties.StartingValue ++;

                                    }, DispatcherPriority.Send);
                                }
                                readCommandReader.Close();
                                // Reached only after the reader is exhausted, which ends the retry
                                // loop.
                                success = true;
                            }
                        }
                    }
                    destConnection.Close();
                    sourceConnection.Close();
                }
                catch (NullReferenceException ex)
                {
                    // A NullReferenceException is rethrown with the same message and skips the
                    // delete-and-retry path. The finally block still closes both connections.
                    throw new NullReferenceException(ex.Message);
                }
                catch (Exception ex)
                {
                    // The failure is logged through App.LogCurrentException before the partial
                    // rows are cleaned up.
                    App.LogCurrentException(ex);
                    if (destConnection.State == ConnectionState.Open)
                    {
                        destConnection.Close();
                    }
                    // A new connection is opened for the cleanup, because the one in use may be
                    // the one that failed.
                    destConnection = new OleDbConnection(destConnectionString);
                    destConnection.Open();
                    // Removes every Survey and SurveyAnswer row above lastInsertedId. For example,
                    // with a baseline of 500, surveys 501 to 503 complete and a failure inside
                    // 504, rows above 503 are deleted and the next pass resumes after the last
                    // source survey copied.
                    OleDbCommand deleteCommand = new OleDbCommand("DELETE * FROM Survey WHERE Surveyid > " + lastInsertedId, destConnection);
                    deleteCommand.ExecuteNonQuery();
                    new OleDbCommand("DELETE * FROM SurveyAnswer WHERE SurveyId > " + lastInsertedId, destConnection).ExecuteNonQuery();
                    //Retry only if the import went on since the last error
                    if (failedFromId == startFromId) throw;
                    // A second failure at the same startFromId rethrows, so the loop retries only
                    // when at least one survey was completed since the previous failure. The first
                    // failure always retries, because failedFromId starts as null.
                    failedFromId = startFromId;
                }
                finally
                {
                    // Runs on success, on retry and on rethrow alike, so neither connection is
                    // left open between attempts.
                    if (sourceConnection.State == ConnectionState.Open)
                    {
                        sourceConnection.Close();
                    }
                    if (destConnection.State == ConnectionState.Open)
                    {
                        destConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the study.
        /// </summary>
        /// <param name="sourceStudyId">The source study identifier.</param>
        /// <param name="sourceConnectionString">The source database connection string.</param>
        /// <param name="progressProperties">The progress properties.</param>
		public static void DeleteStudy(int sourceStudyId, string sourceConnectionString, IProgressProperties progressProperties = null)
        {
            // progressProperties is optional. With null, the deletion runs without touching the
            // UI.
            if(progressProperties!=null) { Application.Current.Dispatcher.Invoke(() =>
            {
                progressProperties.IsIndeterminated = true;
                progressProperties.ShowProgress = true;
                progressProperties.ProgressMessage = "Borrando estudio ...";
            }, DispatcherPriority.Send); }
            using (OleDbConnection sourceConnection = new OleDbConnection(sourceConnectionString))
            {
                // The study is marked Deleting with population 0 before any row is removed. If a
                // later delete throws, the study stays Deleting with part of its data gone.
                sourceConnection.Open();

                //Set study as deleting
                UpdateStudyPopulationAndState(sourceConnection, sourceStudyId, 0, StudyState.Deleting);

                //Delete study languages
                OleDbCommand studyCommand = new OleDbCommand("DELETE StudyLanguage.* FROM StudyLanguage WHERE StudyId = @StudyId", sourceConnection);
                // Every statement has the single StudyId parameter, so positional binding cannot
                // misplace it.
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                studyCommand.ExecuteNonQuery();

                //Delete study literal
                studyCommand = new OleDbCommand("DELETE Literal.* FROM Literal WHERE StudyId = @StudyId", sourceConnection);
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                // Removes the study-level literals, the ones linked directly by StudyId.
                studyCommand.ExecuteNonQuery();

                //Delete Question Literals
                studyCommand = new OleDbCommand("DELETE Literal.* FROM Literal WHERE EXISTS(SELECT 1 FROM Question WHERE Question.QuestionId = Literal.QuestionId AND Question.StudyId = @StudyId)", sourceConnection);
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                // Question literals are found by joining through Question, so this has to run
                // before the study's Question rows are deleted. Otherwise the EXISTS test would
                // match nothing.
                studyCommand.ExecuteNonQuery();

                //Delete Answer Literals
                studyCommand = new OleDbCommand("DELETE Literal.* FROM Literal WHERE EXISTS(SELECT 1 FROM Question INNER JOIN Answer ON Question.QuestionId = Answer.QuestionId WHERE Answer.AnswerId = Literal.AnswerId AND Question.StudyId = @StudyId)", sourceConnection);
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                // Answer literals are found through Answer and Question, so both tables must still
                // hold this study's rows at this point.
                studyCommand.ExecuteNonQuery();

                //Delete SurveyAnswers
                studyCommand = new OleDbCommand("DELETE SurveyAnswer.* FROM SurveyAnswer WHERE EXISTS(SELECT 1 FROM Question INNER JOIN Answer ON Answer.QuestionId = Question.QuestionId WHERE Answer.AnswerId = SurveyAnswer.AnswerId AND Question.StudyId = @StudyId)", sourceConnection);
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                // SurveyAnswer rows are found through their Answer, so they are removed before the
                // answers are.
                studyCommand.ExecuteNonQuery();

                //Delete Question Answers
                studyCommand = new OleDbCommand("DELETE Answer.* FROM Answer WHERE EXISTS(SELECT 1 FROM Question WHERE Question.QuestionId = Answer.QuestionId AND Question.StudyId = @StudyId)", sourceConnection);
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                // Answers are found through their Question, so they are removed before the
                // questions are.
                studyCommand.ExecuteNonQuery();

                //Delete Questions
                studyCommand = new OleDbCommand("DELETE Question.* FROM Question WHERE Question.StudyId = @StudyId", sourceConnection);
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                // Questions are deleted only after every row that is reached through them has
                // gone.
                studyCommand.ExecuteNonQuery();

                //Delete TestRecords
                studyCommand = new OleDbCommand("DELETE Survey.* FROM Survey WHERE Survey.StudyId = @StudyId", sourceConnection);
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                // Surveys are removed after their SurveyAnswer rows, which were reached through
                // Answer above.
                studyCommand.ExecuteNonQuery();

                //Delete Study
                studyCommand = new OleDbCommand("DELETE Study.* FROM Study WHERE Study.StudyId = @StudyId", sourceConnection);
                studyCommand.Parameters.AddWithValue("@StudyId", sourceStudyId);
                // The Study row goes last, after every row that referenced it.
                studyCommand.ExecuteNonQuery();
            }
        }
        #endregion

        #region Create Study Methods

        /// <summary>
        /// Gets a list of question templates by study template.
        /// </summary>
        /// <param name="studyTemplateId">The study template identifier.</param>
        /// <param name="destConnectionString">The destination database connection string.</param>
        /// <returns>A list with all the question templates associated to the study template.</returns>
        public static List<QuestionTemplate> GetQuestionTemplates(int? studyTemplateId, string destConnectionString)
        {
            // Returns an empty list when no template rows belong to studyTemplateId.
            List<QuestionTemplate> questionTemplates = new List<QuestionTemplate>();
            using (OleDbConnection destConnection = new OleDbConnection(destConnectionString))
            {
                destConnection.Open();
                // SELECT * is read by ordinal below, so the order of the QuestionTemplate columns
                // matters.
                using (OleDbCommand questionTemplatesCommand = new OleDbCommand("SELECT * FROM QuestionTemplate WHERE QuestionTemplate.StudyTemplateId = @studyTemplateId", destConnection))
                {
                    questionTemplatesCommand.Parameters.AddWithValue("@studyTemplateId", studyTemplateId);
                    OleDbDataReader questionTemplateReader = questionTemplatesCommand.ExecuteReader();
                    while (questionTemplateReader.Read())
                    {
                        // Ordinals are read as 0 = id (Int32), 1 = Code (string), 2 = Order
                        // (Int16) and 4 = FactorId (nullable Int16). Column 3 is skipped, and
                        // StudyTemplateId is taken from the argument instead.
                        questionTemplates.Add(new QuestionTemplate
                        {
                            QuestionTemplateId = questionTemplateReader.GetInt32(0),
                            Code = questionTemplateReader.GetString(1),
                            Order = questionTemplateReader.GetInt16(2),
                            StudyTemplateId = studyTemplateId,
                            FactorId = questionTemplateReader.IsDBNull(4) ? new short?() : questionTemplateReader.GetInt16(4)
                        });
                    }
                    questionTemplateReader.Close();
                }
            }
            return questionTemplates;
        }

        /// <summary>
        /// Inserts the questions from question templates into the database.
        /// </summary>
        /// <param name="questionTemplates">A list with question templates.</param>
        /// <param name="studyId">The study identifier.</param>
        /// <param name="destConnectionString">The destination database connection string.</param>
        public static void InsertQuestionsFromQuestionTemplates(List<QuestionTemplate> questionTemplates, int studyId, string destConnectionString)
        {

            // One connection serves every template. A new insert command is built for each
            // template.
            using (OleDbConnection destConnection = new OleDbConnection(destConnectionString))
            {
                destConnection.Open();
                foreach (QuestionTemplate questionTemplate in questionTemplates)
                {
                    // Parameter Add order below matches the column list Code, [Order], StudyId,
                    // FactorId, IsVariable, QuestionTemplateId.
                    using (OleDbCommand copyManyQuestionCommand = new OleDbCommand("INSERT INTO Question (Code, [Order], StudyId, FactorId, IsVariable, QuestionTemplateId) " +
                                                                                               "VALUES (?, ?, ?, ?, ?, ?)", destConnection))
                    {
                        OleDbParameter newCode = new OleDbParameter("@Code", OleDbType.VarChar);
                        copyManyQuestionCommand.Parameters.Add(newCode);

                        OleDbParameter newOrder = new OleDbParameter("@Order", OleDbType.SmallInt);
                        copyManyQuestionCommand.Parameters.Add(newOrder);

                        OleDbParameter newStudyId = new OleDbParameter("@StudyId", OleDbType.Integer);
                        copyManyQuestionCommand.Parameters.Add(newStudyId);

                        OleDbParameter newFactorId = new OleDbParameter("@FactorId", OleDbType.SmallInt);
                        copyManyQuestionCommand.Parameters.Add(newFactorId);

                        OleDbParameter isVariableQuestion = new OleDbParameter("@IsVariable", OleDbType.Boolean);
                        copyManyQuestionCommand.Parameters.Add(isVariableQuestion);

                        OleDbParameter questionTemplateId = new OleDbParameter("@QuestionTemplateId", OleDbType.Integer);
                        copyManyQuestionCommand.Parameters.Add(questionTemplateId);

                        newCode.Value = questionTemplate.Code;
                        newOrder.Value = questionTemplate.Order;
                        newStudyId.Value = studyId;
                        // A null FactorId is written as DBNull.Value, so the column receives a
                        // database null.
                        if (questionTemplate.FactorId != null)
                        {
                            newFactorId.Value = questionTemplate.FactorId;
                        }
                        else
                        {
                            newFactorId.Value = DBNull.Value;
                        }
                        // Every question created from a template is non-variable and keeps its
                        // QuestionTemplateId. InsertAnswers and InsertQuestionLiterals join on
                        // that id later.
                        isVariableQuestion.Value = false;
                        questionTemplateId.Value = questionTemplate.QuestionTemplateId;

                        copyManyQuestionCommand.ExecuteNonQuery();
                    }

                }
                destConnection.Close();
            }
        }

        /// <summary>
        /// Inserts the answers into the study.
        /// </summary>
        /// <param name="studyId">The study identifier.</param>
        /// <param name="destConnectionString">The destination database connection string.</param>
        public static void InsertAnswers(int studyId, string destConnectionString)
        {
            // Creates one Answer row for every pair of a study question and an answer template of
            // that question's template. The questions must already exist, for example from
            // InsertQuestionsFromQuestionTemplates.
            using (OleDbConnection destConnection = new OleDbConnection(destConnectionString))
            {
                destConnection.Open();

                using (OleDbCommand answerCommand = new OleDbCommand(
                    "INSERT INTO Answer (Weight, QuestionId, AnswerTemplateId) VALUES (?, ?, ?)",
                    destConnection))
                {
                    OleDbParameter weight = new OleDbParameter("@Weight", OleDbType.SmallInt);
                    answerCommand.Parameters.Add(weight);
                    OleDbParameter questionId = new OleDbParameter("@QuestionId", OleDbType.Integer);
                    answerCommand.Parameters.Add(questionId);
                    OleDbParameter answerTemplateId = new OleDbParameter("@AnswerTemplateId", OleDbType.Integer);
                    answerCommand.Parameters.Add(answerTemplateId);
                    // The join on QuestionTemplateId yields one row per question and
                    // answer-template pair. For example, 2 questions whose template has 5 answer
                    // templates produce 10 answers.
                    using (OleDbCommand duplicateAnswerCommand = new OleDbCommand(
                        "SELECT AnswerTemplate.AnswerTemplateId, " +
                        "AnswerTemplate.Weight, Question.QuestionId FROM " +
                        "AnswerTemplate INNER JOIN Question " +
                        "ON AnswerTemplate.QuestionTemplateId = " +
                        "Question.QuestionTemplateId WHERE Question.StudyId = " +
                        studyId, destConnection))
                    {

                        OleDbDataReader copyAnswerReader = duplicateAnswerCommand.ExecuteReader();
                        while (copyAnswerReader.Read())
                        {
                            answerTemplateId.Value = copyAnswerReader.GetInt32(0);
                            // A null template weight is passed on as DBNull.Value, and any other
                            // weight is read as Int16.
                            weight.Value = copyAnswerReader.IsDBNull(1) ? (object)DBNull.Value : copyAnswerReader.GetInt16(1);
                            questionId.Value = copyAnswerReader.GetInt32(2);
                            answerCommand.ExecuteNonQuery();
                        }
                    }
                }
                destConnection.Close();
            }
        }

        /// <summary>
        /// Inserts the question literals at the specified study.
        /// </summary>
        /// <param name="studyId">The study identifier.</param>
        /// <param name="languageId">The language identifier.</param>
        /// <param name="destConnectionString">The dest connection string.</param>
        public static void InsertQuestionLiterals(int studyId, int languageId, string destConnectionString)
        {
            // Copies the template literals of one language to the study's questions. It relies on
            // Question rows that carry a QuestionTemplateId.
            using (OleDbConnection destConnection = new OleDbConnection(destConnectionString))
            {
                destConnection.Open();

                using (OleDbCommand command = new OleDbCommand(
                                "INSERT INTO Literal (LanguageId, LiteralText, QuestionId) VALUES (?, ?, ?)",
                                destConnection))
                {
                    OleDbParameter newLanguageId = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                    command.Parameters.Add(newLanguageId);

                    OleDbParameter newLiteralText = new OleDbParameter("@LiteralText", OleDbType.VarChar);
                    command.Parameters.Add(newLiteralText);

                    OleDbParameter newQuestionId = new OleDbParameter("@QuestionId", OleDbType.Integer);
                    command.Parameters.Add(newQuestionId);

                    // DISTINCT yields one row per question and text. A template with two different
                    // texts in the same language gives that question two Literal rows.
                    using (OleDbCommand readCommand = new OleDbCommand(
                        @" SELECT DISTINCT q.QuestionId, l.LiteralText
                           FROM Question q INNER JOIN Literal 
                           l ON q.QuestionTemplateId = l.QuestionTemplateId 
                           WHERE q.StudyId  = @StudyId AND l.LanguageId = @LanguageId",
                        destConnection))
                    {
                        // The parameters are added in the order StudyId, LanguageId, which matches
                        // the order of the markers in the WHERE clause.
                        readCommand.Parameters.AddWithValue("@StudyId", studyId);
                        readCommand.Parameters.AddWithValue("@LanguageId", languageId);

                        OleDbDataReader readCommandReader = readCommand.ExecuteReader();
                        while (readCommandReader.Read())
                        {
                            // Every inserted literal uses the requested languageId rather than a
                            // value read from the template row.
                            newLanguageId.Value = languageId;
                            newLiteralText.Value = readCommandReader["LiteralText"];
                            newQuestionId.Value = readCommandReader["QuestionId"];
                            command.ExecuteNonQuery();
                        }
                        readCommandReader.Close();
                    }
                }
                destConnection.Close();
            }
        }

        /// <summary>
        /// Inserts the answers literals for a specified study.
        /// </summary>
        /// <param name="studyId">The study identifier.</param>
        /// <param name="languageId">The language identifier.</param>
        /// <param name="destConnectionString">The destination database connection string.</param>
        public static void InsertAnswersLiterals(int studyId, int languageId, string destConnectionString)
        {
            // Copies the answer-template literals of one language to the study's answers. It
            // relies on Answer rows created by InsertAnswers.
            using (OleDbConnection destConnection = new OleDbConnection(destConnectionString))
            {
                destConnection.Open();
                using (OleDbCommand command = new OleDbCommand(
                    "INSERT INTO Literal (LanguageId, LiteralText, AnswerId) " +
                    "VALUES (?, ?, ?)", destConnection))
                {
                    OleDbParameter newLanguageId = new OleDbParameter("@LanguageId", OleDbType.SmallInt);
                    command.Parameters.Add(newLanguageId);

                    OleDbParameter newLiteralText = new OleDbParameter("@LiteralText", OleDbType.VarChar);
                    command.Parameters.Add(newLiteralText);

                    OleDbParameter newAnswerId = new OleDbParameter("@AnswerId", OleDbType.Integer);
                    command.Parameters.Add(newAnswerId);

                    // The join links each answer to its question, restricted to this study, and to
                    // the literals of its AnswerTemplateId. studyId and languageId are ints
                    // concatenated into the text.
                    using (OleDbCommand readCommand = new OleDbCommand(
                                @" SELECT a.AnswerId, a.QuestionId, a.AnswerTemplateId , l.LiteralText
                               FROM Answer a, Question q, Literal l 
                               WHERE q.QuestionId = a.QuestionId 
                               AND a.AnswerTemplateId = l.AnswerTemplateId 
                               AND q.StudyId  = " + studyId + " AND l.LanguageId = " + languageId, destConnection))
                    {
                        OleDbDataReader readCommandReader = readCommand.ExecuteReader();
                        while (readCommandReader.Read())
                        {
                            newLanguageId.Value = languageId;
                            newLiteralText.Value = readCommandReader["LiteralText"];
                            // Each literal row is linked to the concrete answer, not to the
                            // template it came from.
                            newAnswerId.Value = readCommandReader["AnswerId"];

                            command.ExecuteNonQuery();
                        }

                        readCommandReader.Close();
                    }
                }
                destConnection.Close();
            }
        }

        /// <summary>
        /// Inserts the study language.
        /// </summary>
        /// <param name="studyId">The study identifier.</param>
        /// <param name="languageId">The language identifier.</param>
        /// <param name="destConnectionString">The destination database connection string.</param>
        public static void InsertLanguage(int studyId, int languageId, string destConnectionString)
        {
            // Adds one StudyLanguage row. Calling it twice for the same pair inserts a second row
            // unless the table's keys reject it.
            using (OleDbConnection destConnection = new OleDbConnection(destConnectionString))
            {
                destConnection.Open();
                using (OleDbCommand languageCommand = new OleDbCommand(
                    "INSERT INTO " +
                    "StudyLanguage (StudyId, LanguageId) " +
                    "VALUES (?, ?)", destConnection))
                {
                    // Positional binding maps these two values to StudyId and LanguageId in that
                    // order, whatever the parameter names say.
                    languageCommand.Parameters.AddWithValue("@StudyId", studyId);
                    languageCommand.Parameters.AddWithValue("@Language", languageId);
                    languageCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sets Population and State together on the caller's connection, which must already be
        /// open. This method neither opens nor closes it. DuplicateStudy and DeleteStudy call it.
        /// </summary>
        public static void UpdateStudyPopulationAndState(OleDbConnection connection, int studyId, int population, StudyState state)
        {
            using (OleDbCommand command = new OleDbCommand("UPDATE Study SET Population = @Population, State = @State WHERE StudyId = @StudyId", connection))
            {
                // The Add order Population, State, StudyId follows the order of the markers in the
                // SQL, as OleDb positional binding requires.
                command.Parameters.AddWithValue("@Population", population);
                command.Parameters.AddWithValue("@State", state);
                command.Parameters.AddWithValue("@StudyId", studyId);
                command.ExecuteNonQuery();
            }
        }

        #endregion
    }
}
