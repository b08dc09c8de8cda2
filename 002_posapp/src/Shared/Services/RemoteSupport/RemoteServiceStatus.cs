namespace pos_app.Shared.Services.RemoteSupport
{
    /// <summary>What the service control manager currently says about the agent.</summary>
    public enum RemoteServiceStatus
    {
        /// <summary>Not registered.</summary>
        NotInstalled,

        /// <summary>Registered but not running.</summary>
        Stopped,

        /// <summary>Running.</summary>
        Running,

        /// <summary>One of the pending states — a transition is in flight and a second press would race it.</summary>
        Pending,
    }
}
