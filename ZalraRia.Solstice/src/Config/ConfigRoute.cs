/*
 * Enumerations for session kind, server kind and block reason; each type has its own default value
 * first.
 */
namespace ZalraRia.Solstice.Config
{
    public enum SessionKind
    {
        SinglePlayer,
        Host,
        DedicatedServer,
        RemoteClient
    }

    public enum ServerKind
    {
        Unknown,
        Vanilla,
        CrucibleWithoutSolstice,
        Solstice
    }

    public enum BlockReason
    {
        None,
        SetByServer,
        VanillaServer,
        ProductDisabled,
        NotAdmin,
        AuthorityPending
    }
}
