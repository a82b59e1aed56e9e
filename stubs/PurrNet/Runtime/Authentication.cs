// Replacement for PurrNet: the authentication layer (join request from the client, accept or deny by the server).
using System;
using PurrNet.Packing;
using System.Threading.Tasks;
using PurrNet.Transports;
using UnityEngine;

namespace PurrNet.Authentication
{
    public enum DenialKind { Denied, Timeout }

    public struct AuthenticationRequest<T>
    {
        public T payload;
        public AuthenticationRequest(T payload) => this.payload = payload;
    }

    public struct AuthenticationResponse<T>
    {
        public bool success;
        public bool hasDenial;
        public T denial;

        public static AuthenticationResponse<T> Accept() => new() { success = true };
        public static AuthenticationResponse<T> Deny() => new() { success = false };
        public static AuthenticationResponse<T> Deny(T reason) => new() { success = false, hasDenial = true, denial = reason };
    }

    /// <summary>The non-generic face of an authenticator, as the NetworkManager drives it.</summary>
    public abstract class AuthenticationLayer : MonoBehaviour
    {
        internal abstract Task<object> ClientPayload();
        internal abstract Task<(bool accepted, object denial)> ServerValidate(Connection connection, object payload);
        internal abstract void ClientDenied(DenialKind kind, object denial);
        internal abstract void ServerForget(Connection connection);
        internal abstract byte[] EncodeRequest(object payload);
        internal abstract object DecodeRequest(byte[] data);
        internal abstract byte[] EncodeDenial(object denial);
        internal abstract object DecodeDenial(byte[] data);

        // The payloads travel packed by the packing layer (the registered serializers).
        private protected static byte[] Encode<T>(T value)
        {
            var packer = new BitPacker();
            Packer<T>.Write(packer, value);
            return packer.ToArray();
        }

        private protected static T Decode<T>(byte[] data)
        {
            var packer = new BitPacker(data.Length);
            packer.CopyFrom(data);
            return Packer<T>.Read(packer);
        }
    }

    public abstract class AuthenticationBehaviour<TRequest, TDenial> : AuthenticationLayer where TDenial : struct
    {
        protected abstract Task<AuthenticationRequest<TRequest>> GetClientPayload();
        protected abstract Task<AuthenticationResponse<TDenial>> ValidateClientPayload(Connection conn, TRequest payload);
        protected virtual void OnDeniedByServer(DenialKind kind, TDenial? reason) { }
        protected virtual void UnAuthenticateClient(Connection conn) { }

        internal override async Task<object> ClientPayload() => (await GetClientPayload()).payload;

        internal override async Task<(bool accepted, object denial)> ServerValidate(Connection connection, object payload)
        {
            if (payload is not TRequest request) return (false, null);
            var response = await ValidateClientPayload(connection, request);
            return (response.success, response.hasDenial ? response.denial : null);
        }

        internal override void ClientDenied(DenialKind kind, object denial) => OnDeniedByServer(kind, denial is TDenial d ? d : null);
        internal override void ServerForget(Connection connection) => UnAuthenticateClient(connection);
        internal override byte[] EncodeRequest(object payload) => Encode((TRequest)payload);
        internal override object DecodeRequest(byte[] data) => Decode<TRequest>(data);
        internal override byte[] EncodeDenial(object denial) => denial is TDenial d ? Encode(d) : Array.Empty<byte>();
        internal override object DecodeDenial(byte[] data) => data.Length == 0 ? null : Decode<TDenial>(data);
    }
}
