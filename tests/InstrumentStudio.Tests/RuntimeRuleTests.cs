using InstrumentStudio.Core;
using InstrumentStudio.Core.App;

namespace InstrumentStudio.Tests;

public class RuntimeRuleTests
{
    static LuaInstrumentHost Run(TempFolder temp, string logic, IReadOnlyDictionary<string, string>? saved = null, string name = "rules")
    {
        var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(TempFolder.Instrument(temp, name, logic))), new SimBus());
        if (saved != null) host.UsePanelProperties(saved);
        host.Load();
        return host;
    }

    // A timer and a button press reach the script's callbacks; the release goes to the pressed button.
    [Fact]
    public void TimersAndButtonPressesReachTheScriptsCallbacks()
    {
        using var temp = new TempFolder();
        using var host = Run(temp, """
            ticks, last_max, pressed, released = 0, 0, 0, 0
            timer_start(0, 5, 2, function(count, max) ticks = count; last_max = max end)
            button_add(nil, nil, 10, 10, 40, 40, function() pressed = pressed + 1 end, function() released = released + 1 end)
            """);

        var until = DateTime.UtcNow.AddSeconds(5);
        while (host.Script.Globals.Get("ticks").Number < 2 && DateTime.UtcNow < until) { host.Pump(); Thread.Sleep(10); }
        for (var i = 0; i < 5; i++) { host.Pump(); Thread.Sleep(10); }
        Assert.Equal(2, host.Script.Globals.Get("ticks").Number);     // stops at its count
        Assert.Equal(2, host.Script.Globals.Get("last_max").Number);

        host.Pointer(200, 200, true);                                  // a miss
        host.Pointer(200, 200, false);
        host.Pointer(30, 30, true);
        host.Pointer(90, 90, false);                                   // released off the button
        host.Pump();
        Assert.Equal((1.0, 1.0), (host.Script.Globals.Get("pressed").Number, host.Script.Globals.Get("released").Number));
    }

    [Fact]
    public void AnErrorInACallbackIsLoggedAndTheInstrumentKeepsRunning()
    {
        using var temp = new TempFolder();
        using var host = Run(temp, """
            after = 0
            button_add(nil, nil, 0, 0, 50, 50, function() error("boom in press") end)
            timer_start(0, function() after = after + 1 end)
            """);

        host.Pointer(10, 10, true);
        host.Pointer(10, 10, false);
        var until = DateTime.UtcNow.AddSeconds(5);
        while (host.Script.Globals.Get("after").Number < 1 && DateTime.UtcNow < until) { host.Pump(); Thread.Sleep(10); }

        Assert.Contains(host.Log, l => l.StartsWith("callback:") && l.Contains("boom in press"));
        Assert.Equal(1, host.Script.Globals.Get("after").Number);
    }

    [Fact]
    public void AnErrorWhileLoadingNamesTheLineInsteadOfTakingTheStudioDown()
    {
        using var temp = new TempFolder();
        var ex = Assert.ThrowsAny<Exception>(() => Run(temp, "x = 1\nnot_a_function()\n").Dispose());
        Assert.Contains("logic.lua:2", LuaDebugHub.Describe(ex));
    }

    // Edit a user property, reset to the declared defaults, undo and redo it,
    // the way MainViewModel.WriteUserProp / ResetPropsToDefaults / StepPropUndo drive them.
    [Fact]
    public void PropertyEditsResetToTheDeclaredDefaultsAndUndoRedoAsOneBatch()
    {
        using var temp = new TempFolder();
        const string logic = """
            user_prop_add_integer("Brightness", 0, 100, 70, "Screen brightness")
            user_prop_add_boolean("Night", false, "Night lighting")
            """;
        var undo = new PropertyUndoStack();
        var saved = new Dictionary<string, string> { ["Brightness"] = "40", ["Night"] = "true" };
        undo.Record("Brightness", "70", "40");

        Dictionary<string, string> defaults;
        using (var fresh = Run(temp, logic, new Dictionary<string, string>()))
            defaults = fresh.Api.PropertySnapshot().ToDictionary(p => p.Name, p => p.Value);
        Assert.Equal("70", defaults["Brightness"]);
        Assert.Equal("false", defaults["Night"]);
        using (var edited = Run(temp, logic, saved, "edited"))
            Assert.Equal("40", edited.Api.PropertySnapshot().Single(p => p.Name == "Brightness").Value);

        Assert.True(PropertyDefaults.DiffersFromDefaults(saved, defaults));
        var reset = PropertyDefaults.ResetChanges(saved, defaults);
        Assert.Equal(["Brightness", "Night"], reset.Select(c => c.Name));
        foreach (var c in reset) saved.Remove(c.Name);
        undo.RecordBatch(reset);

        var back = undo.Undo()!;
        Assert.Equal([("Brightness", "40"), ("Night", "true")], back);
        var forward = undo.Redo()!;
        Assert.All(forward, c => Assert.Null(c.Value));                 // redo removes the keys again
        Assert.Equal([("Brightness", "40")], undo.Undo()!.Take(1));
    }

    [Fact]
    public void PropertyUndoIgnoresNonChangesForgetsRedoOnANewEditAndKeepsItsLimit()
    {
        var undo = new PropertyUndoStack { Limit = 2 };
        undo.Record("a", "1", "1");
        Assert.False(undo.CanUndo);

        undo.Record("a", "1", "2");
        undo.Undo();
        Assert.True(undo.CanRedo);
        undo.Record("a", "1", "3");
        Assert.False(undo.CanRedo);

        undo.Record("b", "1", "2");
        undo.Record("c", "1", "2");
        Assert.Equal("c", undo.Undo()![0].Name);
        Assert.Equal("b", undo.Undo()![0].Name);
        Assert.Null(undo.Undo());

        Assert.True(PropertyUndoStack.Applies("Instrument", textFocused: true, focusedIsPropField: true, propFieldHasPendingEdit: false));
        Assert.False(PropertyUndoStack.Applies("Instrument", true, true, propFieldHasPendingEdit: true));
        Assert.False(PropertyUndoStack.Applies("Panels", false, false, false));
    }

    [Fact]
    public void AnEndlessLoopInsideAScriptsOwnCoroutineIsStopped()
    {
        var run = Task.Run(() =>
        {
            using var script = new InstrumentStudio.Core.Scripting.Script { InstructionLimitPerCall = 1_000_000 };
            Assert.ThrowsAny<InstrumentStudio.Core.Scripting.ScriptRuntimeException>(() =>
                script.DoString("local co = coroutine.create(function() while true do end end)\ncoroutine.resume(co)\nwhile true do end"));
        });
        Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "the runaway coroutine was never stopped");
        run.GetAwaiter().GetResult();
    }

    [Fact]
    public void FunctionsAScriptHandsToTheHostAreFreedOnceTheHostDropsThem()
    {
        using var script = new InstrumentStudio.Core.Scripting.Script();
        script.Globals["take"] = InstrumentStudio.Core.Scripting.DynValue.NewCallback((_, args) => args[0]);
        double LuaKilobytes()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return script.DoString("collectgarbage() collectgarbage() return collectgarbage('count')").Number;
        }
        script.DoString("for i = 1, 20000 do take(function() return i end) end");
        var before = LuaKilobytes();
        script.DoString("for i = 1, 20000 do take(function() return i end) end");
        Assert.InRange(LuaKilobytes() - before, -1000, 200);
    }
}
