/*
 * Checks chat text and returns a user-facing error message, or null when the text may be sent.
 */
namespace RemoteSupport.Agent;

internal static class SessionChat
{
    internal const int MaxBytes = 4096;

    internal static string? Error(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Any(c => c < ' ' && c is not '\t' and not '\n' and not '\r'))
            return "Enter a message using plain text.";
        try
        {
            // The strict encoder throws on lone surrogates, and the limit counts UTF-8 bytes, not
            // characters.
            return new System.Text.UTF8Encoding(false, true).GetByteCount(text) > MaxBytes ? "Message is too long. Use up to 4 KiB of text." : null;
        }
        catch (System.Text.EncoderFallbackException) { return "Enter a message using plain text."; }
    }
}
