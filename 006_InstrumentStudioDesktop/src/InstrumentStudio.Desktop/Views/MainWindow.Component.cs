using System.Reflection;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow
{
    // Named controls of MainWindow.axaml that the window's other parts use besides the kept generator fields.
    internal Button RunButton = null!;
    internal Button StopButton = null!;
    internal Button RestartButton = null!;
    internal Button DebugVsCodeButton = null!;
    internal Button DatarefsButton = null!;
    internal Button PublishPick = null!;
    internal Button SimLink = null!;
    internal PathIcon SimIcon = null!;
    internal Button MsfsAddonInstall = null!;
    internal Button BridgeAppLink = null!;
    internal Button SealButton = null!;
    internal Button BulkSealButton = null!;
    internal Button PendingButton = null!;
    internal Button ResetPropsButton = null!;
    internal Button SetupInstrumentButton = null!;
    internal Button ShareInstrumentButton = null!;

    /// <summary>Loads MainWindow.axaml and fills each control field from the control of the same x:Name
    /// (the name generator is off for this view: the fields are kept in source).</summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var names = this.FindNameScope();
        foreach (var field in typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            if (typeof(Control).IsAssignableFrom(field.FieldType) && names?.Find(field.Name) is Control c && field.FieldType.IsInstanceOfType(c))
                field.SetValue(this, c);
    }
}
