using System;
using System.Reflection;

namespace Brateria.Shared;

// Game members a mod hooks or reads, as data: one line of declaration per target and one shared resolver.
//
// Resolved per call rather than cached, so a target that did not exist at one moment is retried the next.
internal abstract class GameMember(Type type, string name)
{
    /// <summary>
    /// Instance and Static together let one flag set find either kind of member.
    /// </summary>
    internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    internal readonly Type Type = type;
    internal readonly string Name = name;

    internal abstract MemberInfo FindMember();

    // A type nested inside another, public or not.
    internal static Type Nested(Type outer, string name)
        => outer.GetNestedType(name, BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Type is null when the containing type was itself missing, and the text still reads sensibly
    /// in log lines.
    /// </summary>
    public override string ToString() => $"{Type?.Name ?? "<missing type>"}.{Name}";
}

internal sealed class GameMethod(Type type, string name, params Type[] args) : GameMember(type, name)
{
    internal readonly Type[] Args = args;

    internal MethodInfo Find()
    {
        // An empty Args matches only the parameterless overload. Any exception, such as an
        // ambiguous match, becomes null, which callers treat as not found.
        try { return Type?.GetMethod(Name, Any, null, Args, null); }
        catch (Exception) { return null; }
    }

    internal override MemberInfo FindMember() => Find();
}

internal sealed class GameField(Type type, string name) : GameMember(type, name)
{
    internal FieldInfo Find()
    {
        // As with methods, a lookup that throws reads as a missing field.
        try { return Type?.GetField(Name, Any); }
        catch (Exception) { return null; }
    }

    internal override MemberInfo FindMember() => Find();
}

internal sealed class GameProperty(Type type, string name) : GameMember(type, name)
{
    internal PropertyInfo Find()
    {
        try { return Type?.GetProperty(Name, Any); }
        catch (Exception) { return null; }
    }

    internal override MemberInfo FindMember() => Find();
}

internal static class SharedGameMembers
{
    internal static readonly GameField PickupTransferOrb_orbEffectPrefab =
        new(typeof(RoR2.Orbs.PickupTransferOrb), nameof(RoR2.Orbs.PickupTransferOrb.orbEffectPrefab));

    internal static readonly GameMethod DynamicBone_SetupParticles = new(typeof(DynamicBone), nameof(DynamicBone.SetupParticles));
    internal static readonly GameMethod DynamicBone_InitTransforms = new(typeof(DynamicBone), nameof(DynamicBone.InitTransforms));
    /// <summary>
    /// A string name means a renamed method shows up as not found at hook time instead of failing
    /// the build.
    /// </summary>
    internal static readonly GameMethod DynamicBone_ResetParticlesPosition =
        new(typeof(DynamicBone), "ResetParticlesPosition");
    /// <summary>
    /// The float argument picks the overload taking one float.
    /// </summary>
    internal static readonly GameMethod DynamicBone_UpdateDynamicBones =
        new(typeof(DynamicBone), nameof(DynamicBone.UpdateDynamicBones), typeof(float));
}
