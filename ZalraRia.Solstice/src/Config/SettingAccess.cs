using System;

namespace ZalraRia.Solstice.Config
{
    /// <summary>Work out when a setting may be used.</summary>
    public static class SettingAccess
    {
        /// <summary>Why a setting may not be changed in this session, or None. The authority and local settings are never blocked; otherwise the kind of server and the admin flag decide.</summary>
        public static BlockReason Decide(SettingScope scope, SessionFacts facts)
        {
            // The authority and local settings return before the server kind is read, so even an
            // Unknown server never blocks them.
            if (facts.IsAuthority || scope == SettingScope.Local) return BlockReason.None;
            switch (facts.Server)
            {
                // Until the server kind is known every non-local setting is held back, admin or
                // not.
                case ServerKind.Unknown: return BlockReason.AuthorityPending;
                case ServerKind.Vanilla: return BlockReason.VanillaServer;
                case ServerKind.CrucibleWithoutSolstice: return BlockReason.ProductDisabled;
                // Only a Solstice server reaches here; the admin flag lifts the block for every
                // scope, cheats included.
                default:
                    if (facts.Admin) return BlockReason.None;
                    // A non-admin sees NotAdmin for a cheat and SetByServer for anything else, so
                    // the text explains which rule applied.
                    return scope == SettingScope.Cheat ? BlockReason.NotAdmin : BlockReason.SetByServer;
            }
        }

        /// <summary>True when the cheats are locked for this player: the player is not the authority and the server is not a Solstice server.</summary>
        public static bool CheatLocked(SessionFacts facts) => !facts.IsAuthority && facts.Server != ServerKind.Solstice;

        /// <summary>The text key for a reason; each reason has exactly one key. None has no text.</summary>
        public static string TextKey(BlockReason reason) => reason switch
        {
            BlockReason.SetByServer     => "blocked_set_by_server",
            BlockReason.VanillaServer   => "blocked_vanilla_server",
            BlockReason.ProductDisabled => "blocked_product_disabled",
            BlockReason.NotAdmin        => "blocked_not_admin",
            BlockReason.AuthorityPending => "blocked_authority_pending",
            _                           => throw new ArgumentException("No text for None.", nameof(reason))
        };
    }
}
