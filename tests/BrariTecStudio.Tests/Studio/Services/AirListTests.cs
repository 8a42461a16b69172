/*
 * Exercises AirListController, which picks the next program track from two lists, A and B, using
 * an injected file-existence check, a play history and a clock. One test makes ten shuffle picks
 * over five tracks and checks that each half of the run is a full permutation. The other checks
 * that fixed order skips a missing file, and that a pending switch resumes list B after the last
 * track started from it.
 */
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;

namespace BrariTecStudio.Tests.Studio.Services;

public class AirListTests
{
    private static List<PlaylistTrack> Tracks(string list, int count)
        => Enumerable.Range(1, count).Select(i => new PlaylistTrack($"/{list}/Artist{i} - Song{i}.mp3")).ToList();

    [Fact]
    public void ShuffleListPlaysEveryTrackOncePerCycle()
    {
        var a = Tracks("a", 5);
        var clock = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The clock lambda captures the local variable, so advancing clock inside the loop moves
        // the controller's time.
        var air = new AirListController(() => a, () => [], _ => true, new PlayHistoryService(), () => clock);
        air.A.ShuffleEnabled = true;
        air.A.ArtistCooldown = 2;

        string? current = null;
        var played = new List<string>();
        for (var i = 0; i < 10; i++)
        {
            var next = air.NextTrack(AirSide.A, current)!;
            // Asking again before the play is registered must return the same instance, so a pick
            // holds until it is consumed.
            Assert.Same(next, air.NextTrack(AirSide.A, current));
            air.OnProgramTrackStarted(next.FilePath);
            air.RegisterPlayed(AirSide.A, next);
            // Each play gets a later timestamp in the history, four minutes after the previous
            // one.
            clock = clock.AddMinutes(4);
            played.Add(current = next.FilePath);
        }

        Assert.Equal(5, played.Take(5).Distinct().Count());
        Assert.Equal(5, played.Skip(5).Distinct().Count());
    }

    [Fact]
    public void FixedOrderSkipsMissingFilesAndAPendingSwitchTakesTheOtherListsReadyTrack()
    {
        var a = Tracks("a", 3);
        var b = Tracks("b", 2);
        var air = new AirListController(() => a, () => b, path => path != a[1].FilePath, new PlayHistoryService());

        // a[1] is reported missing, so after a[0] comes a[2], and after a[2] the list wraps to
        // a[0].
        Assert.Equal(a[2], air.NextTrack(AirSide.A, a[0].FilePath));
        Assert.Equal(a[0], air.NextTrack(AirSide.A, a[2].FilePath));

        air.OnProgramTrackStarted(b[0].FilePath);
        air.OnProgramTrackStarted(a[0].FilePath);
        air.RequestSwitch(AirSide.B, AirSwitchTiming.AfterCurrent, AirSwitchStyle.Fade, null);
        // B's last started track was b[0], so the switch hands over b[1] and flags it as coming
        // from the switch.
        var (track, side, fromSwitch) = air.ResolveNextProgram(a[0].FilePath);
        Assert.Equal((b[1], AirSide.B, true), (track, side, fromSwitch));
    }
}
