/*
 * Runs a triangle odor test in rounds. In each round three presentations (blank, sample and
 * reference) are shuffled and given in turn to the seats that the current panel mapping assigns to
 * sample or reference. Seat keypad replies arrive in EvaluateIncomingReply, which records a forced
 * choice code and, in the boundary variant, a per-seat bitmask of the presentations answered.
 * HasAllReplies checks both, and the all-replies signal can come from a reply or from
 * HandleStepByStepMethod. TaskMethod must run first: it sets _currentStep, advances StartStep and
 * creates the reply flags that later calls rely on, and ManualCleanUp depends on that advanced
 * StartStep.
 */
using EvoControl.Dialogs;
using EvoControl.UserInterface;
using EvoControl.ViewModels;
using Olfactometer;
using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.TouchInterface;

namespace EvoControl.Measurement.Scripting
{
    public class TriangularBagScript : MeasurementScriptBase
    {
        #region Fields

        /// <summary>
        /// Index into Session.Series and into each panelist's reply list for the step being run;
        /// TaskMethod copies it from StartStep.
        /// </summary>
        private int _currentStep;

        /// <summary>
        /// Per-seat bitmask of answered presentations: bit 1 for presentation 0, 2 for 1 and 4 for
        /// 2, so 7 means all three are answered. TaskMethod recreates it, and the boundary variant
        /// dereferences it with the null-forgiving operator, so it must exist first.
        /// </summary>
        private Dictionary<int, int>? _didReplyForPresentationFlags;

        /// <summary>
        /// The order of these three entries is reshuffled each round; its positions become the
        /// presentation indices shown on the keypads.
        /// </summary>
        private readonly List<PresentationType> _presentationList = new();

        #endregion Fields

        #region Constructors

        public TriangularBagScript(SessionViewModel session, Olfactometer.Base.Device device, AnalysisViewModel analysis)
            : base(session, analysis, device)
        {
            Name = "Triangular Odor Bag";
            // The Mini variant needs the extra valve and also runs a fixed two rounds in
            // TaskMethod.
            NeedsExtraValve = Olfactometer.MetaData.Variant == DeviceVariant.Mini;

            CustomEndOfRoundHandling = true;

            // for defining the number of presentations per round
            _presentationList.Add(PresentationType.Blank);
            _presentationList.Add(PresentationType.Sample);
            _presentationList.Add(PresentationType.Reference);
        }

        #endregion Constructors

        #region Methods

        public override StepByStepMethodAction HandleStepByStepMethod(UserInterfaceHost mainWindow)
        {
            // If every reply came in before the pause, the all-replies signal is raised before the
            // modal dialog opens rather than being missed. Reply windows are closed after the
            // dialog returns, and the user's chosen action is passed back.
            var w = new PausedForcedChoiceDialog(this, Olfactometer) { Owner = mainWindow };
            //do we already have all replies because script was paused after
            //the last reply was entered?
            if (HasAllReplies())
            {
                OnAllRepliesReceived();
            }

            w.ShowDialog();
            EndAllReplyWindows();

            return w.ActionToTake;
        }

        private bool HasAllReplies()
        {
            // The boundary variant needs a forced choice code from every panelist and a full flag
            // value of 7 from every seat. Otherwise a forced choice code above 0 for the current
            // step is enough.
            if (Properties.Settings.Default.triangle_bag_boundary_variant)
            {
                /* There is a third way of how the reply is done and we need to have replies from everyone but we also need to make
                 * sure that every subject has 2 replies given.
                 * NOTE: It is imperative that the FC code is given first THEN the boundary replies. Otherwise this won't run correctly..*/
                bool allHaveForcedChoice = Analysis.CurrentRound!.All(panelistReplies => panelistReplies[_currentStep].ForcedChoiceCode > 0);
                bool allPresentationsAnswered = _didReplyForPresentationFlags!.Values.All(v => v == 7);
                return allHaveForcedChoice && allPresentationsAnswered;
            }
            else
            {
                return Analysis.CurrentRound!.All(panelistReplies => panelistReplies[_currentStep].ForcedChoiceCode > 0);
            }
        }
        protected override void EvaluateIncomingReply(SingleResponse responseTab, SeatButtonPressedEventArgs seatEvent)
        {
            // The button code packs two fields. The low two bits are the boundary reply and bits 2
            // to 9 are the presentation index. For ButtonCode 9 (0b1001), boundaryReply is 1 and
            // replyMask is 2, which maps to flag 4.
            int boundaryReply = seatEvent.ButtonCode & 0b11;
            int replyMask = (seatEvent.ButtonCode >> 2) & 0xFF;

            // Presentation indices above 2 map to 0, so OR-ing them in leaves the seat's flags
            // unchanged.
            int asBoundaryFlag = replyMask switch
            {
                0 => 1,
                1 => 2,
                2 => 4,
                _ => 0,
            };

            //did we even get a new reply for the currently active presentation? There are a total of 3 presentations per round!
            if (Properties.Settings.Default.triangle_bag_boundary_variant && _didReplyForPresentationFlags!.ContainsKey(seatEvent.Seat))
            {
                Logger.Information("mask is {Mask}, seat key current flag {DidReplyForPresentationFlag}, mask flag is {MaskFlag}",
                    replyMask,
                    _didReplyForPresentationFlags[seatEvent.Seat],
                    asBoundaryFlag);

                // OR-ing makes repeated replies to the same presentation harmless; only new
                // presentations add bits.
                _didReplyForPresentationFlags[seatEvent.Seat] |= asBoundaryFlag;

                // Only a reply to the presentation with the sample sets the FC response:
                if (responseTab.PresentationWithSample == replyMask)
                {
                    responseTab.ForcedChoiceCode = ASTM.GetFCCodeForASTM(boundaryReply, replyMask, responseTab.PresentationWithSample);
                }

                // This is the quick decision whether someone is finished with the item.
                if (_didReplyForPresentationFlags[seatEvent.Seat] == 7)
                {
                    // A seat that has answered all three presentations gets the received note. A
                    // partial seat is unlocked again so it can keep answering.
                    Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Properties.Resources.ResponseReceivedNote, seatEvent.Seat);
                }
                else
                {
                    //if someone is not done yet with this sample then the header of the seatPanel should not indicate it
                    Olfactometer.SeatAggregate.ChangePanelPropertySingle("root", "locked", "false", seatEvent.Seat);
                }

            }
            else
            {
                //Only one reply is needed.
                Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Properties.Resources.ResponseReceivedNote, seatEvent.Seat);
                // This branch also handles a boundary-variant seat with no flag entry, where a
                // single reply finishes it.
                responseTab.ForcedChoiceCode = ASTM.GetFCCodeForASTM(boundaryReply, replyMask, responseTab.PresentationWithSample);
            }

