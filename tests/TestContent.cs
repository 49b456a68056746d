namespace NewFirearms.Tests;

/// <summary>
/// Content the tests add to the shipped content before the plug-in loads it.
/// </summary>
public static class TestContent
{
    public static readonly string[] Pngs = { };
    public static readonly (string, string)[] Files = { };
}
