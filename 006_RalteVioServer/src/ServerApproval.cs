using RalteVio.Shared;
using RalteVio.Shared.Protocol;

namespace RalteVio.Server
{
    /// <summary>
    /// Who may come in, as DenyReasons codes the client shows. The payload, version and capacity are checked at once;
    /// a ticket is then redeemed at the account service and must name the home this server holds, and a guest's only
    /// while its owner is in.
    /// </summary>
    public static class ServerApproval
    {
        /// <summary>
        /// Null when the join may go on. occupied counts connected clients and those still waiting for approval. With
        /// an account service a ticket is required; without one only a dev join (no ticket) can be let in.
        /// </summary>
        public static string Check(ConnectionPayload payload, int occupied, int capacity, bool hasBackend)
        {
            if (payload == null) return DenyReasons.BadPayload;
            if (payload.ClientVersion != CozyConstants.ClientVersion) return DenyReasons.VersionMismatch;
            if (occupied >= capacity) return DenyReasons.HomeFull;
            bool hasTicket = !string.IsNullOrEmpty(payload.Ticket);
            if (hasBackend && !hasTicket) return DenyReasons.BadTicket;
            if (!hasBackend && hasTicket) return DenyReasons.BackendUnavailable;
            return null;
        }

        /// <summary>
        /// The redeem's answer. A ticket the service does not know (unknown or used up) is bad_ticket; no answer, a
        /// server error or a refused server key leave the join unchecked: backend_unavailable. A ticket of another
        /// home than the one held (boundHome; null while the server is free) is wrong_home; a guest's ticket while the
        /// owner is not in (ownerPresent) is host_absent.
        /// </summary>
        public static string Redeemed(HttpResult result, TicketRedeemResponse ticket, string boundHome, bool ownerPresent)
        {
            if (!result.Ok || ticket == null || string.IsNullOrEmpty(ticket.HomeId))
                return result.Status == 404 ? DenyReasons.BadTicket : DenyReasons.BackendUnavailable;
            if (boundHome != null && boundHome != ticket.HomeId) return DenyReasons.WrongHome;
            return ticket.Role == Roles.Owner || ownerPresent ? null : DenyReasons.HostAbsent;
        }
    }
}
