/*
 * Carries a web request's reply text together with a flag telling whether the request succeeded.
 */
namespace EvoControl.Measurement
{
    public class WebRequestResult
    {
        public string Reply { get; }
        public bool Success { get; }

        public WebRequestResult(string reply, bool success)
        {
            Reply = reply;
            Success = success;
        }
    }
}
