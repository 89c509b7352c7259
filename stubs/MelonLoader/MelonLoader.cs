// A plain stand-in for MelonLoader, which no registry serves here: only what AutoBhop uses, and a
// Main that plays the loader. It loads the mod named by its argument, calls it once a frame until a
// line or the end of standard input arrives, then tells it that the game quits.
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
        Version = version;
        Author = author;
    }

    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; internal set; }

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnApplicationQuit() { }
}

public static class MelonLogger
{
    public class Instance
    {
        private readonly string _name;

        public Instance(string name) => _name = name;

        public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
    }
}

internal static class Loader
{
    private static void Main(string[] args)
    {
        var info = Assembly.LoadFrom(args[0]).GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        Console.WriteLine($"Loaded {info.Name} v{info.Version} by {info.Author}.");

        mod.OnInitializeMelon();
        // A frame is about 16 ms; the game runs until a line, or the end of standard input, arrives.
        var quit = Task.Run(Console.In.ReadLine);
        while (!quit.Wait(16)) mod.OnUpdate();
        mod.OnApplicationQuit();
    }
}
