/*
 * Holds one immutable set of processor meter readings: per-channel input and output peak and RMS,
 * sample counts, bypass, block number, band and limiter reductions, and level-match state.
 */
namespace BrariTecRadioStudio.AudioEngine.Processing.Core;

/// <summary>
/// As a readonly record struct, it is copied by value, and two snapshots are equal only when every
/// field matches.
/// </summary>
public readonly record struct ProcessorMeterSnapshot(
    double InputPeakLeft,
    double InputPeakRight,
    double InputRmsLeft,
    double InputRmsRight,
    double OutputPeakLeft,
    double OutputPeakRight,
    double OutputRmsLeft,
    double OutputRmsRight,
    int LeftSampleCount,
    int RightSampleCount,
    int NonFiniteSampleCount,
    bool GlobalBypass,
    long BlockNumber,
    double MultibandLowReductionDb,
    double MultibandMidReductionDb,
    double MultibandHighReductionDb,
    double LimiterGainReductionDb,
    double LimiterPeakAfter,
    bool LimiterProcessing,
    bool MatchLevelEnabled,
    bool MatchLevelReady,
    bool MatchLevelLimited,
    double MatchGainDb);
