namespace ValheimAdminForge.Net
{
    /// <summary>
    /// Who sent a request: peer id, host name and whether the server counts them as an admin.
    /// </summary>
    internal readonly struct AdminRequestContext
    {
        /// <summary>
        /// 0 stands for the listen host itself, both in RateLimited and in target resolution.
        /// </summary>
        public readonly long SenderPeerId;
        /// <summary>
        /// Can be null or empty; AuditLog writes "(host)" in that case.
        /// </summary>
        public readonly string SenderHostName;
        public readonly bool SenderIsAdmin;

        public AdminRequestContext(long senderPeerId, string senderHostName, bool senderIsAdmin)
        {
            SenderPeerId = senderPeerId;
            SenderHostName = senderHostName;
            SenderIsAdmin = senderIsAdmin;
        }
    }
}
