/*
 * Names the bridge message channel, parses incoming v1 share packets and decides which peers get
 * packets.
 */
using System;

namespace RaftNavigator {
    public static class ShareProtocol {
        public const string Channel="raft-navigator-bridge-v1";
        /// <summary>
        /// Size is checked before decoding, so an empty string or one over 65536 characters throws
        /// without being parsed.
        /// </summary>
        public static SharePacket Read(string json) { if(string.IsNullOrEmpty(json)||json.Length>65536) throw new InvalidOperationException("Invalid packet size"); var p=Wire.Decode<SharePacket>(json); if(p==null||p.Version!=1) throw new InvalidOperationException("Unsupported protocol; expected v1"); return p; }
        /// <summary>
        /// Only peers in the current session that run a known loader or bridge get packets.
        /// </summary>
        public static bool ShouldSend(bool currentSessionPeer,bool knownLoader,bool knownBridge){return currentSessionPeer&&(knownLoader||knownBridge);}
    }
}