            if (HasAllReplies())
            {
                OnAllRepliesReceived();
            }

        }

        protected override void EvaluateEndOfReplyWindow(SingleResponse responseTab)
        {
            // Clears the reply flags that TaskMethod's BeginAirPhaseFor callbacks set to true when
            // the window opened.
            responseTab.RepliesToBlank = responseTab.RepliesToSample = false;
        }

        protected override bool CleanUpContinuation()
        {
            SetAirState(false);

            Olfactometer.DilutionSystem.SetToBlank(true);

            // -1 clears the air-on highlight on the top view, as is done after each presentation.
            Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");

            OnEvoMessageEvent("");

            Pause(500);

            return true;
        }

        protected override bool TaskMethod()
        {

            // The first round's mapping is either random or the one for seat 0; later rounds take
            // the next clockwise mapping.
            PanelMotorMapping lastMapping = Properties.Settings.Default.randomize_start
                ? Olfactometer.PanelSelect.GetRandomMapping()
                : Olfactometer.PanelSelect.GetMappingForSeat(0);
            // Every panel seat starts with no presentations answered. Seat is cast with the
            // null-forgiving operator, so each panelist must have a seat.
            _didReplyForPresentationFlags = new();
            foreach (var p in Session.Panel)
            {
                _didReplyForPresentationFlags[(int)p.Seat!] = 0;
            }

            //this is new - remove the 4th button on the keypad
            Olfactometer.SeatAggregate.ChangePanelProperty("root", "astmCount", "3");

            EvoPrepare("astm", Name);

            Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");

            // StartStep is advanced past the step being run, or set to -1 when it is out of range.
            // For StartStep 2 with five series, _currentStep is 2 and StartStep becomes 3.
            // ManualCleanUp undoes this with StartStep - 1.
            _currentStep = StartStep;

            if (StartStep >= 0 && StartStep < Session.Series.Count)
            {
                StartStep = StartStep + 1;
            }
            else
            {
                StartStep = -1;
            }

            var currentDilution = Session.Series[_currentStep];
            SetAirState(true);
            Pause(500);

            //The number of rounds we have
            int roundCount = Olfactometer.MetaData.Variant == DeviceVariant.Mini
                ? 2
                : Olfactometer.PanelCount / 2;

            for (int i = 0; i < roundCount; i++)
            {
                PresentationShuffle.Shuffle(_presentationList);

                // Positions are 0 to 2 in the shuffled order. Each seat group's correct answer is
                // the position of its own odd presentation: the sample for sample seats and the
                // reference for reference seats.
                var positionOfSamplePresentation = _presentationList.FindIndex(x => x == PresentationType.Sample);
                var positionOfReferencePresentation = _presentationList.FindIndex(x => x == PresentationType.Reference);

                var allSeats = lastMapping.AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference);
                var sampleSeats = lastMapping.AllSeatsWithPresentationOfType(PresentationType.Sample);
                var referenceSeats = lastMapping.AllSeatsWithPresentationOfType(PresentationType.Reference);

                // Both groups open reply windows for the current step, and each callback stores
                // the target position and marks the response as accepting replies.
                BeginAirPhaseFor(sampleSeats, _currentStep, (resp) =>
                {
                    resp.PresentationWithSample = positionOfSamplePresentation;
                    resp.RepliesToBlank = resp.RepliesToSample = true;
                });

                BeginAirPhaseFor(referenceSeats, _currentStep, (resp) =>
                {
                    resp.PresentationWithSample = positionOfReferencePresentation;
                    resp.RepliesToBlank = resp.RepliesToSample = true;
                });

                int presentationIndex = 0;

                //bring the panels into the correct state
                if (Properties.Settings.Default.triangle_bag_boundary_variant)
                {
                    Olfactometer.SeatAggregate
                                    .ChangePanelProperty(allSeats, "root", "locked", "false");
                }

                foreach (var presentation in _presentationList)
                {
                    // Tells the keypads which presentation index is active, which is the index a
                    // reply's replyMask carries.
                    Olfactometer.SeatAggregate
                                    .ChangePanelProperty(allSeats, "astmMask", "activePresentation", presentationIndex.ToString());

                    //Move to the proper target and indicate this
                    switch (presentation)
                    {
                        case PresentationType.Sample:
                            //setup the current dilution
                            Olfactometer.DilutionSystem.SetDilution(currentDilution);
                            string textSample = GetPresentationStatusAsString(
                                Olfactometer.PanelSelect.MoveTo(lastMapping.SampleAtSeat), false);
                            OnEvoMessageEvent(new EvoMessageEventArgs() { Message = textSample });
                            break;
                        case PresentationType.Blank:
                            // The blank is sent to the same SampleAtSeat position as the sample,
                            // with the dilution system set to blank.
                            Olfactometer.DilutionSystem.SetToBlank(false);
                            var textAir = 
                                GetPresentationStatusAsString(
                                    Olfactometer.PanelSelect.MoveTo(lastMapping.SampleAtSeat),blankSample: true);
                            OnEvoMessageEvent(new EvoMessageEventArgs() { Message = textAir });
                            break;
                        case PresentationType.Reference:
                            //setup the current dilution
                            Olfactometer.DilutionSystem.SetDilution(currentDilution);
                            string textReference = 
                                GetPresentationStatusAsString(
                                    Olfactometer.PanelSelect.MoveReferenceTo(lastMapping.SampleAtSeat), false);
                            OnEvoMessageEvent(new EvoMessageEventArgs() { Message = textReference });
                            break;
                    }

                    UpdateBreathingTimeIndicator(lastMapping);

                    // The extra 150 ms follows the configured presentation time before the
                    // highlight is cleared.
                    Pause(Session.PresentationTime);
                    Pause(150);

                    Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");

                    presentationIndex++;

                }

                if (!Properties.Settings.Default.triangle_bag_boundary_variant)
                {
                    Olfactometer.SeatAggregate
                                        .ChangePanelProperty(allSeats, "root", "locked", "false");
                    Olfactometer.SeatAggregate
                                        .ChangePanelProperty(allSeats, "header", "text", Properties.Resources.PleaseMakeAChoice);
                }
                else
                {
                    //we need to check if a seat has already replied. Sometimes the respondent can reply very fast.
                    foreach (var seatNr in allSeats)
                    {
                        // Fast seats may already hold 7, and those are not prompted again.
                        if (_didReplyForPresentationFlags.ContainsKey(seatNr))
                        {
                            if (_didReplyForPresentationFlags[seatNr] != 7)
                            {
                                Olfactometer.SeatAggregate
                                  .ChangePanelPropertySingle("header", "text", Properties.Resources.PleaseMakeAChoice, seatNr);
                            }

                        }
                    }
                }
                 // -1 marks no active presentation between rounds.
                 Olfactometer.SeatAggregate
                     .ChangePanelProperty(allSeats, "astmMask", "activePresentation", "-1");
                // The next round uses the next clockwise mapping, so another pair of seats gets
                // the sample and reference.
                lastMapping = Olfactometer.PanelSelect.PeekNext(MovementDirection.Clockwise);
            }

            return true;
        }

        public override void ManualCleanUp(bool nextStep = false)
        {
            // StartStep - 1 is the step that TaskMethod just ran, because TaskMethod advanced
            // StartStep. For a run of step 2, StartStep is 3 and each seat is set back to 2.
            Logger.Information("clearing {SeatToStepName} for Step = {StartStep}", nameof(SeatToStep), StartStep - 1);
            //more normal progress
            foreach (var s in Session.Panel)
            {
                SeatToStep[(int)s.Seat!] = (StartStep - 1);//needed, because in TaskMethod startStep is set to -1 then
            }

            // Clears the sample mask and the sample-reply flag on the current step for every row
            // in the round.
            for (int i = 0; i < Analysis.CurrentRound!.Count; i++)
            {
                Analysis.CurrentRound[i][_currentStep].SampleOnMask = NoseMask.None;
                Analysis.CurrentRound[i][_currentStep].RepliesToSample = false;
            }

            SetAirState(false);
            // Unsubscribes the seat button handler, so keypad presses no longer reach this script
            // after a manual stop.
            Olfactometer.SeatAggregate.SeatButtonPressed -= SeatAggregate_SeatButtonPressed;
        }
        #endregion Methods
    }
}
