namespace EvoControl.Measurement.Scripting;

/// <summary>
/// inspired by https://stackoverflow.com/questions/3118344/c-sharp-generic-fisher-yates
/// </summary>
public static class PresentationShuffle
{
    public static void Shuffle<T>(IList<T> presentationList)
    {
        int n = presentationList.Count;
        for (int i = 0; i < n; i++)
        {
            // inlined next, unlikely we get to 32bit boundary/overflow
            int r = i + (int)(Random.Shared.NextDouble() * (n - i));
            (presentationList[r], presentationList[i]) = (presentationList[i], presentationList[r]);
        }
    }
}
