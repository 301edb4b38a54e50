/*
 * Describes one application by name, executable path, optional root folder and icon; only Selected
 * can change after creation.
 */
using System.Windows.Media;

namespace Kerosine.Services;

public sealed class DiscoveredApp
{
    public string Name { get; init; } = "";
    public string ExePath { get; init; } = "";
    public string? RootFolder { get; init; }
    public ImageSource? Icon { get; init; }
    public bool Selected { get; set; }
}
