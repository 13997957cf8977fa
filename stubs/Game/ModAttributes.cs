// Stand-in for the game's mod-loader marker: [MycoMod(id, flags)] on a plug-in class and its ModFlags.
using System;

[Flags]
public enum ModFlags
{
    ClientSideOnly = 1,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class MycoMod : Attribute
{
    public string Id { get; }
    public ModFlags Flags { get; }

    public MycoMod(string id, ModFlags flags)
    {
        Id = id;
        Flags = flags;
    }
}
