namespace RemoteSupport.Host;

/// <summary>Hands the pieces of files going to the technician to the link, one at a time.</summary>
public static class FileSetSender
{
    /// <summary>Sends one piece; done once the link has sent it. False when the link refused it.</summary>
    public static Task<bool> SendChunkAsync(Func<byte[], bool> sendBin, byte[] frame, CancellationToken ct) =>
        Task.Run(() => !ct.IsCancellationRequested && sendBin(frame), ct);
}
