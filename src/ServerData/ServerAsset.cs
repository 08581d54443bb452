namespace ParseModule.ServerData
{
    /// <summary>
    /// An AssetLibrary record of the server: the bundle's name and the URL of its Android build.
    /// </summary>
    public class ServerAsset
    {
        public string Name { get; set; }
        public string AndroidBundle { get; set; }
    }
}
