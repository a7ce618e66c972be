/*
 * Plain settable data: an optional Label, Sim defaulting to "*", and an Aircraft list starting
 * empty.
 */
namespace InstrumentStudio.Core.Panel;

public sealed class PanelMatch
{
	public string? Label { get; set; }
	public string Sim { get; set; } = "*";
	public List<string> Aircraft { get; set; } = new();
}
