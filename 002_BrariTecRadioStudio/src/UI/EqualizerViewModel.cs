using System.ComponentModel;
using BrariTecRadioStudio.AudioEngine.Processing.Core;

namespace BrariTecRadioStudio.UI;

/// <summary>
/// Equalizer section of the processor window. Like the limiter and multiband view models it reads
/// Chain.State.Equalizer, falling back to EqualizerState.Default when none is set.
/// </summary>
public sealed class EqualizerViewModel : INotifyPropertyChanged
{
    private readonly AudioProcessorChain _chain; private bool? _last;
    public EqualizerViewModel(AudioProcessorChain c){_chain=c;}
    public bool Enabled=>(_chain.State.Equalizer??EqualizerState.Default).Enabled;
    /// <summary>Raises Enabled only when it differs from the last value shown.</summary>
    public void Refresh(){if(_last==Enabled)return;_last=Enabled;PropertyChanged?.Invoke(this,new(nameof(Enabled)));}
    public event PropertyChangedEventHandler? PropertyChanged;
}
