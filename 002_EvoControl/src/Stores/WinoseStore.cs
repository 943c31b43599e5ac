/*
 * Client for a remote REST service that holds panelists, samples, devices with calibrations, and
 * measurements. Each call creates a named "winose" HttpClient, parses JSON with Newtonsoft and
 * caches the lists in properties. LoadMeasurements depends on Panelists already being loaded to
 * resolve and filter results. SaveMeasurement either creates a measurement or updates an existing
 * one and then posts its unsaved rounds. CreateDeviceModel builds a device with a synthetic
 * calibration and makes no network call.
 */
using EvoControl.Properties;
using Newtonsoft.Json;
using Olfactometer.Data;
using EvoControl.Measurement;
using System.Net.Http;
using System.Text;

namespace EvoControl.Stores
{
    public class WinoseStore(IHttpClientFactory httpClientFactory)
    {
        public string UserName => Settings.Default.winose_user;

        public string Password { get; set; }

        public string BaseURL => Settings.Default.winose_url;

        public List<PanelistModel> Panelists { get; set; } = new();

        public List<SampleModel> Samples { get; set; } = new();

        public List<DeviceModel> Devices { get; set; } = new();

        public async Task<List<PanelistModel>> LoadPanelists()
        {
            using HttpClient httpClient = httpClientFactory.CreateClient("winose");
            // The list is replaced wholesale, and LoadMeasurements matches results against it, so
            // it should be loaded first.
            Panelists = JsonConvert.DeserializeObject<List<PanelistModel>>(await httpClient.GetStringAsync("/rst/panelists/"));
            return Panelists;
        }

        public async Task<List<SampleModel>> LoadSamples()
        {
            using HttpClient httpClient = httpClientFactory.CreateClient("winose");
            Samples = JsonConvert.DeserializeObject<List<SampleModel>>(await httpClient.GetStringAsync("/rst/allsamples/"));
            return Samples;
        }

        public async Task<List<DeviceModel>> LoadDevices()
        {
            using HttpClient httpClient = httpClientFactory.CreateClient("winose");
            Devices = JsonConvert.DeserializeObject<List<DeviceModel>>(await httpClient.GetStringAsync("/rst/deviceswithcalib/"));
            return Devices;
        }

        public static DeviceModel CreateDeviceModel(DeviceRecord devRecord, bool emulateRealSteps = false)
        {
            // The calibration expires 364 days after creation, in local time.
            CalibrationSet calibdata = new()
            {
                ValidTo = DateTime.Now + new TimeSpan(364, 0, 0, 0)
            };
            List<SingleCalibration> curve = [];
            int dilutionCount = devRecord.Dilutions.Count;
            // Starting at 1 yields one step fewer than there are dilutions, so with zero or one
            // dilution the curve is empty.
            for (int idx = 1; idx < dilutionCount; idx++)
            {
                SingleCalibration step = new()
                {
                    Id = idx,
                    Value1 = 1.0,
                    Value2 = 1.0,
                    PWMOneMask = 0,
                    PWMTwoMask = 0
                };
                if (emulateRealSteps)
                {
                    // With emulation, Value1 falls steeply as idx grows: for 4 dilutions, idx 1, 2
                    // and 3 give 3^3.3, 2^3.3 and 1, about 37.5, 9.8 and 1.
                    step.Value1 = Math.Pow(dilutionCount - idx, 3.3);
                }
                curve.Add(step);
            }
            // A fixed eight-point set keyed "3bag" is serialized into ExtraSets, while the stepped
            // curve goes to JsonData.
            Dictionary<string, List<PerMethodSingleCalibration>> emuPerMethod = new();
            List<PerMethodSingleCalibration> threeBagCalibration = [
                new()
                {
                    ID = 1,
                    Value = 10.0,
                    PWM = 40
                },
                new()
                {
                    ID = 2,
                    Value = 30.0,
                    PWM = 20
                },
                new()
                {
                    ID = 3,
                    Value = 100.0,
                    PWM = 10
                },
                new()
                {
                    ID = 4,
                    Value = 300.0,
                    PWM = 30
                },
                new()
                {
                    ID = 5,
                    Value = 1000.0,
                    PWM = 20
                },
                new()
                {
                    ID = 6,
                    Value = 3000.0,
                    PWM = 10
                },
                new()
                {
                    ID = 7,
                    Value = 10000.0,
                    PWM = 20
                },
                new()
                {
                    ID = 8,
                    Value = 30000.0,
                    PWM = 25
                }
            ];
            emuPerMethod.Add("3bag", threeBagCalibration);
            calibdata.ExtraSets =JsonConvert.SerializeObject(emuPerMethod);
            calibdata.JsonData = JsonConvert.SerializeObject(curve);
            return new DeviceModel
            {
                Serial = devRecord.Serial,
                Calibration = calibdata
            };
        }

