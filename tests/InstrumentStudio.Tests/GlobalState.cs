namespace InstrumentStudio.Tests;

/// <summary>Tests that point the program's process-wide settings (settings file, caches, the
/// debugger hub) somewhere else run here, one at a time and apart from the parallel ones.</summary>
[CollectionDefinition("process-wide", DisableParallelization = true)]
public sealed class ProcessWide;
