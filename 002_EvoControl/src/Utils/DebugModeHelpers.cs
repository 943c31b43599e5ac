/*
 * Fills a LIMS cache and a session with fixed test data, four qualified panelists, one sample and
 * one device, and then seats those panelists. SelectPanel reads the first four panelists by index,
 * so AddTestData must run before it on an otherwise empty panelist list.
 */
using Olfactometer;
using Olfactometer.Data;
using EvoControl.Measurement;

namespace EvoControl.Utils
{
    public class DebugModeHelpers
    {
        public static void AddTestData(LIMSCache lims, DeviceRecord deviceRecord, SessionData session)
        {
            lims.AllPanelists.Add(new PanelistModel() { ID = 1, FirstName = "Bernd", LastName = "Brot", IsActive = true, Qualified = true, ShortHand = "BEB", Seat = 0 });
            lims.AllPanelists.Add(new PanelistModel() { ID = 2, FirstName = "Anna", LastName = "Kournivkova", IsActive = true, Qualified = true, ShortHand = "AKO", Seat = 1 });
            lims.AllPanelists.Add(new PanelistModel() { ID = 3, FirstName = "Heiko", LastName = "Schotte", IsActive = true, Qualified = true, ShortHand = "HSH", Seat = 2 });
            lims.AllPanelists.Add(new PanelistModel() { ID = 4, FirstName = "Isolde", LastName = "Maduschen", IsActive = true, Qualified = true, ShortHand = "IMA", Seat = 3 });

            lims.AllSamples.Add(new SampleModel() { ID = 1, Cylinder = null, IsActive = true, Name = "Stinky Stuff", TotalDilution = 1 });
            var dev = LIMSCache.CreateDeviceModel(deviceRecord, true);
            lims.AllDevices.Add(dev);
            // Index 0 is the sample just added only if AllSamples was empty beforehand.
            session.Samples.Add(lims.AllSamples[0]);
        }

        public static void SelectPanel(LIMSCache winose, SessionData session)
        {
            // Each panelist lands at the seat index matching its Seat value, e.g. AllPanelists[2]
            // with Seat 2 goes to SeatMap[2].
            session.SeatMap[0] = winose.AllPanelists[0];
            session.SeatMap[1] = winose.AllPanelists[1];
            session.SeatMap[2] = winose.AllPanelists[2];
            session.SeatMap[3] = winose.AllPanelists[3];
            // Runs after all four writes so the bindings see the full seat map.
            session.UpdateSeatMapBindings();
        }
    }
}
