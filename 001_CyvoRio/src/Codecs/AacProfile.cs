namespace CyvoRio.Codecs;

/// <summary>AAC flavour: LC, HE-AAC v1 (SBR) or HE-AAC v2 (SBR + parametric stereo).</summary>
public enum AacProfile { Lc = 0, HeV1, HeV2 }
