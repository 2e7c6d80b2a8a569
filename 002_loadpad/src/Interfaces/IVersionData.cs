namespace loadpad
{
    /// <summary>
    /// The app's version text.
    /// </summary>
    public interface IVersionData
    {
        string GetDescription();
    }
}
