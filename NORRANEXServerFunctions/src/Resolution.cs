namespace NORRANEX.Server
{
    // Declared here and not under Models: there it would clash with YoutubeExplode.Common.Resolution.
    public enum Resolution
    {
        Convert,
        NoConvert,
        Audio
    }
}
