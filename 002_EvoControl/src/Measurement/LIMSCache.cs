/*
 * Keeps local lists of panelists, samples and devices downloaded from a LIMS web service, and
 * sends measurement results back to it. RunRefresh clears the lists it is asked to refresh, runs
 * one WebSystemTaskRunner download per list at the same time, and disables the main window until
 * they all finish. The user name comes from settings, and the password is the one last passed to
 * RunRefresh; SaveMeasurement, PostOrPut and LoadMeasurements all reuse it. LoadMeasurements
 * checks results against AllPanelists, so the panel should be refreshed before it is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using log4net;
using Newtonsoft.Json;
using Olfactometer;
using Olfactometer.Data;
using EvoControl.Properties;

namespace EvoControl.Measurement
{
    public class LIMSCache : INotifyPropertyChanged
    {
        public string Username
        {
            get { return Settings.Default.winose_user; }
        }
        /// <summary>
        /// Only RunRefresh sets this, and only when it is given a non-null password. Until then it
        /// is null, and every request sends that null password.
        /// </summary>
        protected SecureString Password { get; set; }
        public Int64? UserID { get; set; }

        public string WinoseURL
        {
            get { return Settings.Default.winose_url; }
        }

        public ObservableCollection<PanelistModel> AllPanelists { get; set; } = new ObservableCollection<PanelistModel>();
        public ObservableCollection<SampleModel> AllSamples { get; set; } = new ObservableCollection<SampleModel>();
        /// <summary>
        /// Unlike the two collections above, this is a plain List, so adding or clearing devices
        /// raises no change notification.
        /// </summary>
        public List<DeviceModel> AllDevices = new List<DeviceModel>();
        private static readonly ILog Logger = LogManager.GetLogger("LIMSCache");

        /// <summary>
        /// Builds an active device entry with placeholder calibration data; it uses nothing from
        /// the server. It makes one step for each dilution except the first, with IDs 1 to count-1.
        /// With 0 or 1 dilutions no steps are made, and JsonData is the serialized empty list.
        /// </summary>
        public static DeviceModel CreateDeviceModel(DeviceRecord devRecord, bool emulateRealSteps = false)
        {
            Logger.Info("Creating service device entry for " + devRecord.Serial);
            var deviceSet = new CalibrationSet();
            // The calibration set is valid for 364 days from the current local time.
            deviceSet.ValidTo = DateTime.Now + new TimeSpan(364, 0, 0, 0);

            var steps = new List<SingleCalibration>();
            int count = devRecord.Dilutions.Count;
            // The loop starts at 1, so 4 dilutions give steps 1, 2 and 3.
            for (var i = 1; i < count; i++)
            {
                var s = new SingleCalibration {ID = i, Value1 = 1d, Value2 = 1d, PWMOneMask = 0, PWMTwoMask = 0};
                if (emulateRealSteps)
                {
                    // Emulated steps fall steeply as the ID rises. With 4 dilutions, Value1 is
                    // 3^3.3 ≈ 37.5, then 2^3.3 ≈ 9.85, then 1^3.3 = 1. Without emulation every
                    // step keeps Value1 = 1.
                    s.Value1 = Math.Pow(count - i, 3.3);
                }

                steps.Add(s);
            }

            // The fixed eight-entry table is stored in ExtraSets as JSON, keyed under "3bag".
            var extraSets = new Dictionary<string, List<PerMethodSingleCalibration>>();
            var threeBagCalibration = new List<PerMethodSingleCalibration>
            {
                new PerMethodSingleCalibration {ID = 1, Value = 10, PWM = 40},
                new PerMethodSingleCalibration {ID = 2, Value = 30, PWM = 20},
                new PerMethodSingleCalibration {ID = 3, Value = 100, PWM = 10},
                new PerMethodSingleCalibration {ID = 4, Value = 300, PWM = 30},
                new PerMethodSingleCalibration {ID = 5, Value = 1000, PWM = 20},
                new PerMethodSingleCalibration {ID = 6, Value = 3000, PWM = 10},
                new PerMethodSingleCalibration {ID = 7, Value = 10000, PWM = 20},
                new PerMethodSingleCalibration {ID = 8, Value = 30000, PWM = 25},
            };

            extraSets.Add("3bag", threeBagCalibration);
            deviceSet.ExtraSets = JsonConvert.SerializeObject(extraSets);
            deviceSet.JsonData = JsonConvert.SerializeObject(steps);

            return new DeviceModel {Serial_No = devRecord.Serial, IsActive = true, Calibration = deviceSet};
        }

        public enum UpdateTask
        {
            Samples,
            Panel,
            Devices,
            All
        }

        /// <summary>
        /// Returns null when every requested download succeeds; otherwise it returns the first
        /// error message. Which lists are cleared and reloaded depends on taskDescription.
        /// </summary>
        public async Task<string> RunRefresh(UpdateTask taskDescription, SecureString pw = null)
        {
            
            // A null pw keeps the password stored by an earlier call.
            if (pw != null)
            {
                Password = pw;
            }

            var tasks = new List<Task<string>>();

            Logger.Info(string.Format("Triggered LIMS Task, Type {0}", taskDescription));
            // All clears the three lists and starts three downloads at the same time. Each
            // download appends only to its own target list.
            if (taskDescription == UpdateTask.All)
            {
                AllDevices.Clear();
                AllPanelists.Clear();
                AllSamples.Clear();

                tasks.Add(
                    WebSystemTaskRunner(new WebSystemTask<PanelistModel>
                                        {
                                            URL = (new PanelistModel()).WebAPISuffix,
                                            TargetList = AllPanelists
                                        }
                    )
                );

                tasks.Add(
                    WebSystemTaskRunner(new WebSystemTask<SampleModel>
                                        {
                                            URL = (new SampleModel()).WebAPISuffix,
                                            TargetList = AllSamples
                                        }
                    )
                );

                tasks.Add(
                    WebSystemTaskRunner(new WebSystemTask<DeviceModel>
                                        {
                                            URL = (new DeviceModel()).WebAPISuffix,
                                            TargetList = AllDevices
                                        }
                    )
                );
            }
            else if (taskDescription == UpdateTask.Devices)
            {
                AllDevices.Clear();

                tasks.Add(
                    WebSystemTaskRunner(new WebSystemTask<DeviceModel>
                                        {
                                            URL = (new DeviceModel()).WebAPISuffix,
                                            TargetList = AllDevices
                                        }
                    )
                );
            }
            else if (taskDescription == UpdateTask.Samples)
            {
                AllSamples.Clear();

                tasks.Add(
                    WebSystemTaskRunner(new WebSystemTask<SampleModel>
                                        {
                                            URL = (new SampleModel()).WebAPISuffix,
                                            TargetList = AllSamples
                                        }
                    )
                );
            }
            else if (taskDescription == UpdateTask.Panel)
            {
                AllPanelists.Clear();

                tasks.Add(
                    WebSystemTaskRunner(new WebSystemTask<PanelistModel>
                                        {
                                            URL = (new PanelistModel()).WebAPISuffix,
                                            TargetList = AllPanelists
                                        }
                    )
                );
            }

            // The main window stays disabled, with a wait cursor, while the downloads run.
            Application.Current.MainWindow.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            var results = await Task.WhenAll(tasks);
            Mouse.OverrideCursor = null;
            Application.Current.MainWindow.IsEnabled = true;
            // The messages follow the order the tasks were added; for All that is panelists, then
            // samples, then devices. Successful runners return null, so they are skipped here.
            return results.FirstOrDefault((t) => !string.IsNullOrEmpty(t));
        }
        /// <summary>
        /// A measurement with an ID is updated on the server, and one without an ID is created. Any
        /// exception is turned into a failed WebRequestResult instead of being thrown.
        /// </summary>
        public async Task<WebRequestResult> SaveMeasurement(MeasurementResult results)
        {
            try
            {
                // A non-null ID means the server already stores this measurement.
                if (results.ID != null)
                {
                    IEnumerable<RoundResult> existing_rounds =
                        results.Rounds.Where((x) => x.ID != null);
                    IEnumerable<RoundResult> new_rounds =
                        results.Rounds.Where((x) => x.ID == null);
                    // new_rounds still enumerates the original Rounds collection captured by
                    // Where, so replacing Rounds here leaves it intact. The PUT body carries only
                    // rounds that already have an ID; the caller's Rounds gets all of them back.
                    var all_rounds = results.Rounds;
                    results.Rounds = new ObservableCollection<RoundResult>(existing_rounds.ToList());
                    var putJson = JsonConvert.SerializeObject(results);
                    results.Rounds = all_rounds;


                    // For example, ID 42 gives WinoseURL + "/rst/putmeasurement/42/".
                    var storeUriPut = WinoseURL + "/rst/putmeasurement/" + results.ID.Value.ToString() + "/";
                    var existingResult = await PostOrPut(storeUriPut, 
                                                         putJson,
                                                         "put");

                    // New rounds are posted even when the PUT fails. If the post fails, its result
                    // is returned. If it succeeds, the PUT result is returned, whether or not the
                    // PUT succeeded.
                    if (new_rounds.Any())
                    {
                        var newroundJson = JsonConvert.SerializeObject(new_rounds);
                        var result = await PostOrPut(WinoseURL
                                                     + "/rst/postnewrounds/?m="
                                                     + results.ID.Value.ToString(),
                                                     newroundJson, "post"
                        );

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return existingResult;
                }

                // A new measurement is posted whole, with all its rounds, as indented JSON.
                var uriBuilder = new UriBuilder(WinoseURL + "/rst/postmeasurement/");
                var json = JsonConvert.SerializeObject(results, Formatting.Indented);
                return await PostOrPut(uriBuilder.Uri.ToString(), json, "post");
            }
            catch (Exception ex)
            {
                Logger.Error("Error during post/put " + ex.Message);
                return new WebRequestResult(ex.Message, false);
            }
        }
        /// <summary>
        /// Sends jsonData with the verb given in method; callers pass "put" or "post". It uses a
        /// 5-second timeout and the stored credentials, and the whole response text becomes a
        /// successful result. Every failure returns a WebRequestResult with Success false instead
        /// of throwing. A WebException reports the URL and status, and any other exception reports
        /// its message.
        /// </summary>
        private async Task<WebRequestResult> PostOrPut(string url, string jsonData, string method)
        {
            try
            {
                var request = (HttpWebRequest) WebRequest.Create(url);
                request.Method = method;
                request.Accept = "application/json";
                request.ContentType = "application/json";
                request.KeepAlive = false;
                request.Timeout = 5000;
                request.Credentials = new NetworkCredential() {UserName = Username, SecurePassword = Password};
                Logger.Info(string.Format("Storing LIMS Data to {0} with method {1}, length {2}",
                                          url, method, jsonData.Length));

                // Disposing the writer flushes and closes the request stream. The body must be
                // fully written before GetResponseAsync is called.
                using (var writer = new StreamWriter(await request.GetRequestStreamAsync()))
                {
                    writer.Write(jsonData);
                }

                var response = await request.GetResponseAsync();
                using (var stream = response.GetResponseStream())
                {
                    return new WebRequestResult((new StreamReader(stream)).ReadToEnd(), true);
                }
            }
            catch (WebException wex)
            {
                var msg = string.Format("WebException accessing {0}, Status {1}", url, wex.Status);
                Logger.Error(msg);
                return new WebRequestResult(msg, false);
            }
            catch (Exception ex)
            {
                var msg = "general error while storing data " + ex.Message;
                Logger.Error(msg);
                return new WebRequestResult(msg, false);
            }
        }

        #region databinding

        /// <summary>
        /// CallerMemberName fills in the name of the calling property when no name is passed.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Pairs a URL suffix, relative to WinoseURL, with the collection that the downloaded items
        /// are added to. ResultData keeps the raw response text.
        /// </summary>
        public class WebSystemTask<T> where T : ModelBase
        {
            public ICollection<T> TargetList { get; set; }

            public string URL { get; set; }

            public string ResultData { get; set; }
        }

        /// <summary>
        /// Returns null on success and a user-facing message on failure; it catches every
        /// exception. Because of this, Task.WhenAll in RunRefresh does not throw on download
        /// errors.
        /// </summary>
        private async Task<string> WebSystemTaskRunner<T>(WebSystemTask<T> task) where T : ModelBase
        {
            try
            {
                using (var webClient = new WebClient())
                {
                    webClient.Credentials = new NetworkCredential(Username, Password);

                    // The suffix is prefixed with the configured base URL, so the full address is
                    // WinoseURL followed by the model's WebAPISuffix.
                    var uri = task.URL.Insert(0, WinoseURL);
                    Logger.Info("Reading LIMS data at " + uri);
                    task.ResultData = Encoding.UTF8.GetString(await webClient.DownloadDataTaskAsync(uri));
                    Logger.Info(string.Format("Retrieved {0} from {1}", task.ResultData.Length, uri));

                    // The whole response is deserialized before anything is added. A parse error
                    // therefore leaves the target list as it was after clearing, and the items are
                    // appended in response order.
                    JsonConvert.DeserializeObject<List<T>>(task.ResultData).ForEach(task.TargetList.Add);
                }

                return null;
            }
            catch (WebException wex)
            {
                // An HTTP 401 response gives the wrong-password message. Every other web error is
                // formatted into the general access-error message.
                var response = wex.Response as HttpWebResponse;
                
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logger.Error("LIMS Unauthorized.");

                    return Resources.LIMSPWWrong;
                }
                var msg = string.Format(Resources.LIMSAccessError, wex.Message);
                Logger.Error(msg);
                return msg;
            }
            catch (Exception ex)
            {
                var msg = string.Format(Resources.LIMSAccessError, ex.Message);
                Logger.Error(msg);
                return msg;
            }
        }

        /// <summary>
        /// Downloads the measurements stored for a sample. It returns null on any failure,
        /// including a failed download or bad JSON.
        /// </summary>
        public async Task<IEnumerable<MeasurementResult>> LoadMeasurements(SampleModel sample)
        {
            try
            {
                Application.Current.MainWindow.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;

                using var webClient = new WebClient();
                webClient.Credentials = new NetworkCredential()
                                        {
                                            SecurePassword = Password,
                                            UserName = Username
                                        };
                var uriBuilder = new UriBuilder(
                    String.Format("{0}/rst/im/?sid={1}",
                                  WinoseURL, sample.ID));

                Logger.Info(string.Format("Reading existing measurements at {0}", uriBuilder.Uri));
                var measurementListRaw = Encoding.UTF8.GetString(await webClient.DownloadDataTaskAsync(uriBuilder.Uri));

                // Deserialization runs on a background task, but the Where filter is lazy. It is
                // checked only when the caller enumerates the result, against AllPanelists as they
                // are at that moment. A measurement is kept only when every result in every round
                // has a panelist found in AllPanelists.
                return (await Task.Factory.StartNew(() =>
                 JsonConvert.DeserializeObject<List<MeasurementResult>>(measurementListRaw))).Where((m) =>
                    m.Rounds.All((r) =>
                        r.Results.All((sr) => AllPanelists.Contains(sr.Panelist))));
            }
            catch (Exception ex)
            {
                Logger.Error("failed to access existing measurements " + ex.Message);
                return null;
            }
            finally
            {
                // The finally block re-enables the window and resets the cursor whether the load
                // succeeded or failed.
                Application.Current.MainWindow.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }
    }   
}
