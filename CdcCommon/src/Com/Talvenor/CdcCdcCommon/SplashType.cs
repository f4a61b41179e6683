namespace Com.Talvenor.CdcCdcCommon
{
    public enum SplashType
    {
        Manager,
        Viewer
    }
}
