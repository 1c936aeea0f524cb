namespace WelraRen;
/// <summary>Catálogo local do LightKit: preserva o modelo de 12CH e inclui fixtures Taltador.</summary>
internal static class FixtureLibrary
{
    /// <summary>
    /// Maps older profile names to current ones with a case-insensitive lookup. Unknown keys pass
    /// through unchanged.
    /// </summary>
    static readonly Dictionary<string,string> Legacy=new(StringComparer.OrdinalIgnoreCase)
    {
        ["Moving sem borda 12CH"]="Taltador Moving sem borda 12CH",
        ["Moving com borda 15CH"]="Taltador Moving com borda 15CH",
        ["Atomic ST-8+8 9CH"]="Taltador Atomic ST-8+8 9CH",
        ["Atomic ST-8+8 32CH"]="Taltador Atomic ST-8+8 32CH",
        ["Taltador Moving 12CH"]="Taltador Moving sem borda 12CH",
        ["Taltador Moving 15CH"]="Taltador Moving com borda 15CH",
        ["Taltador Atomic 9CH"]="Taltador Atomic ST-8+8 9CH",
        ["Taltador Atomic 32CH"]="Taltador Atomic ST-8+8 32CH"
    };
    public static string NormalizeProfile(string key)=>Legacy.TryGetValue(key,out var s)?s:key;
    public static string Reference(string key)=>NormalizeProfile(key).StartsWith("Taltador ",StringComparison.OrdinalIgnoreCase)?"Referência do fixture: Taltador":"";
    public static string NormalizeGroup(string group)=>group;
    /// <summary>
    /// Non-Taltador keys lose their last word, and the raw key is used there. For example, "Par LED
    /// 7CH" becomes "Par LED", and a key with no space is returned unchanged.
    /// </summary>
    public static string Family(string key)=>NormalizeProfile(key).StartsWith("Taltador Moving",StringComparison.OrdinalIgnoreCase)?"Taltador Moving":NormalizeProfile(key).StartsWith("Taltador Atomic",StringComparison.OrdinalIgnoreCase)?"Taltador Atomic":key.Contains(' ')?key[..key.LastIndexOf(' ')]:key;
    /// <summary>
    /// Rewrites the profiles in place, so saved shows that use old names load under the current
    /// ones.
    /// </summary>
    public static void Migrate(IEnumerable<Fixture> fixtures) {foreach(var f in fixtures)f.Profile=NormalizeProfile(f.Profile);}
}
