namespace nfapinet
{
    /// <summary>
    /// Status returned by the nfsdk.dll exports.
    /// </summary>
    public enum NF_STATUS
    {
        NF_STATUS_SUCCESS = 0,
        NF_STATUS_FAIL = -1,
    }
}
