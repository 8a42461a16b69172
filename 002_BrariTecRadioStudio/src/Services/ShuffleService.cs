/*
 * Chooses the next playlist track, either in list order or at random with an artist cooldown. When
 * shuffling, the current track is excluded, and artists in the recent history and the current
 * track's artist are avoided where possible. The only state is the queue of recent artists, which
 * grows only through RegisterPlayedTrack. That method should therefore be called for each track
 * actually played, with the same cooldown value used when picking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Services
{
    public sealed class ShuffleService
    {
        private readonly Queue<string> _recentArtists = new();

        public PlaylistTrack? GetNextTrack(IEnumerable<PlaylistTrack>? tracks, string? currentPath, bool shuffleEnabled, int cooldownTracks)
        {
            var allTracks = (tracks ?? Array.Empty<PlaylistTrack>()).ToList();
            if (allTracks.Count == 0)
                return null;

            if (!shuffleEnabled)
                return GetNextSequential(allTracks, currentPath);

            var candidates = allTracks
                .Where(t => !string.Equals(t.FilePath, currentPath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Excluding the current track can leave nothing, as in a one-track playlist; the full
            // list is then used and that track repeats.
            if (candidates.Count == 0)
                candidates = allTracks.ToList();

            var cooldown = Math.Max(0, cooldownTracks);
            if (cooldown > 0)
            {
                // Only the last cooldown entries block an artist. Example: with cooldown 2 and a
                // history of A, B, C, the artists B and C plus the current track's artist are
                // blocked.
                var blockedArtists = _recentArtists
                    .TakeLast(cooldown)
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                var currentArtist = ArtistKeyHelper.FromPath(currentPath);
                if (!string.IsNullOrWhiteSpace(currentArtist))
                    blockedArtists.Add(currentArtist);

                var nonBlocked = candidates
                    .Where(t =>
                    {
                        var artist = ArtistKeyHelper.FromTrack(t);
                        return string.IsNullOrWhiteSpace(artist) || !blockedArtists.Contains(artist);
                    })
                    .ToList();

                // If every candidate is blocked, the cooldown is dropped rather than returning
                // nothing; tracks with no artist key are never blocked.
                if (nonBlocked.Count > 0)
                    candidates = nonBlocked;
            }

            return candidates[Random.Shared.Next(candidates.Count)];
        }

        public void RegisterPlayedTrack(PlaylistTrack? track, IEnumerable<PlaylistTrack>? playlistTracks, int cooldownTracks)
        {
            if (track == null)
                return;

            // Tracks not found in the given playlist by path do not enter the history.
            var belongsToCurrentPlaylist = playlistTracks?.Any(t => string.Equals(t.FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase)) == true;
            if (!belongsToCurrentPlaylist)
                return;

            var artist = ArtistKeyHelper.FromTrack(track);
            if (string.IsNullOrWhiteSpace(artist))
                return;

            _recentArtists.Enqueue(artist);
            // The history keeps four more entries than the cooldown; for example, cooldown 3 keeps
            // 7 artists and cooldown 0 keeps 4.
            var keep = Math.Max(1, Math.Max(0, cooldownTracks) + 4);
            while (_recentArtists.Count > keep)
                _recentArtists.Dequeue();
        }

        public void ResetHistory()
        {
            _recentArtists.Clear();
        }

        private static PlaylistTrack? GetNextSequential(IReadOnlyList<PlaylistTrack> allTracks, string? currentPath)
        {
            if (allTracks.Count == 0)
                return null;

            if (string.IsNullOrWhiteSpace(currentPath))
                return allTracks[0];

            var currentIndex = allTracks
                .Select((track, index) => new { track, index })
                .FirstOrDefault(x => string.Equals(x.track.FilePath, currentPath, StringComparison.OrdinalIgnoreCase))
                ?.index ?? -1;

            // Wraps to the first track when the current one is last or not in the list.
            return currentIndex < 0 || currentIndex + 1 >= allTracks.Count ? allTracks[0] : allTracks[currentIndex + 1];
        }
    }
}
