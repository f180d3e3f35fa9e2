namespace PubgRecoilController.Models;

public sealed class EqualizerBand
{
    public double Frequency { get; set; }
    public double Gain { get; set; }
    // EqualizerMath.DefaultLayout sets only Frequency and Gain, so the defaults are an octave-wide peak.
    public double Q { get; set; } = EqualizerMath.OctaveQ;
    public string Type { get; set; } = "PK";

    public EqualizerBand Clone() => new() { Frequency = Frequency, Gain = Gain, Q = Q, Type = Type };
}

public enum EqualizerApoState { NotInstalled, NoDevice, Ready }

public enum EqualizerPresetKind { BuiltIn, Custom }
