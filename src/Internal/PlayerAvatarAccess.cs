namespace DidYouSeeThatMod.Internal
{
    /// <summary>Reads the game's player avatar state.</summary>
    internal static class PlayerAvatarAccess
    {
        /// <summary>Whether the avatar is the local player's.</summary>
        public static bool IsLocal(PlayerAvatar avatar) => avatar != null && avatar.isLocal;
    }
}
