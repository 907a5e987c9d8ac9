using MelonLoader;

namespace ZenroLix;

/// <summary>What the mod that compiles ZenroLix in tells it: where its models are and where to log.</summary>
internal static class Kit
{
    /// <summary>Put before a model's file name to give its embedded resource name.</summary>
    public static string ModelResourcePrefix = "";
    public static MelonLogger.Instance Log;
}
