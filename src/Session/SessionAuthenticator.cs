/*
 * Controls who may join a session, built on PurrNet's authentication behaviour. On the client it
 * sends the local GameSession's username, preferred color and requested role. On the server it
 * checks the name and role and refuses joins once the run is loading or in game. It also checks
 * free slots, counting requests already accepted for other connections but not yet taken. Accepted
 * requests wait per connection until TryConsume hands each one out once, and a connection that
 * unauthenticates is removed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PurrNet;
using PurrNet.Authentication;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;

namespace Session
{
    [RequireComponent(typeof(GameSession))]
    public sealed class SessionAuthenticator : AuthenticationBehaviour<SessionJoinRequest, SessionJoinDenial>
    {
        private readonly Dictionary<Connection, SessionJoinRequest> accepted = new();
        private GameSession session;

        private void Awake()
        {
            session = GetComponent<GameSession>();
        }

        /// <summary>
        /// Default values stand in when no GameSession component was found, so a payload is always
        /// sent.
        /// </summary>
        protected override Task<AuthenticationRequest<SessionJoinRequest>> GetClientPayload()
        {
            return Task.FromResult(new AuthenticationRequest<SessionJoinRequest>(new SessionJoinRequest(
                session ? session.Username : "Player",
                session ? session.PreferredColor : PlayerColorId.Teal,
                session ? session.PendingJoinRole : SessionRole.Player)));
        }

        protected override Task<AuthenticationResponse<SessionJoinDenial>> ValidateClientPayload(
            Connection conn,
            SessionJoinRequest request)
        {
            if (!session || !SessionRules.TryNormalizeUsername(request.username, out string username, out _) ||
                !System.Enum.IsDefined(typeof(SessionRole), request.role))
            {
                return Deny(SessionJoinDenial.InvalidRequest);
            }

            if (session.State is SessionState.Loading or SessionState.InGame)
                return Deny(SessionJoinDenial.RunAlreadyStarted);

            // Accepted but unconsumed requests hold slots too: with 3 assigned players and one
            // other connection pending as a player, a new player request is checked as if 4 were
            // taken. The connection's own earlier entry is skipped so it is not counted against
            // itself.
            int pendingPlayers = 0, pendingSpectators = 0;
            foreach (KeyValuePair<Connection, SessionJoinRequest> pending in accepted)
            {
                if (pending.Key.Equals(conn))
                    continue;
                // Any role other than Player is counted as a spectator.
                if (pending.Value.role == SessionRole.Player)
                    pendingPlayers++;
                else
                    pendingSpectators++;
            }

            if (request.role == SessionRole.Player &&
                !SessionRules.CanAdmit(SessionRole.Player,
                    session.AssignedPlayerCount + pendingPlayers,
                    session.AssignedSpectatorCount + pendingSpectators))
                return Deny(SessionJoinDenial.PlayerSlotsFull);
            if (request.role == SessionRole.Spectator &&
                !SessionRules.CanAdmit(SessionRole.Spectator,
                    session.AssignedPlayerCount + pendingPlayers,
                    session.AssignedSpectatorCount + pendingSpectators))
                return Deny(SessionJoinDenial.SpectatorSlotsFull);

            // The stored request carries the normalized name, so whatever consumes it sees the
            // form that passed validation.
            request.username = username;
            // Indexing replaces an earlier entry for the same connection instead of adding a
            // second one.
            accepted[conn] = request;
            return Task.FromResult(AuthenticationResponse<SessionJoinDenial>.Accept());
        }

        protected override void OnDeniedByServer(DenialKind kind, SessionJoinDenial? reason)
        {
            session?.HandleJoinDenied(reason);
        }

        protected override void UnAuthenticateClient(Connection conn)
        {
            accepted.Remove(conn);
        }

        /// <summary>
        /// Hands each accepted request out at most once; afterwards the connection no longer counts
        /// toward the pending slot totals.
        /// </summary>
        internal bool TryConsume(Connection connection, out SessionJoinRequest request)
        {
            if (!accepted.TryGetValue(connection, out request))
                return false;
            accepted.Remove(connection);
            return true;
        }

        private static Task<AuthenticationResponse<SessionJoinDenial>> Deny(SessionJoinDenial reason)
        {
            return Task.FromResult(AuthenticationResponse<SessionJoinDenial>.Deny(reason));
        }
    }
}
