namespace PubgRecoilController.Models;

/// <summary>
/// An image waiting to be sent: the re-encoded JPEG, the name it came with and a small JPEG for the
/// draft list (an Image binds to the bytes directly).
/// </summary>
public sealed record SupportImageDraft(byte[] Bytes, string FileName, byte[] Thumbnail);
