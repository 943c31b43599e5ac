/*
 * Lets the user edit a device description made of three named stepper motors, a list of named
 * outputs and panel and mask counts, then save it or load it as JSON. The motor selection is a
 * name from Motors, which the CurrentMotorString setter maps to the matching descriptor inside
 * DeviceData. That setter is re-run whenever DeviceData or its motors are replaced, so the edited
 * descriptor is always the current one. Defaults are applied on construction and through the reset
 * handler, and export checks the record before writing.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Olfactometer.Data;
using Olfactometer.PowerOutputs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace EvoControl.Dialogs
{
    /// <summary>
    /// Interaktionslogik für DeviceConfigToolDialog.xaml
    /// </summary>
    public partial class DeviceConfigToolDialog : Window, INotifyPropertyChanged
    {
        private string _currentMotorString;
        private DeviceRecord _deviceRecord=new DeviceRecord();
        private EvoJsonMotorDescriptor _currentMotor;
        private Output _currentOutput;

        public DeviceRecord DeviceData
        {
            get { return _deviceRecord; }
            set { _deviceRecord = value; NotifyPropertyChanged(nameof(DeviceData)); }
        }

        

        /// <summary>
        /// Fixed names offered for selection. Only these three are mapped in CurrentMotorString.
        /// </summary>
        public List<string> Motors { get; } =new List<string>() { "Dilution1", "Dilution2", "Panel", };


        public string CurrentMotorString
        {
            get => _currentMotorString; set
            {
                _currentMotorString = value;
                NotifyPropertyChanged(nameof(CurrentMotorString));
                // Any other value, including the initial null, leaves CurrentMotor unchanged.
                if (CurrentMotorString == "Dilution1")
                    CurrentMotor = DeviceData.Dilution1;
                else if (CurrentMotorString == "Dilution2")
                    CurrentMotor = DeviceData.Dilution2;
                else if (CurrentMotorString == "Panel")
                    CurrentMotor = DeviceData.PanelStepper;
            }
        }

        public EvoJsonMotorDescriptor CurrentMotor
        {
            get => _currentMotor; set
            {
                _currentMotor = value;
                NotifyPropertyChanged(nameof(CurrentMotor));
            }
        }

        public Output CurrentOutput
        {
            get { return _currentOutput; }
            set
            {
                _currentOutput = value;
                NotifyPropertyChanged(nameof(CurrentOutput));
            }
        }

        public DeviceConfigToolDialog()
        {
            InitializeComponent();
            DataContext = this;

            // Called with null arguments as a plain method. CurrentMotorString is still null at
            // this point, so no motor is selected afterwards.
            ResetToDefaults(this, null);
        }

        private void ResetToDefaults(object sender, RoutedEventArgs e)
        {
            DeviceData.Dilution1 = new EvoJsonMotorDescriptor()
            {
                Name = "Dilution1",
                Resolution = 12800,
                Steps = 8,
                Wired = 0
            };
            DeviceData.PanelStepper = new EvoJsonMotorDescriptor()
            {
                Name = "Panel",
                Resolution = 12800,
                Steps = 6,
                Wired = 2
            };
            DeviceData.Dilution2 = new EvoJsonMotorDescriptor()
            {
                Name = "Dilution2",
                Resolution = 12800,
                Steps = 8,
                Wired = 1
            };
            // Outputs are cleared before the five default outputs are added, so repeated resets do
            // not duplicate them.
            DeviceData.Outputs.Clear();
            DeviceData.Outputs.Add(new Output()
            {
                Name="MainValve",
                Wired=0,
            });
            DeviceData.Outputs.Add(new Output()
            {
                Name = "ExtraValve",
                Wired = 1,
            });
            DeviceData.Outputs.Add(new Output()
            {
                Name = "FlushValve",
                Wired = 2,
            });
            DeviceData.Outputs.Add(new Output()
            {
                Name = "Heating",
                Wired = 4,
            });
            DeviceData.Outputs.Add(new Output()
            {
                Name = "PWM",
                Wired = 7,
            });
            NotifyPropertyChanged("DeviceData.Outputs");

            


            // The first default output, MainValve, becomes the selected one.
            CurrentOutput = DeviceData.Outputs.First();
            DeviceData.PanelCount = 6;
            DeviceData.MaskCount = 2;
            // The selected motor is looked up again among the new descriptors.
            CurrentMotorString = CurrentMotorString;
        }



        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propertyName="")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ImportDeviceJson_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = "*.json";
            ofd.Filter = "Json (.json)|*.json|Alle|*.*";
            if (ofd.ShowDialog().Value)
            {
                try
                {
                    string json=File.ReadAllText(ofd.FileName);
                    // The whole record is replaced, and the shown motor and output are taken from
                    // it. A file that fails to read or parse leaves the previous data and shows
                    // the error.
                    DeviceData = JsonConvert.DeserializeObject<DeviceRecord>(json);
                    CurrentMotorString = CurrentMotorString;
                    // FirstOrDefault leaves no output selected when the file lists none.
                    CurrentOutput = DeviceData.Outputs.FirstOrDefault();
                }catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        private void ExportDeviceJson_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Three checks run before anything is written: a serial must be set, one dilution
                // must be blank, and no two dilutions may share an ID. Any failure throws and is
                // shown in the message box below, so no save dialog opens.
                if (string.IsNullOrEmpty(DeviceData.Serial))
                    throw new Exception("Seriennummer?");
                if (DeviceData.Dilutions.FirstOrDefault(x => x.IsBlank) == null)
                    throw new Exception("Blank ID 0 fehlt.");
                // Distinct with DilutionStepComparator collapses equal IDs. IDs 0, 1, 1 give 2
                // distinct items against a count of 3, so the check fails.
                if (DeviceData.Dilutions.Distinct(new DilutionStepComparator()).Count() != DeviceData.Dilutions.Count)
                    throw new Exception("ID doppelt vergeben?");

                string json = JsonConvert.SerializeObject(DeviceData, Formatting.Indented);
                Console.WriteLine(json);
                SaveFileDialog sfd = new SaveFileDialog();
                var ret = sfd.ShowDialog(this);
                // The file is written only when the dialog returns true. Cancel or a null result
                // skips it.
                if (ret.HasValue && ret.Value)
                {
                    File.WriteAllText(sfd.FileName, json);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
