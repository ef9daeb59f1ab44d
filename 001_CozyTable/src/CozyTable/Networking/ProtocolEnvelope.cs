/*
 * A serializable message wrapper with a type, a request id, a version that defaults to 1 and an
 * empty payload.
 */
using System;

namespace CozyTable.Networking
{
    [Serializable] public sealed class ProtocolEnvelope
    {
        public string type;
        public string request_id;
        public int version = 1;
        public EmptyPayload payload = new EmptyPayload();
    }

    [Serializable] public sealed class EmptyPayload { }
}
