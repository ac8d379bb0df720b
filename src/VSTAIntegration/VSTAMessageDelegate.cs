namespace VstaIntegration
{
    /// <summary>
    /// A message to the host: the text and its type.
    /// </summary>
    public delegate void VSTAMessageDelegate(string strMessage, int nType);
}
