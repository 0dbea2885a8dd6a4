/*
 * Runs a true/false safety quiz at most once per local day before a tour starts. It only runs when
 * the DTM checklist setting is on and the tour has at least one DTM component. PerformAction
 * builds one statement per stored question, picking at random between its false statements and its
 * true one. It then steps a single updatable dialog through the questions, blocking a background
 * thread on a private lock until a button command sets a flag. After the last answer it shows the
 * score, asks for a signature and saves a result row, and that row makes later calls on the same
 * local day skip the quiz.
 */
using CyvoTro.Freedom.Data;
using Cyvotro.Common.Services;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using Newtonsoft.Json;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.BeforeNavigateToTour
{
    /// <summary>
    /// PerformAction completes with true on every skip path and after the quiz, so its result never
    /// holds back navigation.
    /// </summary>
    class DtmQuestionController : IBeforeNavigateToTourController
    {
        private readonly ILoggingService _loggingService;
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Seeded in the constructor from the current millisecond, a value from 0 to 999, and
        /// shared by every GetRandom call.
        /// </summary>
        private readonly Random _random;

        public bool IsEnabled
        {
            get
            {
                // The setting is read from the mobile database on each access, so a changed
                // setting applies from the next PerformAction.
                if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("Safety - DTM Checklist", "Enabled"))
                    return true;
                else return false;
            }
        }
        public decimal Priority => 100;

        public string Name => nameof(DtmQuestionController);

        /// <summary>
        /// Held while each question is on screen; the wait loops below release it through
        /// Monitor.Wait while they poll for a button press.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// One of these is picked at random after a right answer and shown above the question's
        /// true statement.
        /// </summary>
        public string[] CorrectStrings = new string[] {
                Resources.AppResources.Correct,
                Resources.AppResources.You_Rock,
                Resources.AppResources.YayYouGotItRight,
                Resources.AppResources.CorrectGoldStarPerformance,
                Resources.AppResources.NahJustKiddingYouGotItRight,
                Resources.AppResources.GoodJobThatsRight,
                Resources.AppResources.ItLookedLikeYouWereGoingToPressTheOtherButton,
            };

        /// <summary>
        /// One of these is shown on its own after a wrong answer; the true statement is not shown
        /// in that case.
        /// </summary>
        public string[] IncorrectStrings = new string[] {
                Resources.AppResources.YouDidntGetItRight,
                Resources.AppResources.Wrong,
                Resources.AppResources.NopeThatsNotTheRightAnswer,
                Resources.AppResources.WrongMaybeYouShouldReadABookOnThisOrSomething,
                Resources.AppResources.HmmmSorryThatIsInCorrect,
                Resources.AppResources.YouHaveChosenPoorly,
                Resources.AppResources.YouGotItWrongThatOneIsTricky,
                Resources.AppResources.IMightHaveSaidTheSameThing,
            };

        /// <summary>
        /// Closing remarks are added to the score only when every answer was right (this list) or
        /// every answer was wrong (AllIncorrectStrings); mixed scores get neither.
        /// </summary>
        public string[] AllCorrectStrings = new string[]{
                Resources.AppResources.NailedIt,
                Resources.AppResources.SuperStarThatIsWhatYouAre,
                Resources.AppResources.ThatLookedEasyNowForTheDifficultPart,
                Resources.AppResources.YouHaveProvenYourKnowledge
        };

        public string[] AllIncorrectStrings = new string[]{
                Resources.AppResources.HmmmThatAintGreat,
                Resources.AppResources.MaybeYouShouldBrushUpOnThat,
                Resources.AppResources.IKnowIKnowThatWasReallyHard,
               Resources.AppResources.WellIWontTellTheBossIfYouDont
        };

        /// <summary>
        /// Index of the feedback line last shown from each list, -1 before the first; they live on
        /// the instance, so the no-repeat check also spans separate PerformAction calls.
        /// </summary>
        int _lastPositiveIndex = -1;
        int _lastNegativeIndex = -1;

        public DtmQuestionController(
            ILoggingService loggingService,
            IDialogService dialogService,
            FreedomContext freedomContext,
            IDatabaseProvider databaseProvider)
        {
            _loggingService = loggingService;
            _dialogService = dialogService;
            _freedomContext = freedomContext;
            _databaseProvider = databaseProvider;
            _random = new Random(DateTime.Now.Millisecond);
        }

        public Task<bool> PerformAction(List<ComponentHeader> components)
        {
            // The work runs through Task.Run because the answer loops block their thread with
            // Monitor.Wait until the user presses a button.
            return Task.Run(async () =>
            {
                if (!IsEnabled) return true;

                // Only components flagged Dtm count; if none are flagged, the quiz is skipped.
                var dtm = components.Where(c => c.Dtm).ToList();

                if (!dtm.Any())
                {
                    _loggingService.Info("Skipping DTM questions because there are no DTM components in this tour");
                    return true;
                }
                else
                {
                    _loggingService.Info("Not skipping DTM question because the following comps are DTM " + string.Join(", ", dtm.Select(d => d.Tag)));
                }


                // Stored dates are marked as UTC and converted to local dates, so a quiz saved
                // late in the evening counts for that local day whatever its UTC date is.
                var filledOutToday = (await _databaseProvider.GetMobileDatabase().DtmQuestions.GetAllResultsAsync()).Where(r => DateTime.SpecifyKind(r.Date, DateTimeKind.Utc).ToLocalTime().Date == DateTime.Today);

                if (filledOutToday.Any())
                {
                    _loggingService.Info("Skipping DTM questions because they have already been filled out today.");
                    return true;
                }
                else
                {
                    _loggingService.Info("Not skipping DTM questions because they have not been filled out today.");
                }


                var questions = await _databaseProvider.GetMobileDatabase().DtmQuestions.GetAllAsync();


                // Each entry holds the statement to judge, whether it is true, and the question's
                // true statement, which is shown with the praise after a right answer.
                var quiz = new List<(string statement, bool isTrue, string bottomText)>();

                foreach (var question in questions)
                {
                    // FalseStatements holds a JSON array of strings; a null or empty array leaves
                    // only the true statement, which is then always the one asked.
                    var falseStatements = JsonConvert.DeserializeObject<List<string>>(question.FalseStatements);

                    if (falseStatements != null && falseStatements.Any())
                    {
                        // count adds one slot for the true statement. With 3 false statements,
                        // count is 4 and GetRandom returns 0 to 3; 3 picks the true statement and
                        // 0 to 2 index the false ones.
                        var count = falseStatements.Count + 1;
                        var selected = GetRandom(count);
                        //if the randomly selected option is the last one, then it chooses the correct answer
                        if (selected == (count - 1))
                        {
                            quiz.Add((question.TrueStatement, true, question.TrueStatement));
                        }
                        else
                        {
                            quiz.Add((falseStatements[selected], false, question.TrueStatement));
                        }
                    }
                    else
                    {
                        quiz.Add((question.TrueStatement, true, question.TrueStatement));
                    }
                }

                // Each stored question adds exactly one entry, so this is reached only when no
                // questions are stored.
                if (!quiz.Any())
                {
                    _loggingService.Info("Skipping DTM questions because there are no DTM questions stored.");
                    return true;
                }

                // i numbers the questions from 1 and also marks the first pass, which is the only
                // one that opens the dialog.
                int i = 1;
                bool next = false;
                var dialog = new UpdatableDialogPackage();

                int right = 0;
                int wrong = 0;

                foreach (var (statement, isTrue, bottomText) in quiz)
                {
                    lock (_lock)
                    {
                        // Stays null until one of the two commands below runs.
                        bool? answer = null;

                        dialog.Title = string.Format(Resources.AppResources.DTMQuestionCount, i, quiz.Count);
                        dialog.MessageTop = statement;
                        dialog.MessageBottom = "";
                        dialog.IsNegativeButtonEnabled = true;
                        dialog.IsNegativeButtonVisible = true;
                        dialog.IsPositiveButtonEnabled = true;
                        dialog.NegativeButtonText = Resources.AppResources.False;
                        dialog.PositiveButtonText = Resources.AppResources.True;
                        dialog.NegativeCommand = new DelegateCommand(() =>
                        {
                            answer = false;
                        });
                        dialog.PositiveCommand = new DelegateCommand(() =>
                        {
                            answer = true;
                        });

                        // ShowUpdatableDialog is called once; later questions reuse the dialog
                        // already on screen by changing its properties.
                        if (i == 1)
                        {
                            _dialogService.ShowUpdatableDialog(dialog);
                        }
                        i++;

                        // Nothing in this class pulses _lock, so this polls: each Wait releases
                        // the lock for up to one second, then rechecks the answer set by a button
                        // command.
                        while (answer == null)
                        {
                            //no answer yet wait for something
                            Monitor.Wait(_lock, 1000);
                        }
                        next = false;
                        // answer is non-null here, so the comparison is true exactly when the
                        // user's choice matches isTrue.
                        if (isTrue == answer)
                        {
                            right++;
                            // Draws again until the index differs from the last praise line, so
                            // the same praise does not appear twice in a row.
                            var rand = GetRandom(CorrectStrings.Length);

                            while (rand == _lastPositiveIndex)
                            {
                               rand = GetRandom(CorrectStrings.Length);
                            }

                            _lastPositiveIndex = rand;
                            dialog.MessageBottom = $"{CorrectStrings[rand]}\n{bottomText}";
                            // With False hidden, the remaining button only moves on through the
                            // new PositiveCommand.
                            dialog.IsNegativeButtonVisible = false;
                            dialog.PositiveCommand = new DelegateCommand(() =>
                            {
                                next = true;
                            });
                            if (statement == quiz.Last().statement && bottomText == quiz.Last().bottomText)
                            {
                                //last question
                                dialog.PositiveButtonText = Resources.AppResources.Sign;
                            }
                            else
                            {
                                dialog.PositiveButtonText = Resources.AppResources.Next;
                            }
                        }
                        else
                        {
                            wrong++;
                            var rand = GetRandom(IncorrectStrings.Length);

                            while (rand == _lastNegativeIndex)
                            {
                                rand = GetRandom(CorrectStrings.Length);
                            }

                            _lastNegativeIndex = rand;
                            dialog.MessageBottom = IncorrectStrings[rand];
                            dialog.IsNegativeButtonVisible = false;
                            dialog.PositiveCommand = new DelegateCommand(() =>
                            {
                                next = true;
                            });
                        }
                        // This runs after either branch, so both right and wrong answers get Sign
                        // on the final entry and Next otherwise; the final entry is found by
                        // matching both the statement and the true statement.
                        if (statement == quiz.Last().statement
                            && bottomText == quiz.Last().bottomText)
                        {
                            //last question
                            dialog.PositiveButtonText = Resources.AppResources.Sign;
                        }
                        else
                        {
                            dialog.PositiveButtonText = Resources.AppResources.Next;
                        }

                        // Polls as above until the Next or Sign button sets next.
                        while (!next)
                        {
                            //sit here while they view the response
                            Monitor.Wait(_lock, 1000);
                        }
                    }
                }
                // The summary step runs under the same lock so that its wait loop can release it
                // through Monitor.Wait.
                lock (_lock)
                {
                    next = false;
                    dialog.Title = Resources.AppResources.PleaseSign;
                    // right + wrong equals the number of quiz entries, which is at least one here;
                    // for 2 right out of 3, the percentage 66.666 rounds to 66.7.
                    dialog.MessageTop = string.Format(Resources.AppResources.ScoreRightAnswers, right, right + wrong, Math.Round((right / ((double)right + (double)wrong) * 100), 1));
                    if (wrong == 0)
                    {
                        var rand = AllCorrectStrings[GetRandom(AllCorrectStrings.Length)];
                        dialog.MessageTop += "\n\n" + rand;
                    }
                    else if (right == 0)
                    {
                        var rand = AllIncorrectStrings[GetRandom(AllIncorrectStrings.Length)];
                        dialog.MessageTop += "\n\n" + rand;
                    }
                    dialog.MessageBottom = Resources.AppResources.PleaseSignYourName;
                    // The signature pad appears only on this final step; what is drawn is read
                    // from dialog.Signature when the result is saved.
                    dialog.IsSignatureVisible = true;
                    dialog.IsNegativeButtonVisible = false;
                    dialog.PositiveButtonText = Resources.AppResources.Done;
                    dialog.PositiveCommand = new DelegateCommand(() =>
                    {
                        next = true;
                    });

                    next = false;

                    while (!next)
                    {
                        //sit here while they view the response
                        Monitor.Wait(_lock, 1000);
                    }

                    // Closed only after Done is pressed, and before the result row is written.
                    dialog.Close();
                }

                // Stored with a UTC date, which today's check above converts to local time.
                await _databaseProvider.GetMobileDatabase().DtmQuestions.InsertAsync(new DtmQuestionResults
                {
                    Id = Guid.NewGuid(),
                    ChateauUserId = _freedomContext.CurrentTech.Id,
                    Date = DateTime.UtcNow,
                    QuestionsAsked = (wrong + right),
                    QuestionsCorrect = right,
                    Signature = dialog.Signature
                });
                return true;
            });
        }


        /// <summary>
        /// Returns 0 to max - 1, and max 0 throws DivideByZeroException. Before the draw it
        /// discards a varying number of values, because the loop bound is redrawn on each pass as
        /// _random.Next of the current millisecond; when that millisecond is 0, nothing is skipped.
        /// </summary>
        public int GetRandom(int max)
        {
            var counter = 0;

            while(counter < _random.Next(DateTime.Now.Millisecond))
            {
                //Loop a random number of times
                _random.Next();
                counter++;
            }

            // _random.Next() is never negative, so the remainder lies between 0 and max - 1; with
            // max 7, a draw of 100 gives 2.
            return _random.Next() % max;
        }
    }
}
