using System.ComponentModel;

namespace BrariTecRadioStudio.Models
{
    /// <summary>
    /// Only StartTimeText, RowState and EnergyLevel raise change notifications; the init-only
    /// properties are fixed after creation.
    /// </summary>
    public sealed class PlaylistListRow : INotifyPropertyChanged
    {
        public required string NumberText { get; init; }

        /// <summary>Pun prikazni tekst (fajl ili naslov); iz njega se parsiraju Artist i Title.</summary>
        public required string DisplayName { get; init; }

        public required string DurationText { get; init; }
        public required string FilePath { get; init; }
        public required bool IsCurrent { get; init; }

        /// <summary>True ako fajl na FilePath ne može da se pronađe na disku.</summary>
        public bool IsMissing { get; init; }

        // Artist/Title se parsiraju iz DisplayName jednom, pri prvom pristupu
        // (DisplayName je init-only, pa je rezultat stabilan za ceo život instance).
        private TrackDisplayName? _name;
        /// <summary>
        /// Parsed lazily once; safe to cache because DisplayName is init-only.
        /// </summary>
        private TrackDisplayName Name => _name ??= TrackDisplayName.From(DisplayName);

        public string ArtistText => Name.Artist;
        /// <summary>
        /// Separator appears only when an artist was parsed, so title-only rows show no leading
        /// dash.
        /// </summary>
        public string ArtistSeparator => Name.HasArtist ? " — " : string.Empty;
        public string TitleText => Name.Title;

        public string StartTimeText
        {
            get => _startTimeText;
            // Notifies only on an actual change to avoid needless UI refreshes.
            set { if (_startTimeText != value) { _startTimeText = value; OnPropertyChanged(nameof(StartTimeText)); } }
        }
        private string _startTimeText = string.Empty;

        public string RowState
        {
            get => _rowState;
            set { if (_rowState != value) { _rowState = value; OnPropertyChanged(nameof(RowState)); } }
        }
        private string _rowState = string.Empty;

        public int EnergyLevel
        {
            get => _energyLevel;
            set { if (_energyLevel != value) { _energyLevel = value; OnPropertyChanged(nameof(EnergyLevel)); } }
        }
        private int _energyLevel;

        // Tip elementa u playlisti; podrazumevano MUZIKA.
        public string TypeKey { get; init; } = "MUZIKA";
        /// <summary>
        /// TypeKey and TypeText default to the same value but are set independently.
        /// </summary>
        public string TypeText { get; init; } = "MUZIKA";

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public override string ToString() => DisplayName;
    }
}
