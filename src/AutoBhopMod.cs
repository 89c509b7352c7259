using MelonLoader;

[assembly: MelonInfo(typeof(AutoBhop.AutoBhopMod), "AutoBhop", "1.0.0", "AutoBhop")]

namespace AutoBhop;

/// <summary>The mod's start: MelonLoader creates it and calls it once a frame.</summary>
public class AutoBhopMod : MelonMod
{
    internal static MelonLogger.Instance Log;

    public override void OnInitializeMelon() => Log = LoggerInstance;

    /// <summary>Hooks the game window as soon as it exists; once hooked this returns at once.</summary>
    public override void OnUpdate() => WindowWatcher.EnsureAttached();

    public override void OnApplicationQuit() => WindowWatcher.Detach();
}
