using System;

namespace InstrumentStudio.Core;

/// <summary>
/// One node that may hold the Nice monitor, with its owner, a liveness test
/// and the callbacks <paramref name="Turn"/>, <paramref name="Push"/> and the
/// optional <paramref name="Inner"/>.
/// </summary>
public sealed record NiceTarget(object Owner, SceneNode Node,
    Func<bool> Alive, Action<int> Turn, Action<bool> Push,
    Action<int>? Inner = null);
