using System.ComponentModel;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace PelmeRio;

/// <summary>One machine card on the tour preview's live floor, drawn the same for the same tick.</summary>
public sealed class DemoMachine(string name, int rpm, int counter, string status, int index) : INotifyPropertyChanged
{
    // From this tick on Machine 3 is at fault, as TourPreview's counts show.
    internal const int FaultTick = 9;
    /// <summary>
    /// The zero-based index 2 is the third card, Machine 3.
    /// </summary>
    private const int FaultingMachine = 2;
    private int _tick;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name => name;

    public string StatusLabel => Faulted ? "Fault" : status;

    /// <summary>
    /// A new brush is built on every read, so the colour follows the current label.
    /// </summary>
    public SolidColorBrush StatusBrush => new(StatusLabel switch
    {
        "Running" => Color.FromArgb(0xFF, 0x00, 0xD4, 0xFF),
        "Fault" => Color.FromArgb(0xFF, 0xFF, 0x5A, 0x5F),
        "Stopped" => Color.FromArgb(0xFF, 0x81, 0x8C, 0xF8),
        _ => Color.FromArgb(0xFF, 0x9A, 0xA5, 0xB2)
    });

    public string RpmLabel => $"{(Faulted ? 0 : rpm)} RPM";

    public string CounterLabel => $"Counter {counter + RunTicks:N0}";

    /// <summary>
    /// Example: index 1 at 5 run ticks gives (17 + 20) % 100 = 37.
    /// </summary>
    public double RollPercent => (index * 17 + RunTicks * 4) % 100;

    private bool Faulted => index == FaultingMachine && _tick >= FaultTick;

    // A stopped or offline machine keeps its figures; the faulted one keeps those of its last running tick.
    private int RunTicks => status != "Running" ? 0 : Faulted ? FaultTick - 1 : _tick;

    public void Update(int tick)
    {
        _tick = tick;
        // An empty property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
