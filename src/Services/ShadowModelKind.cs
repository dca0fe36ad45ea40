namespace DidYouSeeThatMod.Services
{
    /// <summary>
    /// What a shadow figure copies. It travels between players as a byte, so the values are fixed.
    /// </summary>
    public enum ShadowModelKind : byte
    {
        Player = 0,
        Entity = 1,
    }
}
