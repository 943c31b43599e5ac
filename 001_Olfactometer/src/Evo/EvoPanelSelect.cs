/*
 * Builds the panel-to-motor mapping table for an Evolution-family device from its variant and
 * panel count, replacing whatever the table held before. The base class gets the panel stepper
 * motor, and Setup fills the inherited PanelMotorMappings list in a fixed order, one hard-coded
 * table per variant and count. Evolution takes two, four or six panels, and EvoEight and EvoNine
 * take four or six. EvolutionEightSeat gets one four-entry table whatever the count, and any other
 * variant is logged and rejected with an ArgumentException.
 */
using System;
using System.Collections.Generic;
using log4net;
using Olfactometer.Data;
using Olfactometer.Motors;

namespace Olfactometer.Evo
{

    /// <summary>
    /// Evolution-specific panel select arrangement
    /// </summary>
    public class EvoPanelSelect : PanelSelectBase
    {
        private new static readonly ILog Logger = LogManager.GetLogger(typeof(EvoPanelSelect));

        /// <summary>
        /// Initialize this class with a motor where we control the panel motor over
        /// </summary>
        /// <param name="panelMotor">the stepper motor instance we use to control the panel motor</param>
        public EvoPanelSelect(IStepperMotor panelMotor)
            : base(panelMotor)
        {
        }

        /// <summary>
        /// Setup this as a four-panel arrangemnt, based on device type
        /// </summary>
        public override void Setup(DeviceRecord deviceRecord)
        {
            // Clearing first lets Setup be called again: a second call replaces the mappings
            // rather than appending to them, and a thrown call leaves the list empty.
            PanelMotorMappings.Clear();
            Logger.Info($"PanelCount changed to {deviceRecord.PanelCount}, device type and variant is {deviceRecord.Type}/{deviceRecord.Variant}, remapping seats");
            // actually trigger mapping here!
            // the funky thing here: continuous motion may require more than four states
            // there are now six different ones...record their motor position...
            if (deviceRecord.Variant == DeviceVariant.Evolution)
            {
                // Within a known variant, a panel count not listed here adds nothing and throws
                // nothing, so the list simply stays empty.
                if (deviceRecord.PanelCount == 2)
                {
                    PanelMotorMappings.Add(new PanelMotorMapping(0, 1,0));
                    PanelMotorMappings.Add(new PanelMotorMapping(1, 0, 3));
                }
                else if (deviceRecord.PanelCount == 4)
                {
                    // Entries go in by ascending third argument (0, 1, 3, 4), so list index and
                    // that value part from the third entry on: index 2 holds 3, index 3 holds 4.
                    PanelMotorMappings.Add(new PanelMotorMapping(0, 1, 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(2, 3, 1));
                    PanelMotorMappings.Add(new PanelMotorMapping(1, 0, 3));
                    PanelMotorMappings.Add(new PanelMotorMapping(3, 2, 4));
                }
                else if (deviceRecord.PanelCount == 6)
                {
                    PanelMotorMappings.Add(new PanelMotorMapping(0, 1, 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(2, 3, 1));
                    PanelMotorMappings.Add(new PanelMotorMapping(4, 5, 2));
                    PanelMotorMappings.Add(new PanelMotorMapping(1, 0, 3));
                    PanelMotorMappings.Add(new PanelMotorMapping(3, 2, 4));
                    PanelMotorMappings.Add(new PanelMotorMapping(5, 4, 5));
                }
            }
            else if (deviceRecord.Variant == DeviceVariant.EvoEight || deviceRecord.Variant == DeviceVariant.EvoNine)
            {
                // These are the same four- and six-panel tables as the Evolution branch, but there
                // is no two-panel case, so a count of 2 leaves the list empty here.
                if (deviceRecord.PanelCount == 4)
                {
                    PanelMotorMappings.Add(new PanelMotorMapping(0, 1, 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(2, 3, 1));
                    PanelMotorMappings.Add(new PanelMotorMapping(1, 0, 3));
                    PanelMotorMappings.Add(new PanelMotorMapping(3, 2, 4));
                }
                else if (deviceRecord.PanelCount == 6)
                {
                    PanelMotorMappings.Add(new PanelMotorMapping(0, 1, 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(2, 3, 1));
                    PanelMotorMappings.Add(new PanelMotorMapping(4, 5, 2));
                    PanelMotorMappings.Add(new PanelMotorMapping(1, 0, 3));
                    PanelMotorMappings.Add(new PanelMotorMapping(3, 2, 4));
                    PanelMotorMappings.Add(new PanelMotorMapping(5, 4, 5));
                }
            }
            else if (deviceRecord.Variant == DeviceVariant.EvolutionEightSeat)
            {
                // This variant never reads PanelCount; it always gets these four entries, each
                // with two extra one-element lists.
                PanelMotorMappings.Add(new PanelMotorMapping(0, 2, 0, new List<int> {1}, new List<int>{3}));
                PanelMotorMappings.Add(new PanelMotorMapping(4, 6, 1, new List<int> { 5 }, new List<int> { 7 }));
                PanelMotorMappings.Add(new PanelMotorMapping(2, 0, 3, new List<int> { 3 }, new List<int> { 1 }));
                PanelMotorMappings.Add(new PanelMotorMapping(6, 4, 4, new List<int> { 7 }, new List<int> { 5 }));
            }
            else
            {
                Logger.Error($"Unknown device type/variant {deviceRecord.Type}/{deviceRecord.Variant} while panel motor remapping");
                throw new ArgumentException($"Unknown device type {deviceRecord.Type}, Variant {deviceRecord.Variant}");
            }

            // Logs the final order, which is the order an index-stepping walk through the list
            // visits the panels.
            for (var i = 0; i < PanelMotorMappings.Count; i++)
            {
                Logger.Info($"index {i} => {PanelMotorMappings[i]}");
            }
        }
    }
}
