/*
 * Runs an interactive calibration session on the olfactometer. The user builds an ordered list of
 * dilution steps, switches valves by hand, drives the device to one step or runs a looped script
 * over all steps, and records per-step PWM settings and values. A run copies the step list into a
 * CalibrationHelperScript and awaits it with a cancellation token shared by the Start button, the
 * Close button and the window's Closing handler. Script events update the status text and the
 * selected grid row. Results are saved to and loaded from JSON files through CalibrationSetHelper
 * and matched to steps by dilution ID.
 */
using EvoControl.Measurement.Scripting;
using EvoControl.UserInterface;
using Microsoft.Win32;
using Newtonsoft.Json;
using Olfactometer;
using Olfactometer.Motors;
using Olfactometer.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace EvoControl.Dialogs
{
    /// <summary>
    /// Interaktionslogik für CalibrationToolDialog.xaml
    /// </summary>
    public sealed partial class CalibrationToolDialog : Window, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Gives access to the connected device. The constructor sets it before any valve property
        /// is touched, because their setters read it.
        /// </summary>
        public UserInterfaceHost MainUI { get; set; } 

        /// <summary>
        /// Selected step row. The insert, drive and scroll handlers check it for null.
        /// </summary>
        public DilutionSettingWithPWM CurrentItem { get; set; }


        private string _scriptStatus;

        public string ScriptStatus
        {
            get => _scriptStatus;
            set
            {
                _scriptStatus = value;
                NotifyPropertyChanged();
            }
        }



        /// <summary>
        /// Steps in run order. The import handler replaces the whole collection, and this
        /// auto-property raises no change event, so that handler notifies explicitly.
        /// </summary>
        public ObservableCollection<DilutionSettingWithPWM> StepList { get; set; } = new ObservableCollection<DilutionSettingWithPWM>();

        /// <summary>
        /// Entry picked among the available dilutions. Insert wraps it in a new step.
        /// </summary>
        public DilutionSetting CurrentItemAvailable { get; set; }



        /// <summary>
        /// Loops and TimePerStep are copied into the script when a run starts, so changes made
        /// during a run do not reach it.
        /// </summary>
        private int _loops = 5;

        public int Loops
        {
            get => _loops;
            set
            {
                _loops = value; NotifyPropertyChanged();
            }
        }

        private int _timePerStep = 15;
        public int TimePerStep
        {
            get => _timePerStep;
            set { _timePerStep = value; NotifyPropertyChanged(); }

        }

        /// <summary>
        /// Expiry date for exported files. It defaults to one year after the dialog is created, and
        /// import overwrites it, possibly with null.
        /// </summary>
        private DateTime? _validTo = DateTime.Now+TimeSpan.FromDays(365);

        public DateTime? ValidTo
        {
            get => _validTo;
            set { _validTo = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Used by both the run path and the close path. Each run creates a new source, so a token
        /// cancelled in an earlier run does not stop the next one.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Both mask pressures start at -1 and are only written to or read from calibration files.
        /// Their setters raise PropertyChanged with literal names instead of going through the
        /// caller-name helper.
        /// </summary>
        private double _singleMaskPressure = -1;
        

        public double SingleMaskPressure
        {
            get { return _singleMaskPressure; }
            set {
                _singleMaskPressure = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SingleMaskPressure"));
            }
        }
        private double _dualMaskPressure = -1;
        public double DualMaskPressure
        {
            get { return _dualMaskPressure; }
            set
            {
                _dualMaskPressure = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("DualMaskPressure"));
            }
        }

        private bool _mainValveState = false;

        public bool MainValveState
        {
            get => _mainValveState;
            set
            {
                // If the device has no output with this name, the setter returns early, so neither
                // the field nor the binding changes. The extra and PWM valve setters use the same
                // guard.
                if (!MainUI.Olfactometer.Outputs.GetOutputByName("MainValve", out int id))
                    return;
                _mainValveState = value;
                MainUI.Olfactometer.Outputs.SetOutput(id, value);
                NotifyPropertyChanged();
            }
        }

        private bool _extraValveState = false;

        public bool ExtraValveState
        {
            get => _extraValveState;
            set
            {
                if (!MainUI.Olfactometer.Outputs.GetOutputByName("ExtraValve", out int id))
                    return;
                _extraValveState = value;
                MainUI.Olfactometer.Outputs.SetOutput(id, value);
                NotifyPropertyChanged();
            }
        }


        private bool _pwmValveState = false;
        public bool PWMValveState
        {
            get => _pwmValveState;
            set
            {
                if (!MainUI.Olfactometer.Outputs.GetOutputByName("PWM", out int id))
                    return;
                MainUI.Olfactometer.Outputs.SetOutput(id, value);
                _pwmValveState = value;
                NotifyPropertyChanged();
            }
        }


        private bool _running = false;


        /// <summary>
        /// True while a script is being awaited. The Start button uses it to choose between
        /// starting and cancelling, and the Closing handler blocks closing while it is set.
        /// </summary>
        public bool Running
        {
            get {
                return _running; ;
            }
            set  {
                _running = value;
                NotifyPropertyChanged();
            }
        }

        public CalibrationToolDialog(UserInterfaceHost mainWin)
        {
            // DataContext is assigned before InitializeComponent, so bindings created by the XAML
            // resolve against this instance.
            this.Owner = mainWin;
            MainUI = mainWin;
            DataContext = this;
            InitializeComponent();

            this.Closing += (object sender, System.ComponentModel.CancelEventArgs e) =>
            {
                // Closing is refused while a run is in progress unless cancellation has already
                // been requested, which the Close button does before calling Close. When closing
                // goes ahead, the main and extra valves are switched off.
                e.Cancel = this.Running && !_cancelTokenSource.IsCancellationRequested;
                if (!e.Cancel)
                {
                    MainValveState = false;
                    ExtraValveState = false;
                }
            };
            // ToDefault runs last, after MainUI is set, because it opens the main valve through
            // the device.
            ToDefault();
        }



        private void ToDefault()
        {
            // Rebuilds one step per device dilution, in device order, with default PWM fields. It
            // then sets the dilution system to blank and opens the main valve.
            StepList.Clear();
            foreach (var row in MainUI.Olfactometer.DilutionSystem.Dilutions)
            {
                StepList.Add(new DilutionSettingWithPWM()
                {
                    DilutionSetting = row
                });
            }

            MainUI.Olfactometer.DilutionSystem.SetToBlank(true);
            MainValveState = true;
        }

        private void SetToStandardButton_Click(object sender, RoutedEventArgs e)
        {
            ToDefault();
        }

        private void RemoveStepButton_Click(object sender, RoutedEventArgs e)
        {
            StepList.Remove(CurrentItem);
        }

        private void MoveStepDownButton_Click(object sender, RoutedEventArgs e)
        {
            // Math.Min keeps the target inside the list, so moving the last row becomes a move to
            // itself: with 5 rows, index 4 stays at 4. With no selection the index is -1 and
            // nothing happens.
            var idx = DilutionStepGrid.SelectedIndex;
            if (idx >=0)
                StepList.Move(idx, Math.Min(idx + 1, StepList.Count - 1));
        }

        private void MoveStepUpButton_Click(object sender, RoutedEventArgs e)
        {
            var idx = DilutionStepGrid.SelectedIndex;
            // The same clamping applies upward, so the first row stays at index 0.
            if (idx >= 0)
                StepList.Move(idx, Math.Max(0, idx - 1));
        }

        private void CloseCalibDialogButton_Click(object sender, RoutedEventArgs e)
        {
            if (_cancelTokenSource != null)
            {
                // Cancelling first lets the Closing handler allow the close even though Running
                // may still be true.
                _cancelTokenSource.Cancel();
                DialogResult = false;
                this.Close();
            }
        }

        private async void StartCalibButton_Click(object sender, RoutedEventArgs e)
        {

            // Acts as a toggle: when idle it starts a run, and while running it cancels the
            // current token.
            if (!Running)
            {
                _cancelTokenSource = new CancellationTokenSource();
                // The script receives a snapshot of the step list through ToList, along with the
                // current extra valve state, so edits made during the run do not change it.
                var script = new CalibrationHelperScript()
                {
                    Olfactometer = MainUI.Olfactometer,
                    Loops = Loops,
                    Name = "calibrationHelper",
                    TimePerStep = TimePerStep,
                    UseExtraValve = ExtraValveState,
                    StepList = StepList.ToList()
                };
                script.EvoMessageEvent += script_EvoMessageEvent;
                script.HighlightCurrentStep += Script_HighlightCurrentStep;
                Running = true;

                // Awaiting keeps the UI thread responsive. Once Run completes, Running is cleared
                // and the status text is emptied.
                await script.Run(_cancelTokenSource.Token);
                Running = false;
                ScriptStatus = "";
            }
            else
            {
                _cancelTokenSource.Cancel();
            }
        }

        private void Script_HighlightCurrentStep(object sender, int stepIndex)
        {
            // The script reports the index of the step it is on. Dispatcher.Invoke moves the
            // selection change onto the UI thread, and the selection handler then scrolls that row
            // into view.
            Dispatcher.Invoke(() =>
            {
                this.DilutionStepGrid.SelectedIndex = stepIndex;
            });
        }

        private void script_EvoMessageEvent(object sender, EvoMessageEventArgs e)
        {
            this.ScriptStatus = e.Message;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property.
        /// </summary>
        void NotifyPropertyChanged([CallerMemberName] string propName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        private void AvailableDilution_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking an available dilution does the same as the Insert button.
            InsertAvailable_Click(null, null);
        }

        private void InsertAvailable_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentItemAvailable != null)
            {
                var dil = new DilutionSettingWithPWM()
                {
                    DilutionSetting = CurrentItemAvailable
                };
                // When a row is selected, the new step is inserted at that row's index and pushes
                // the row down. Otherwise it is appended.
                if (CurrentItem != null)
                    StepList.Insert(this.DilutionStepGrid.SelectedIndex, dil);
                else
                    StepList.Add(dil);
            }
        }

        public void Dispose()
        {
            this._cancelTokenSource.Dispose();
        }

        private void DilutionStepGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the selected row visible, including when the running script moves the
            // selection.
            if (CurrentItem != null)
                DilutionStepGrid.ScrollIntoView(CurrentItem);

        }

        private void ExportToCalibFileButton_Click(object sender, RoutedEventArgs e)
        {

            // Mask pressures and expiry come from the dialog, and the serial comes from the device
            // metadata.
            var helper = new CalibrationSetHelper()
            {
                ValidTo = ValidTo,
                Serial = MainUI.Olfactometer.MetaData.Serial,
                SingleMaskPressure = SingleMaskPressure,
                DualMaskPressure = DualMaskPressure,
            };
            // Blank steps are left out. Every other step gives one entry keyed by its dilution ID,
            // so a dilution listed twice yields two entries with the same ID.
            foreach(var row in StepList.Where(x=>!x.DilutionSetting.IsBlank))
            {

                helper.CalibrationSet.Add(new SingleCalibration()
                {
                    Id = row.DilutionSetting.ID,
                    PWMOneMask = row.PWMOneMask,
                    PWMTwoMask = row.PWMTwoMask,
                    Value1 = row.Value1,
                    Value2 = row.Value2
                });
            }

            string json = JsonConvert.SerializeObject(helper, Formatting.Indented);

            var saveFileDialog = new SaveFileDialog()
            {
                DefaultExt = "*.json",
                Filter = "Json (.json)|*.json|Alle|*.*"
            };
            // ShowDialog returns a nullable bool, and the file is written only when the user
            // confirms.
            if(saveFileDialog.ShowDialog().Value)
                File.WriteAllText(saveFileDialog.FileName, json);
        }

        private void DriveToSelectedRow_Click(object sender, RoutedEventArgs e)
        {
            if(CurrentItem != null)
            {
                // The two-mask PWM value is used when the extra valve is open, otherwise the
                // one-mask value. It is written into the shared DilutionSetting before the device
                // is driven to that setting.
                if(this.ExtraValveState)
                    CurrentItem.DilutionSetting.PWMValue = CurrentItem.PWMTwoMask;
                else
                    CurrentItem.DilutionSetting.PWMValue = CurrentItem.PWMOneMask;
                MainUI.Olfactometer.DilutionSystem.SetDilution(CurrentItem.DilutionSetting, true);
            }
        }

        private void ImportCalibFileButton_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog()
            {
                DefaultExt = "*.json",
                Filter = "Json (.json)|*.json|Alle|*.*"
            };
            if (ofd.ShowDialog().Value)
            {
                var json = File.ReadAllText(ofd.FileName);
                CalibrationSetHelper helper=JsonConvert.DeserializeObject<CalibrationSetHelper>(json);
                ValidTo = helper.ValidTo;
                // Each existing step is matched by dilution ID to the first file entry with that
                // ID. A matched step takes the file's PWM values, with missing ones falling back
                // to their type's default, and the file's values. Unmatched steps keep their own
                // values, and file entries with no matching step are ignored. The step objects are
                // updated in place and placed in a new collection.
                StepList = new ObservableCollection<DilutionSettingWithPWM>(
                        StepList.Select(
                            step =>
                            {
                                var found = helper.CalibrationSet.FirstOrDefault(calib => calib.Id == step.DilutionSetting.ID);
                                if(found != null)
                                {
                                    step.PWMOneMask = found.PWMOneMask.GetValueOrDefault();
                                    step.PWMTwoMask= found.PWMTwoMask.GetValueOrDefault();
                                    step.Value1 = found.Value1;
                                    step.Value2 = found.Value2;
                                }
                                return step;
                            }).ToList());
                NotifyPropertyChanged(nameof(StepList));
                this.DualMaskPressure=helper.DualMaskPressure;
                this.SingleMaskPressure = helper.SingleMaskPressure;
            }
        }
    }
}
