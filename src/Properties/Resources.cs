namespace LiteTrack.Properties
{
    /// <summary>
    /// Anchors the embedded LiteTrack.Properties.Resources.resources that the controls load
    /// through ComponentResourceManager.
    /// </summary>
    internal class Resources
    {
    }
}