        /// <summary>
        /// A measurement with an Id is updated by PUT, and any rounds without an Id are then sent
        /// in a separate POST. A measurement without an Id is posted whole. Each request throws on
        /// a non-success status, so a failed PUT skips the rounds POST.
        /// </summary>
        public async Task SaveMeasurement(EvoControl.Measurement.MeasurementResult results)
        {
            using HttpClient httpClient = httpClientFactory.CreateClient("winose");

            HttpRequestMessage request;
            if (results.Id != null)
            {
                // Partitioning first keeps the two sets disjoint, so each round is sent either in
                // the PUT or in the POST, never both.
                List<RoundResult> storedRounds = results.Rounds.Where(x => x.Id != null).ToList();
                List<RoundResult> newRounds = results.Rounds.Where(x => x.Id == null).ToList();
                // The PUT carries only the rounds that have an id; the caller's result keeps all of
                // them, so a failed save loses none.
                List<RoundResult> allRounds = results.Rounds;
                results.Rounds = storedRounds;
                // The body is serialized here, while Rounds holds only the stored rounds.
                request = new HttpRequestMessage(HttpMethod.Put, new Uri($"{BaseURL}/rst/putmeasurement/{results.Id.Value}/"))
                {
                    Content = new StringContent(JsonConvert.SerializeObject(results), Encoding.UTF8, "application/json")
                };
                results.Rounds = allRounds;
                (await httpClient.SendAsync(request)).EnsureSuccessStatusCode();

                // Nothing more needs to be sent when every round already has an Id.
                if (newRounds.Count == 0)
                    return;

                // The measurement Id goes in the query string, and the body is just the list of
                // new rounds.
                var newRoundsRequest = new HttpRequestMessage(HttpMethod.Post, new Uri($"{BaseURL}/rst/postnewrounds/?m={results.Id.Value}"))
                {
                    Content = new StringContent(JsonConvert.SerializeObject(newRounds), Encoding.UTF8, "application/json")
                };
                (await httpClient.SendAsync(newRoundsRequest)).EnsureSuccessStatusCode();
            }
            else
            {
                var url = $"{BaseURL}/rst/postmeasurement/";

                request = new HttpRequestMessage(HttpMethod.Post, new Uri(url))
                {
                    Content = new StringContent(JsonConvert.SerializeObject(results), Encoding.UTF8, "application/json")
                };
                (await httpClient.SendAsync(request)).EnsureSuccessStatusCode();
            }
        }

        public async Task<List<MeasurementResult>> LoadMeasurements(SampleModel sampleModel)
        {
            using HttpClient httpClient = httpClientFactory.CreateClient("winose");

            var url = $"{BaseURL}/rst/im/?sid={sampleModel.Id}";
            var json = await httpClient.GetStringAsync(url);
            var measurements = JsonConvert.DeserializeObject<List<MeasurementResult>>(json);
            var knownPanelIds = Panelists.Select(x => x.Id).ToList();
            // Every measurement is pointed at the sample passed in, overriding whatever was
            // deserialized.
            measurements.ForEach(m => m.SampleModel = sampleModel);
            measurements.SelectMany(m => m.Rounds).SelectMany(r => r.Results).ToList().ForEach(singleResult =>
            {
                // Each result's panelist is swapped for the cached instance with the same Id, and
                // a missing or unknown panelist becomes null.
                singleResult.Panelist = Panelists.FirstOrDefault(x => x.Id == singleResult.Panelist?.Id);
            });
            // Only measurements in which every result has a known panelist are returned, so one
            // unmatched result drops the whole measurement. With Panelists empty, any measurement
            // that has results is dropped.
            return measurements.Where(m => m.Rounds.All(r => r.Results.All(sr => sr.Panelist != null && knownPanelIds.Contains(sr.Panelist.Id)))).ToList();
        }
    }
}
