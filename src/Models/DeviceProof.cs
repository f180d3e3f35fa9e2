namespace PubgRecoilController.Models;

public sealed record DeviceProof(string KeyId, string PublicKey, string Provider, string Timestamp, string Nonce, string Signature, string Version);
