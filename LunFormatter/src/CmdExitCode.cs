namespace LunFormatter
{
    /// <summary>
    /// Exit codes of the program, taken from the format job's result.
    /// </summary>
    public enum CmdExitCode
    {
        Success = 0,
        NoRcppServer,
        NoLunFound,
        NotAllLunsFormatted,
    }
}
