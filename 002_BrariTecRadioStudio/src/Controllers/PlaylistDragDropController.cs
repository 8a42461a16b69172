/*
 * Tracks a possible drag from a playlist ListBox and builds its drop data. A left-button press on
 * an item stores the press point and that list. Each later mouse move passes through
 * TryBuildDragData, which starts a drag only when the button is still down, the pointer is over
 * the same list and an item, and it has moved past the system drag threshold. Track path and
 * playlist name come from caller callbacks. The stored state lasts until Reset or a press outside
 * an item.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Controllers
{
    /// <summary>
    /// Prevlačenje stavki iz playliste (ListBox). Pamti početnu tačku i izvornu listu;
    /// putanju stavke i ime playliste dobija preko prosleđenih funkcija.
    /// </summary>
    public sealed class PlaylistDragDropController
    {
        /// <summary>
        /// Set together by a press on an item and cleared together by Reset; while either is null,
        /// TryBuildDragData returns false.
        /// </summary>
        private Point? _playlistDragStartPoint;
        private ListBox? _playlistDragSourceList;
        /// <summary>
        /// MinValue lets the first auto-scroll call pass the 60 ms throttle at once.
        /// </summary>
        private DateTime _lastPlaylistAutoScrollAt = DateTime.MinValue;

        public void HandlePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            // Maps the clicked visual, such as text or a border inside the row, to the ListBoxItem
            // that holds it; empty space in the list yields no item.
            var item = ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject);
            if (item is not ListBoxItem)
            {
                // Clearing here stops a later move from starting a drag from an older press.
                Reset();
                return;
            }

            // Taken relative to the list, the same way move positions are taken, so the two can be
            // subtracted.
            _playlistDragStartPoint = e.GetPosition(listBox);
            _playlistDragSourceList = listBox;
        }

        public bool TryBuildDragData(object sender, System.Windows.Input.MouseEventArgs e, Func<ListBox, string?> resolveTrackPath, Func<ListBox, string?> resolvePlaylistName, out ListBox? currentList, out DataObject? dragData)
        {
            currentList = null;
            dragData = null;

            if (e.LeftButton != MouseButtonState.Pressed || _playlistDragStartPoint is null || _playlistDragSourceList is null)
            {
                return false;
            }

            // A move reported by a different list than the one pressed never starts a drag.
            if (sender is not ListBox listBox || !ReferenceEquals(listBox, _playlistDragSourceList))
            {
                return false;
            }

            // Set before the threshold check, so the caller gets the list even when false is
            // returned from here on.
            currentList = listBox;

            var pos = e.GetPosition(listBox);
            var diff = pos - _playlistDragStartPoint.Value;
            // A drag starts once either axis reaches its system minimum; if both minimums were 4,
            // a move of (3, 2) stays a click while (0, 5) starts a drag.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return false;
            }

            var originalSource = e.OriginalSource as DependencyObject;
            // The pointer must still be over an item, not over empty space or the scrollbar.
            if (FindAncestor<ListBoxItem>(originalSource) is null)
            {
                return false;
            }

            // A null or blank path from the callback cancels the drag.
            var trackPath = resolveTrackPath(listBox);
            if (string.IsNullOrWhiteSpace(trackPath))
            {
                return false;
            }

            dragData = new DataObject();
            // A drop target reads the track path and the source playlist name under these two
            // format names; the playlist name may be null.
            dragData.SetData("BrariTecStudioPlaylistTrack", trackPath);
            dragData.SetData("BrariTecStudioPlaylistSource", resolvePlaylistName(listBox));
            return true;
        }

        public void AutoScrollPlaylistDuringDrag(ListBox listBox, Point position)
        {
            var now = DateTime.UtcNow;
            // Throttle: at most one scroll step per 60 ms, using UTC so local clock changes do not
            // stall it.
            if ((now - _lastPlaylistAutoScrollAt).TotalMilliseconds < 60)
            {
                return;
            }

            // Uses the first ScrollViewer found depth-first inside the list's template; without
            // one nothing scrolls.
            var scrollViewer = FindDescendant<ScrollViewer>(listBox);
            if (scrollViewer is null)
            {
                return;
            }

            const double edgePixels = 28;
            if (position.Y < edgePixels)
            {
                // Moves one offset unit up, clamped at 0: one item when the viewer scrolls by
                // items, one pixel otherwise.
                scrollViewer.ScrollToVerticalOffset(Math.Max(0, scrollViewer.VerticalOffset - 1));
                // The time is stored only after a scroll, so entering an edge zone scrolls at
                // once.
                _lastPlaylistAutoScrollAt = now;
            }
            else if (position.Y > Math.Max(edgePixels, listBox.ActualHeight - edgePixels))
            {
                // The Math.Max keeps the bottom zone from overlapping the top one. At height 300
                // the bottom zone starts past 272; at height 40 it starts past 28.
                scrollViewer.ScrollToVerticalOffset(Math.Min(scrollViewer.ScrollableHeight, scrollViewer.VerticalOffset + 1));
                _lastPlaylistAutoScrollAt = now;
            }
        }

        public void Reset()
        {
            _playlistDragStartPoint = null;
            _playlistDragSourceList = null;
        }

        /// <summary>
        /// Returns current itself if it is a T. It climbs through visual parents for Visual and
        /// Visual3D nodes and through logical parents for other nodes, such as text content
        /// elements.
        /// </summary>
        public static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current is not null)
            {
                if (current is T typed)
                {
                    return typed;
                }

                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first match; root itself is never tested.
        /// </summary>
        public static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root is null)
            {
                return null;
            }

            var childrenCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed)
                {
                    return typed;
                }

                var nested = FindDescendant<T>(child);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return null;
        }
    }
}
