namespace NordeRia.Library
{
    /// <summary>
    /// One step read from a document: its key ("2.1", or "i:i" inside a function), its text with
    /// keyword tokens, and its review note and colour.
    /// </summary>
    public record StepDto(string Key, string Content, string ReviewText, string ReviewColor);
}
