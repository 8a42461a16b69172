using System.Threading.Tasks;

/// <summary>
/// Two players sharing one output; Active plays braritec, Standby holds the queued track.
/// </summary>
public class DualPlayer
{
    public AudioPlayer PlayerA { get; private set; } = new AudioPlayer();
    public AudioPlayer PlayerB { get; private set; } = new AudioPlayer();

    private bool isAActive = true;
    private bool isSwitching = false;

    private int fadeDurationMs = 2000;

    private readonly object fadeLock = new object();
    private bool fadeCancelled = false;

    public AudioPlayer Active =>
        isAActive ? PlayerA : PlayerB;

    public AudioPlayer Standby =>
        isAActive ? PlayerB : PlayerA;

    public void LoadNext(string filePath)
    {
        // Loading replaces whatever Standby held, and its volume starts at zero so the crossfade
        // can raise it.
        lock (fadeLock)
        {
            // A running fade gives up the player it was fading out before it is reloaded.
            fadeCancelled = true;
            Standby.Load(filePath);
            Standby.Volume = 0f;
        }
    }

    public void PlayActive()
    {
        Active.Volume = 1f;
        Active.Play();
    }

    public void Switch()
    {
        // A second Switch during a running fade is ignored.
        if (isSwitching)
            return;

        isSwitching = true;
        lock (fadeLock)
            fadeCancelled = false;

        var oldPlayer = Active;
        var newPlayer = Standby;

        newPlayer.Play();

        Task.Run(() =>
        {
            Crossfade(oldPlayer, newPlayer);
            isSwitching = false;
        });

        // Roles flip at once, while the fade runs in the background; the old player is stopped
        // only when the fade ends, unless LoadNext takes it over first.
        isAActive = !isAActive;
    }

    private void Crossfade(AudioPlayer from, AudioPlayer to)
    {
        int steps = 20;
        // 2000 ms over 20 steps gives 100 ms per step; the loop makes 21 steps, ending at 1 and 0.
        int sleep = fadeDurationMs / steps;

        for (int i = 0; i <= steps; i++)
        {
            float ratio = (float)i / steps;

            lock (fadeLock)
            {
                if (fadeCancelled)
                {
                    to.Volume = 1f;
                    return;
                }
                to.Volume = ratio;
                from.Volume = 1 - ratio;
            }

            System.Threading.Thread.Sleep(sleep);
        }

        lock (fadeLock)
        {
            if (!fadeCancelled)
                from.Stop();
        }
    }

    public void StopAll()
    {
        PlayerA.Stop();
        PlayerB.Stop();
    }
}
