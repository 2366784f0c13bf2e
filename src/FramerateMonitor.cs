/// <summary>
/// An out of the box monitor/reporter that opens the built-in
/// user reporting interface when the average framerate drops
/// below a certain amount for a certain amount of time.
/// </summary>
/// <remarks>
/// This monitor will be most useful during testing phases of
/// development, when an app may have multiple performance problems,
/// and testers will find it very useful to send reports always when
/// a certain performance threshold is reached (for example, if the
/// app becomes unresponsive).
/// </remarks>
public class FramerateMonitor : UserReportingMonitor
{
    /// <summary>
    /// Seconds of consecutive frames below MinimumFramerate.
    /// </summary>
    private float duration;
    
    /// <summary>
    /// The maximum duration in seconds.
    /// </summary>
    public float MaximumDurationInSeconds;
    
    /// <summary>
    /// The minimum framerate allowed in Hertz (frames per second).
    /// </summary>
    public float MinimumFramerate;

    /// <summary>
    /// Constructor initializing the values in Inspector.
    /// </summary>
    public FramerateMonitor()
    {
        // These are only defaults. Values serialized from the Inspector replace them.
        MaximumDurationInSeconds = 10f;
        MinimumFramerate = 15f;
    }

    private void Update()
    {
        var deltaTime = UnityEngine.Time.deltaTime;
        // Rate of this single frame: a deltaTime of 0.1 gives 10 fps, below the default 15.
        // Time.deltaTime is scaled, so at timeScale 0 the rate is infinite and the count resets.
        if (1 / deltaTime < MinimumFramerate)
        {
            duration += deltaTime;
        }
        else
        {
            // One frame at or above the threshold restarts the count.
            duration = 0;
        }

        // With defaults, just over 10 seconds of frames under 15 fps triggers one report.
        if (duration > MaximumDurationInSeconds)
        {
            // Restarting the count means a further report needs another full slow stretch.
            duration = 0;
            Trigger();
        }
    }
}
