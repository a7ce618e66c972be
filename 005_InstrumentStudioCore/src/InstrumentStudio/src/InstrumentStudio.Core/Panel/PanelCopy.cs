namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Panel instruments as values - what a panel is made of when it is off the
/// desk: copied, pasted into another panel, or imported from one. Pure
/// arithmetic and cloning, so the rules live here where a test can reach them.
/// </summary>
public static class PanelCopy
{
    /// <summary>
    /// The same instrument under a NEW id. A pasted or imported copy that kept
    /// the original's id would show the original's live state. Everything
    /// else - position, size, dataref bindings, lock and nice state - carries
    /// over unchanged: a copy is meant to behave as its source does.
    /// </summary>
    public static PanelInstrument Clone(PanelInstrument source) => new()
    {
        InstanceId = Guid.NewGuid().ToString(),
        Uuid = source.Uuid,
        PackagePath = source.PackagePath,
        StoreId = source.StoreId,
        X = source.X,
        Y = source.Y,
        Width = source.Width,
        Height = source.Height,
        Z = source.Z,
        NativeWidth = source.NativeWidth,
        NativeHeight = source.NativeHeight,
        // New dictionary identity for copies/pastes.
        Properties = new Dictionary<string, string>(source.Properties),
        NiceKnob = source.NiceKnob,
        Locked = source.Locked == null ? null : [.. source.Locked],
        Datarefs = source.Datarefs == null
            ? null
            : new Dictionary<string, InstrumentStudio.Core.VELTEVIKApi.DatarefBinding>(source.Datarefs),
        TextScale = source.TextScale,
        RefreshHz = source.RefreshHz,
    };

    /// <summary>
    /// Pasteable copies of imported instruments, shifted right so nothing pastes
    /// on top of the destination's existing instruments. Every copy gets a new
    /// InstanceId (see <see cref="Clone"/>).
    /// </summary>
    public static List<PanelInstrument> Import(
        IReadOnlyList<PanelInstrument> source, IReadOnlyList<PanelInstrument> existing)
    {
        var copies = source.Select(Clone).ToList();
        if (copies.Count == 0 || existing.Count == 0) return copies;
        var shift = existing.Max(i => i.X + i.Width) + 20 - copies.Min(i => i.X);
        foreach (var copy in copies) copy.X += shift;
        return copies;
    }

    /// <summary>
    /// Whether the panel window accepts a drag as imports: one started by the
    /// library window, or one carrying a panel path or a panel file.
    /// </summary>
    public static bool AcceptDrop(bool library, bool panelPath, bool panelFile)
        => library || panelPath || panelFile;
}
