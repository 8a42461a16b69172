using BrariTecRadioStudio.Services;

namespace BrariTecRadioStudio.UI;

/// <summary>
/// What the ads and blocks workspace reads from the studio: the ad event log and the as-run
/// reports folder.
/// </summary>
public partial class MainWindow
{
    internal AdEventLogService AdEventLog => _adEventLog;

    internal string AsRunReportsDirectory => ReportsDirectory;
}
