namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The one place that works out which opened instruments sit over or under which captured window, and changes that order. Both the placement surface (clicking a card to select it, the Z buttons) and the panel view (the property list's Z selector, and the placement surface again so the two stay in step) ask here, so there is exactly one idea of "the stack" and no second, hand-maintained copy of it to drift out of step.
/// </summary>
public static class PanelStack
{
    /// <summary>Back to front: the same order a scene is drawn in - windows behind the instruments, then instruments and captures.</summary>
    public static IReadOnlyList<StackPiece> Order(IReadOnlyList<PanelInstrument> instruments, IReadOnlyList<WindowCaptureLayer> captures)
    {
        var live = captures.Where(c => !c.Parked).ToList();
        var capturesBehind = live.Exists(c => c.BehindInstruments);
        var pieces = new List<(StackPiece Piece, int Z)>();

        if (capturesBehind)
        {
            // A window behind the instruments always sits under every instrument, whatever Z it has.
            foreach (var c in live.Where(c => c.BehindInstruments)) pieces.Add((new StackPiece(c.Id, true), c.Z));
            foreach (var i in instruments) pieces.Add((new StackPiece(i.InstanceId, false), 1_000_000 + i.Z));
            foreach (var c in live.Where(c => !c.BehindInstruments)) pieces.Add((new StackPiece(c.Id, true), 2_000_000 + c.Z));
        }
        else
        {
            foreach (var i in instruments) pieces.Add((new StackPiece(i.InstanceId, false), i.Z));
            foreach (var c in live) pieces.Add((new StackPiece(c.Id, true), c.Z));
        }

        return pieces.OrderBy(t => t.Z).ThenBy(t => t.Piece.Capture ? 0 : 1).Select(t => t.Piece).ToList();
    }

    /// <summary>Where a piece sits in a back-to-front order, or 0 when it is not there.</summary>
    public static int Index(IReadOnlyList<StackPiece> order, string id)
    {
        for (var i = 0; i < order.Count; i++) if (order[i].Id == id) return i;
        return 0;
    }

    /// <summary>Moves the selected pieces to the front or back of the whole stack, then renumbers the lot 0, 1, 2... so the order stays total.</summary>
    public static void Restack(IList<PanelInstrument> instruments, IList<WindowCaptureLayer> captures, IReadOnlyCollection<string> selected, bool front)
    {
        var order = Order(instruments.ToList(), captures.ToList());
        var moving = order.Where(p => selected.Contains(p.Id)).ToList();
        if (moving.Count == 0) return;
        var rest = order.Where(p => !selected.Contains(p.Id)).ToList();
        var next = front ? rest.Concat(moving) : moving.Concat(rest);

        var z = 0;
        foreach (var piece in next)
        {
            if (piece.Capture)
            {
                var cap = captures.First(c => c.Id == piece.Id);
                cap.Z = z;
                cap.BehindInstruments = false; // raising it above the instruments takes it out of the underlay band
            }
            else instruments.First(i => i.InstanceId == piece.Id).Z = z;
            z++;
        }
    }
}

/// <summary>One thing in the stack, by id, and whether it is a captured window (otherwise an instrument).</summary>
public readonly record struct StackPiece(string Id, bool Capture);
