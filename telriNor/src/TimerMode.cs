/// <summary>
/// How a MultimediaTimer fires; the values are winmm's TIME_ONESHOT and TIME_PERIODIC.
/// </summary>
public enum TimerMode
{
    OneShot = 0,
    Periodic = 1
}

/// <summary>
/// Thrown when winmm cannot create the timer event.
/// </summary>
public sealed class TimerException : System.Exception
{
    public TimerException(string message)
        : base(message)
    {
    }
}
