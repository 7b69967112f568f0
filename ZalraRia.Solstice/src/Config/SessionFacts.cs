namespace ZalraRia.Solstice.Config
{
    /// <summary>What SettingAccess needs to know about this session.</summary>
    public readonly struct SessionFacts
    {
        public SessionFacts(bool isAuthority, ServerKind server, bool admin)
        {
            IsAuthority = isAuthority;
            Server = server;
            Admin = admin;
        }

        /// <summary>This process decides the shared values (single player, host or server).</summary>
        public bool IsAuthority { get; }

        /// <summary>What the connected server runs.</summary>
        public ServerKind Server { get; }

        /// <summary>The player is an admin on that server.</summary>
        public bool Admin { get; }
    }
}
